/*
 * Wraps a social web service (friends, search, blocking, invites, parties, heartbeat) as Unity
 * coroutines. Each public method builds a request through ShowdownHttp.Create with the shared
 * config and the caller's token, yields until SendWebRequest finishes, then passes the finished
 * request to a matching Parse method and hands the result to the done callback. The serializable
 * classes mirror the JSON bodies: request classes are written with JsonUtility, and replies are
 * read as envelopes carrying ok, data and error. Because the methods are iterators, no request is
 * created or sent until the caller runs them as a coroutine.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;

namespace Showdown31
{
    /// <summary>
    /// Field names are snake_case because JsonUtility matches JSON keys to field names exactly, so
    /// renaming a field silently stops it from being filled or sent.
    /// </summary>
    [Serializable] public sealed class SocialUser
    {
        public string user_id; public string username; public bool online; public string presence;
        public string room_code; public string room_name; public string room_visibility;
        public bool is_friend; public bool is_blocked; public string last_played_at; public int matches_together;
    }
    [Serializable] public sealed class SocialFriendRequest
    {
        public string request_id; public string user_id; public string username; public string direction; public string created_at;
    }
    [Serializable] public sealed class SocialInvite
    {
        public string invite_id; public string invite_type; public string sender_user_id; public string sender_name;
        public string room_code; public string room_name; public string party_id; public string expires_at;
    }
    [Serializable] public sealed class SocialParty
    {
        /// <summary>
        /// A party embeds its members as full SocialUser records, so presence and room details for
        /// members arrive with the party itself.
        /// </summary>
        public string party_id; public string leader_user_id; public string status; public SocialUser[] members;
    }
    [Serializable] public sealed class SocialSummary
    {
        /// <summary>
        /// One summary reply fills the whole social screen at once: friends, both directions of
        /// pending requests, recent players, the block list, invites, the current party and a
        /// notification count.
        /// </summary>
        public SocialUser[] friends; public SocialFriendRequest[] incoming_requests; public SocialFriendRequest[] outgoing_requests;
        public SocialUser[] recent_players; public SocialUser[] blocked; public SocialInvite[] invites;
        public SocialParty party; public int notification_count;
    }
    [Serializable] public sealed class SocialSearchData { public SocialUser[] users; }
    [Serializable] public sealed class SocialActionData
    {
        /// <summary>
        /// Every SendAction endpoint and LeaveParty share this one reply shape, so a given caller
        /// may only find some of these fields meaningful.
        /// </summary>
        public bool saved; public string request_id; public string invite_id; public SocialParty party;
    }
    [Serializable] public sealed class SocialInviteResponseData
    {
        public bool accepted; public string invite_type; public string room_code; public string invite_token; public SocialParty party;
    }
    [Serializable] public sealed class SocialHeartbeatData { public int notification_count; public SocialParty party; }
    /// <summary>
    /// Each envelope pairs the ok flag with a typed data payload; the Parse methods accept a reply
    /// only when ok is true and data is non-null.
    /// </summary>
    [Serializable] public sealed class SocialSummaryEnvelope { public bool ok; public SocialSummary data; public AccountApiErrorBody error; }
    [Serializable] public sealed class SocialSearchEnvelope { public bool ok; public SocialSearchData data; public AccountApiErrorBody error; }
    [Serializable] public sealed class SocialActionEnvelope { public bool ok; public SocialActionData data; public AccountApiErrorBody error; }
    [Serializable] public sealed class SocialInviteResponseEnvelope { public bool ok; public SocialInviteResponseData data; public AccountApiErrorBody error; }
    [Serializable] public sealed class SocialHeartbeatEnvelope { public bool ok; public SocialHeartbeatData data; public AccountApiErrorBody error; }
    /// <summary>
    /// Reused by both friend requests and block/unblock, since all three send only a target user
    /// id.
    /// </summary>
    [Serializable] public sealed class SocialFriendTargetRequest { public string target_user_id; }
    [Serializable] public sealed class SocialFriendResponseRequest { public string request_id; public string action; }
    [Serializable] public sealed class SocialFriendRemoveRequest { public string friend_user_id; }
    [Serializable] public sealed class SocialInviteCreateRequest
    {
        public string recipient_user_id; public string invite_type; public string room_code;
    }
    [Serializable] public sealed class SocialInviteResponseRequest
    {
        public string invite_id; public string action;
    }

    public sealed class ShowdownSocialApi
    {
        /// <summary>
        /// Shared by every request this instance sends, through Create.
        /// </summary>
        private readonly ShowdownAccountConfig _config;
        public ShowdownSocialApi(ShowdownAccountConfig config)
        {
            _config = config;
        }

        /// <summary>
        /// On completion, done receives either the parsed summary or a failure built from the error
        /// body; it is called before the request is disposed.
        /// </summary>
        public IEnumerator Summary(string token, Action<OnlineApiResult<SocialSummary>> done)
        {
            using (var request = Create("GET", "/social/summary", null, token))
            {
                yield return request.SendWebRequest();
                done?.Invoke(ParseSummary(request));
            }
        }

        public IEnumerator Search(string token, string query, Action<OnlineApiResult<SocialSearchData>> done)
        {
            // Escaping keeps the query inside the q parameter; for example an "&" becomes "%26"
            // instead of starting a new parameter. A null query is sent as an empty q.
            string escaped = UnityWebRequest.EscapeURL(query ?? string.Empty);
            using (var request = Create("GET", "/social/search?q=" + escaped, null, token))
            {
                yield return request.SendWebRequest();
                done?.Invoke(ParseSearch(request));
            }
        }

        public IEnumerator RequestFriend(string token, string targetUserId, Action<OnlineApiResult<SocialActionData>> done)
        {
            // Yielding the inner iterator makes Unity run SendAction as a nested coroutine, so
            // this method finishes only after done has been called.
            yield return SendAction("/social/friends/request", new SocialFriendTargetRequest { target_user_id = targetUserId }, token, done);
        }

        public IEnumerator RespondFriend(string token, string requestId, string action, Action<OnlineApiResult<SocialActionData>> done)
        {
            yield return SendAction("/social/friends/respond", new SocialFriendResponseRequest { request_id = requestId, action = action }, token, done);
        }

        public IEnumerator RemoveFriend(string token, string friendUserId, Action<OnlineApiResult<SocialActionData>> done)
        {
            yield return SendAction("/social/friends/remove", new SocialFriendRemoveRequest { friend_user_id = friendUserId }, token, done);
        }

        public IEnumerator Block(string token, string targetUserId, Action<OnlineApiResult<SocialActionData>> done)
        {
            yield return SendAction("/social/block", new SocialFriendTargetRequest { target_user_id = targetUserId }, token, done);
        }

        public IEnumerator Unblock(string token, string targetUserId, Action<OnlineApiResult<SocialActionData>> done)
        {
            yield return SendAction("/social/unblock", new SocialFriendTargetRequest { target_user_id = targetUserId }, token, done);
        }

        /// <summary>
        /// inviteType and roomCode are passed through unchecked; their accepted values are decided
        /// by the server.
        /// </summary>
        public IEnumerator Invite(string token, string recipientUserId, string inviteType, string roomCode, Action<OnlineApiResult<SocialActionData>> done)
        {
            // A null room code is replaced with an empty string so the body always carries a
            // string value for room_code.
            yield return SendAction("/social/invites", new SocialInviteCreateRequest
            {
                recipient_user_id = recipientUserId, invite_type = inviteType, room_code = roomCode ?? string.Empty
            }, token, done);
        }

        /// <summary>
        /// Not routed through SendAction because the reply has its own shape, which includes an
        /// invite_token and room code for joining after acceptance.
        /// </summary>
        public IEnumerator RespondInvite(string token, string inviteId, string action, Action<OnlineApiResult<SocialInviteResponseData>> done)
        {
            var body = new SocialInviteResponseRequest { invite_id = inviteId, action = action };
            using (var request = Create("POST", "/social/invites/respond", JsonUtility.ToJson(body), token))
            {
                yield return request.SendWebRequest();
                done?.Invoke(ParseInviteResponse(request));
            }
        }

        public IEnumerator LeaveParty(string token, Action<OnlineApiResult<SocialActionData>> done)
        {
            // The body is a literal empty JSON object because leaving needs only the token to
            // identify the caller.
            using (var request = Create("POST", "/social/party/leave", "{}", token))
            {
                yield return request.SendWebRequest();
                done?.Invoke(ParseAction(request));
            }
        }

        /// <summary>
        /// Posts an empty body; the reply carries the notification count and current party, so a
        /// caller can refresh those without a full summary.
        /// </summary>
        public IEnumerator Heartbeat(string token, Action<OnlineApiResult<SocialHeartbeatData>> done)
        {
            using (var request = Create("POST", "/social/heartbeat", "{}", token))
            {
                yield return request.SendWebRequest();
                done?.Invoke(ParseHeartbeat(request));
            }
        }

        /// <summary>
        /// T is serialized with JsonUtility, so it must be a [Serializable] class with public
        /// fields; the reply is always read as a SocialActionEnvelope.
        /// </summary>
        private IEnumerator SendAction<T>(string path, T body, string token, Action<OnlineApiResult<SocialActionData>> done)
        {
            using (var request = Create("POST", path, JsonUtility.ToJson(body), token))
            {
                yield return request.SendWebRequest();
                done?.Invoke(ParseAction(request));
            }
        }

        /// <summary>
        /// Every request in this class goes through here, so the base address and header handling
        /// live in ShowdownHttp.
        /// </summary>
        private UnityWebRequest Create(string method, string path, string json, string token)
        {
            return ShowdownHttp.Create(_config, method, path, json, token);
        }

        private static bool Success(UnityWebRequest request)
        {
            // Both the transport result and the HTTP status must pass; for example a 404 that
            // transferred successfully still counts as a failure, as does a network error with no
            // status.
            return request.result == UnityWebRequest.Result.Success && request.responseCode >= 200L && request.responseCode < 300L;
        }

        private static OnlineApiResult<SocialSummary> ParseSummary(UnityWebRequest request)
        {
            if (Success(request))
            {
                // Even with a 2xx status the body must decode to an envelope with ok true and a
                // data object, otherwise the call falls through to Failure.
                var response = ShowdownJson.Read<SocialSummaryEnvelope>(request.downloadHandler.text);
                if (response != null && response.ok && response.data != null)
                    return new OnlineApiResult<SocialSummary>(true, response.data, null, null, request.responseCode);
            }
            // Reached for transport errors, non-2xx statuses, and 2xx replies whose envelope is
            // unreadable, not ok or missing data.
            return Failure<SocialSummary>(request);
        }

        private static OnlineApiResult<SocialHeartbeatData> ParseHeartbeat(UnityWebRequest request)
        {
            if (Success(request))
            {
                var response = ShowdownJson.Read<SocialHeartbeatEnvelope>(request.downloadHandler.text);
                if (response != null && response.ok && response.data != null)
                    return new OnlineApiResult<SocialHeartbeatData>(true, response.data, null, null, request.responseCode);
            }
            return Failure<SocialHeartbeatData>(request);
        }

        private static OnlineApiResult<SocialSearchData> ParseSearch(UnityWebRequest request)
        {
            if (Success(request))
            {
                var response = ShowdownJson.Read<SocialSearchEnvelope>(request.downloadHandler.text);
                if (response != null && response.ok && response.data != null)
                    return new OnlineApiResult<SocialSearchData>(true, response.data, null, null, request.responseCode);
            }
            return Failure<SocialSearchData>(request);
        }

        private static OnlineApiResult<SocialActionData> ParseAction(UnityWebRequest request)
        {
            if (Success(request))
            {
                var response = ShowdownJson.Read<SocialActionEnvelope>(request.downloadHandler.text);
                if (response != null && response.ok && response.data != null)
                    return new OnlineApiResult<SocialActionData>(true, response.data, null, null, request.responseCode);
            }
            return Failure<SocialActionData>(request);
        }

        private static OnlineApiResult<SocialInviteResponseData> ParseInviteResponse(UnityWebRequest request)
        {
            if (Success(request))
            {
                var response = ShowdownJson.Read<SocialInviteResponseEnvelope>(request.downloadHandler.text);
                if (response != null && response.ok && response.data != null)
                    return new OnlineApiResult<SocialInviteResponseData>(true, response.data, null, null, request.responseCode);
            }
            return Failure<SocialInviteResponseData>(request);
        }

        private static OnlineApiResult<T> Failure<T>(UnityWebRequest request)
        {
            // Defaults used when the body gives nothing better; callers can branch on code, which
            // is replaced by the server's own error code when one is present.
            string code = "social_request_failed";
            // The transport error text, such as a connection failure, is preferred over the
            // generic message, and is overridden below only by a non-blank server message.
            string message = string.IsNullOrWhiteSpace(request.error) ? "Social request failed." : request.error;
            // The null check covers a request without a download handler; in that case parsing is
            // skipped and the defaults are kept.
            string body = request.downloadHandler?.text ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(body))
            {
                // Any exception while reading the error body is swallowed, so a malformed reply
                // still produces a failure result instead of throwing into the coroutine.
                try
                {
                    var response = ShowdownJson.Read<AccountApiErrorEnvelope>(body);
                    if (response?.error != null)
                    {
                        // Each part is replaced only when the server sent a non-blank value; for
                        // example an error with a code but an empty message keeps the transport or
                        // generic message.
                        if (!string.IsNullOrWhiteSpace(response.error.code)) code = response.error.code;
                        if (!string.IsNullOrWhiteSpace(response.error.message)) message = response.error.message;
                    }
                }
                catch (Exception) { }
            }
            // Data is default(T), which is null for these payload classes, so callers must check
            // the success flag before using data. The response code is kept for status-based
            // handling.
            return new OnlineApiResult<T>(false, default(T), code, message, request.responseCode);
        }
    }
}
