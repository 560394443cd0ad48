using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;

namespace Showdown31
{
    /// <summary>
    /// Coroutine client for the room and match endpoints. Each method sends one request and invokes
    /// done exactly once with the parsed data or an error code and message, plus the HTTP status.
    /// The room code travels in the JSON body of every room call.
    /// </summary>
    public sealed class ShowdownOnlineApi
    {
        private readonly ShowdownAccountConfig _config;

        public ShowdownOnlineApi(ShowdownAccountConfig config)
        {
            _config = config;
        }

        /// <summary>
        /// Needs no token, so the panel can tell whether the server is reachable while signed out.
        /// </summary>
        public IEnumerator Health(Action<OnlineApiResult<bool>> done)
        {
            return SendSimple("GET", "/rooms/health", null, null, done);
        }

        /// <summary>
        /// A reply without a room array counts as an empty list.
        /// </summary>
        public IEnumerator Browse(string token, Action<OnlineApiResult<OnlineRoomSummary[]>> done)
        {
            return Send<OnlineRoomListEnvelope, OnlineRoomSummary[]>("GET", "/rooms", null, token, done,
                envelope => envelope.ok && envelope.data != null, envelope => envelope.data.rooms ?? Array.Empty<OnlineRoomSummary>());
        }

        public IEnumerator CreateRoom(string token, OnlineCreateRoomRequest request, Action<OnlineApiResult<OnlineRoomState>> done)
        {
            return SendRoom("/rooms/create", request, token, done);
        }

        public IEnumerator JoinRoom(string token, OnlineJoinRoomRequest request, Action<OnlineApiResult<OnlineRoomState>> done)
        {
            return SendRoom("/rooms/join", request, token, done);
        }

        public IEnumerator GetState(string token, string code, Action<OnlineApiResult<OnlineRoomState>> done)
        {
            return SendRoom("/rooms/state", new OnlineRoomCodeRequest { code = code }, token, done);
        }

        public IEnumerator Leave(string token, string code, Action<OnlineApiResult<bool>> done)
        {
            return SendSimple("POST", "/rooms/leave", JsonUtility.ToJson(new OnlineRoomCodeRequest { code = code }), token, done);
        }

        public IEnumerator SetReady(string token, string code, bool ready, Action<OnlineApiResult<OnlineRoomState>> done)
        {
            return SendRoom("/rooms/ready", new OnlineReadyRequest { code = code, ready = ready }, token, done);
        }

        public IEnumerator SetSeat(string token, string code, int seatIndex, Action<OnlineApiResult<OnlineRoomState>> done)
        {
            return SendRoom("/rooms/seat", new OnlineSeatRequest { code = code, seat_index = seatIndex }, token, done);
        }

        public IEnumerator SetTeam(string token, string code, int teamId, Action<OnlineApiResult<OnlineRoomState>> done)
        {
            return SendRoom("/rooms/team", new OnlineTeamRequest { code = code, team_id = teamId }, token, done);
        }

        public IEnumerator AddBot(string token, string code, Action<OnlineApiResult<OnlineRoomState>> done)
        {
            return SendRoom("/rooms/bots/add", new OnlineRoomCodeRequest { code = code }, token, done);
        }

        public IEnumerator RemoveBot(string token, string code, string memberId, Action<OnlineApiResult<OnlineRoomState>> done)
        {
            return SendRoom("/rooms/bots/remove", new OnlineMemberRequest { code = code, member_id = memberId }, token, done);
        }

        public IEnumerator Kick(string token, string code, string memberId, Action<OnlineApiResult<OnlineRoomState>> done)
        {
            return SendRoom("/rooms/kick", new OnlineMemberRequest { code = code, member_id = memberId }, token, done);
        }

        public IEnumerator StartMatch(string token, string code, bool force, Action<OnlineApiResult<OnlineRoomState>> done)
        {
            return SendRoom("/rooms/start", new OnlineStartRequest { code = code, force = force }, token, done);
        }

        public IEnumerator UpdateSettings(string token, string code, string name, string visibility, int maxPlayers, int startingLives, string botDifficulty, string gameMode, int teamSize, string teamAssignment, bool allowSpectators, bool showTeammateCards, Action<OnlineApiResult<OnlineRoomState>> done)
        {
            return SendRoom("/rooms/settings", new OnlineSettingsRequest
            {
                code = code, name = name, visibility = visibility, max_players = maxPlayers, starting_lives = startingLives,
                bot_difficulty = botDifficulty, game_mode = gameMode, team_size = teamSize, team_assignment = teamAssignment,
                allow_spectators = allowSpectators, show_teammate_cards = showTeammateCards
            }, token, done);
        }

        /// <summary>
        /// A move or a round step: "draw_stock", "take_discard", "discard" with the card token,
        /// "knock", "next_round" or "new_match". A null card is sent as empty.
        /// </summary>
        public IEnumerator Action(string token, string code, string action, string card, Action<OnlineApiResult<OnlineRoomState>> done)
        {
            return SendRoom("/rooms/action", new OnlineActionRequest { code = code, action = action, card = card ?? string.Empty }, token, done);
        }

        public IEnumerator TeamExchange(string token, string code, string mode, string card, string targetMemberId, int targetCardIndex, Action<OnlineApiResult<OnlineRoomState>> done)
        {
            return SendRoom("/rooms/team-exchange", new OnlineTeamExchangeRequest
            {
                code = code, mode = mode, card = card ?? string.Empty, target_member_id = targetMemberId ?? string.Empty, target_card_index = targetCardIndex
            }, token, done);
        }

        public IEnumerator SendChat(string token, string code, string text, Action<OnlineApiResult<OnlineRoomState>> done)
        {
            return SendRoom("/rooms/chat", new OnlineChatRequest { code = code, text = text ?? string.Empty }, token, done);
        }

        public IEnumerator ReportPlayer(string token, OnlinePlayerReportRequest request, Action<OnlineApiResult<bool>> done)
        {
            return SendSimple("POST", "/rooms/report", JsonUtility.ToJson(request), token, done);
        }

        /// <summary>
        /// Shared path of every call whose reply is the room snapshot. The body is serialized by
        /// JsonUtility, so it must be a [Serializable] class whose public fields carry the wire
        /// names.
        /// </summary>
        private IEnumerator SendRoom(string path, object body, string token, Action<OnlineApiResult<OnlineRoomState>> done)
        {
            return Send<OnlineRoomEnvelope, OnlineRoomState>("POST", path, JsonUtility.ToJson(body), token, done,
                envelope => envelope.ok && envelope.data != null, envelope => envelope.data);
        }

        /// <summary>
        /// Calls whose reply carries no data worth keeping: success is the envelope's ok flag.
        /// </summary>
        private IEnumerator SendSimple(string method, string path, string json, string token, Action<OnlineApiResult<bool>> done)
        {
            return Send<OnlineSimpleEnvelope, bool>(method, path, json, token, done, envelope => envelope.ok, envelope => true);
        }

        /// <summary>
        /// Sends once. A request that cannot be built (bad endpoint) still reports a failure, so
        /// done always runs exactly once. The request is disposed after done returns.
        /// </summary>
        private IEnumerator Send<TEnvelope, T>(string method, string path, string json, string token, Action<OnlineApiResult<T>> done, Func<TEnvelope, bool> valid, Func<TEnvelope, T> value) where TEnvelope : class
        {
            UnityWebRequest request = null;
            string buildError = null;
            try
            {
                request = ShowdownHttp.Create(_config, method, path, json, token);
            }
            catch (Exception exception)
            {
                buildError = exception.Message;
            }
            if (request == null)
            {
                done?.Invoke(new OnlineApiResult<T>(false, default(T), "online_request_failed", string.IsNullOrWhiteSpace(buildError) ? "Online request failed." : buildError, 0L));
                yield break;
            }
            using (request)
            {
                yield return request.SendWebRequest();
                OnlineApiResult<T> result = null;
                if (Success(request))
                {
                    var envelope = ShowdownJson.Read<TEnvelope>(request.downloadHandler.text);
                    if (envelope != null && valid(envelope))
                        result = new OnlineApiResult<T>(true, value(envelope), null, null, request.responseCode);
                }
                done?.Invoke(result ?? Failure<T>(request));
            }
        }

        /// <summary>
        /// The transport must have completed and the status must be 2xx.
        /// </summary>
        private static bool Success(UnityWebRequest request)
        {
            return request.result == UnityWebRequest.Result.Success && request.responseCode >= 200L && request.responseCode < 300L;
        }

        /// <summary>
        /// Defaults to a generic code and the transport error. A readable error body overrides
        /// each field only when that field is non-blank; an unreadable body is ignored.
        /// </summary>
        private static OnlineApiResult<T> Failure<T>(UnityWebRequest request)
        {
            string code = "online_request_failed";
            string message = string.IsNullOrWhiteSpace(request.error) ? "Online request failed." : request.error;
            string body = request.downloadHandler?.text ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(body))
            {
                try
                {
                    var response = ShowdownJson.Read<AccountApiErrorEnvelope>(body);
                    if (response?.error != null)
                    {
                        if (!string.IsNullOrWhiteSpace(response.error.code)) code = response.error.code;
                        if (!string.IsNullOrWhiteSpace(response.error.message)) message = response.error.message;
                    }
                }
                catch (Exception) { }
            }
            return new OnlineApiResult<T>(false, default(T), code, message, request.responseCode);
        }
    }
}
