// Stand-in of the game's server: its rooms part, in memory. Public rooms for the browser, private
// rooms and passwords, 6-character codes, seats, teams, ready flags, bots, kick, table settings,
// leave (the host passes on or the room closes), the start of a match and the health check.
using System;
using System.Collections.Generic;
using System.Linq;
using Showdown31;

namespace ShowdownServer
{
    /// <summary>
    /// One room. Partial so that the match part can keep its game on it.
    /// </summary>
    public sealed partial class Room
    {
        public string Code;
        public string Name;
        public string Visibility = "public";
        public string Password = string.Empty;
        public string GameMode = "casual";
        public string BotDifficulty = "normal";
        public string TeamAssignment = "random";
        public int MaxPlayers = 8;
        public int StartingLives = 5;
        public int TeamSize = 2;
        public bool AllowSpectators = true;
        public bool ShowTeammateCards;
        public bool IsRanked;
        /// <summary>"waiting" in the lobby; "playing" once a match has started.</summary>
        public string Status = "waiting";
        /// <summary>Rises on every change.</summary>
        public int Version = 1;
        public string HostMemberId;
        public readonly List<RoomMember> Members = new List<RoomMember>();
        public readonly HashSet<string> InviteTokens = new HashSet<string>();
        public int NextMemberNumber = 1;

        public IEnumerable<RoomMember> Seated => Members.Where(member => !member.IsSpectator).OrderBy(member => member.SeatIndex);
        public bool PasswordRequired => !string.IsNullOrEmpty(Password);
        public bool IsTeams => ShowdownModes.IsTeams(GameMode);
        public bool IsWaiting => Status == "waiting";

        public void Touch()
        {
            Version++;
        }
    }

    /// <summary>
    /// One member of a room: a player (account or bot) or a spectator. Partial like Room.
    /// </summary>
    public sealed partial class RoomMember
    {
        public string MemberId;
        /// <summary>The account id; null for bots. Guests have accounts too.</summary>
        public string AccountId;
        public bool IsGuest;
        public string DisplayName;
        public bool IsBot;
        public bool IsSpectator;
        public bool Ready;
        public bool RankedStartVote;
        public int SeatIndex;
        /// <summary>0 means no team yet; teams count from 1.</summary>
        public int TeamId;
        public string CardBackKey = string.Empty;
    }

    /// <summary>A player report, kept for moderators.</summary>
    public sealed class PlayerReport
    {
        public string RoomCode;
        public string ReporterAccountId;
        public string TargetMemberId;
        public string TargetAccountId;
        public string Reason;
        public string Details;
        public DateTimeOffset At;
    }

    public sealed partial class GameServer
    {
        private const string CodeAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        private static readonly string[] ReportReasons = { "cheating_boosting", "harassment", "offensive_chat", "afk_griefing", "exploit_abuse", "other" };
        private static readonly string[] BotNames = { "Ace", "Dolly", "Rusty", "Lucky", "Queenie", "Knox", "Mabel", "Duke", "Penny", "Slim" };
        private readonly Random _roomRandom = new Random();

        /// <summary>Every open room by code.</summary>
        public Dictionary<string, Room> Rooms { get; } = new Dictionary<string, Room>(StringComparer.Ordinal);
        public List<PlayerReport> Reports { get; } = new List<PlayerReport>();

        /// <summary>The match part starts its game here once the room is "playing".</summary>
        partial void StartGame(Room room);
        /// <summary>The match part fills <c>state.game</c> for the viewer.</summary>
        partial void FillGame(Room room, OnlineRoomState state, RoomMember viewer);
        /// <summary>The match part hears of a member leaving (or being kicked) before removal.</summary>
        partial void MemberLeaving(Room room, RoomMember member);
        /// <summary>The chat part fills <c>state.chat_messages</c>.</summary>
        partial void FillChat(Room room, OnlineRoomState state, RoomMember viewer);

        private void MapRooms()
        {
            Map("GET", "/rooms/health", request => ServerReply.Ok(new OnlineSimpleData { done = true }));
            Map("GET", "/rooms", BrowseRooms);
            Map("POST", "/rooms/create", CreateRoom);
            Map("POST", "/rooms/join", JoinRoom);
            Map("POST", "/rooms/state", request => WithMember<OnlineRoomCodeRequest>(request, r => r.code, (room, me, body) => null));
            Map("POST", "/rooms/leave", LeaveRoom);
            Map("POST", "/rooms/ready", request => WithMember<OnlineReadyRequest>(request, r => r.code, SetReady));
            Map("POST", "/rooms/seat", request => WithMember<OnlineSeatRequest>(request, r => r.code, SetSeat));
            Map("POST", "/rooms/team", request => WithMember<OnlineTeamRequest>(request, r => r.code, SetTeam));
            Map("POST", "/rooms/bots/add", request => WithMember<OnlineRoomCodeRequest>(request, r => r.code, AddBotByHost));
            Map("POST", "/rooms/bots/remove", request => WithMember<OnlineMemberRequest>(request, r => r.code, RemoveBotByHost));
            Map("POST", "/rooms/kick", request => WithMember<OnlineMemberRequest>(request, r => r.code, Kick));
            Map("POST", "/rooms/settings", request => WithMember<OnlineSettingsRequest>(request, r => r.code, UpdateSettings));
            Map("POST", "/rooms/start", request => WithMember<OnlineStartRequest>(request, r => r.code, StartMatch));
            Map("POST", "/rooms/report", ReportPlayer);
        }

        // --- Lookups for the other parts ---

        public Room FindRoom(string code)
        {
            string key = (code ?? string.Empty).Trim().ToUpperInvariant();
            return Rooms.TryGetValue(key, out var room) ? room : null;
        }

        public RoomMember FindMember(Room room, Account account)
        {
            return account == null ? null : room?.Members.FirstOrDefault(member => member.AccountId == account.Id);
        }

        /// <summary>The room an account is in (seated or watching), or null: for presence.</summary>
        public Room RoomOf(string accountId)
        {
            return Rooms.Values.FirstOrDefault(room => room.Members.Any(member => member.AccountId == accountId));
        }

        /// <summary>A token that lets its holder join the room without the password.</summary>
        public string IssueInviteToken(Room room)
        {
            string token = Guid.NewGuid().ToString("N");
            room.InviteTokens.Add(token);
            return token;
        }

        /// <summary>
        /// Opens an empty room with a fresh code; settings must already be valid. The first member
        /// added becomes the host.
        /// </summary>
        public Room NewRoom(OnlineCreateRoomRequest settings, bool ranked)
        {
            string code;
            do
            {
                var letters = new char[6];
                for (int i = 0; i < letters.Length; i++) letters[i] = CodeAlphabet[_roomRandom.Next(CodeAlphabet.Length)];
                code = new string(letters);
            }
            while (Rooms.ContainsKey(code));
            var room = new Room
            {
                Code = code,
                Name = settings.name.Trim(),
                Visibility = settings.visibility,
                Password = settings.password ?? string.Empty,
                GameMode = settings.game_mode,
                BotDifficulty = settings.bot_difficulty,
                TeamAssignment = ShowdownModes.IsTeams(settings.game_mode) ? settings.team_assignment : "random",
                MaxPlayers = settings.max_players,
                StartingLives = settings.starting_lives,
                TeamSize = ShowdownModes.IsTeams(settings.game_mode) ? settings.team_size : 2,
                AllowSpectators = settings.allow_spectators,
                ShowTeammateCards = ShowdownModes.IsTeams(settings.game_mode) && settings.show_teammate_cards,
                IsRanked = ranked
            };
            Rooms[code] = room;
            return room;
        }

        /// <summary>
        /// Adds an account to a room, leaving any other room first. Seated players take the lowest
        /// free seat.
        /// </summary>
        public RoomMember AddMember(Room room, Account account, string cardBackKey, bool spectator)
        {
            var previous = RoomOf(account.Id);
            if (previous != null && previous != room) RemoveMember(previous, FindMember(previous, account));
            var member = new RoomMember
            {
                MemberId = "m" + room.NextMemberNumber++,
                AccountId = account.Id,
                IsGuest = account.IsGuest,
                DisplayName = account.Username,
                IsSpectator = spectator,
                SeatIndex = spectator ? -1 : FreeSeat(room),
                CardBackKey = cardBackKey ?? string.Empty
            };
            room.Members.Add(member);
            if (room.HostMemberId == null) room.HostMemberId = member.MemberId;
            room.Touch();
            return member;
        }

        public RoomMember AddBot(Room room)
        {
            var used = new HashSet<string>(room.Members.Select(member => member.DisplayName));
            string name = BotNames.Select(botName => "Bot " + botName).FirstOrDefault(botName => !used.Contains(botName)) ?? "Bot " + room.NextMemberNumber;
            var bot = new RoomMember { MemberId = "m" + room.NextMemberNumber++, DisplayName = name, IsBot = true, Ready = true, SeatIndex = FreeSeat(room) };
            // In a pick room a bot joins the team with the fewest players, so humans keep choosing.
            if (room.IsTeams && room.TeamAssignment == "pick") bot.TeamId = SmallestTeam(room, bot);
            room.Members.Add(bot);
            room.Touch();
            return bot;
        }

        /// <summary>
        /// Removes a member. A leaving host passes the room to the next human, players before
        /// spectators; a room with no humans left closes.
        /// </summary>
        public void RemoveMember(Room room, RoomMember member)
        {
            if (member == null || !room.Members.Contains(member)) return;
            MemberLeaving(room, member);
            room.Members.Remove(member);
            var humans = room.Members.Where(item => !item.IsBot).OrderBy(item => item.IsSpectator).ThenBy(item => item.SeatIndex).ToList();
            if (humans.Count == 0)
            {
                Rooms.Remove(room.Code);
                return;
            }
            if (room.HostMemberId == member.MemberId) room.HostMemberId = humans[0].MemberId;
            room.Touch();
        }

        /// <summary>Turns the room to "playing" and lets the match part deal; teams must be set.</summary>
        public void BeginMatch(Room room)
        {
            room.Status = "playing";
            room.Touch();
            StartGame(room);
        }

        /// <summary>The room as the viewer sees it; the match and chat parts add their share.</summary>
        public OnlineRoomState ViewOf(Room room, Account viewer)
        {
            var me = FindMember(room, viewer);
            var seatedHumans = room.Seated.Count(member => !member.IsBot);
            var state = new OnlineRoomState
            {
                code = room.Code,
                name = room.Name,
                my_member_id = me?.MemberId ?? string.Empty,
                status = room.Status,
                visibility = room.Visibility,
                bot_difficulty = room.BotDifficulty,
                team_assignment = room.TeamAssignment,
                game_mode = room.GameMode,
                max_players = room.MaxPlayers,
                starting_lives = room.StartingLives,
                team_size = room.TeamSize,
                ranked_vote_yes = room.Seated.Count(member => !member.IsBot && member.RankedStartVote),
                ranked_vote_required = seatedHumans,
                version = room.Version,
                allow_spectators = room.AllowSpectators,
                show_teammate_cards = room.ShowTeammateCards,
                is_ranked = room.IsRanked,
                is_host = me != null && me.MemberId == room.HostMemberId,
                members = room.Members.OrderBy(member => member.IsSpectator).ThenBy(member => member.SeatIndex).Select(member => new OnlineRoomMember
                {
                    member_id = member.MemberId,
                    user_id = member.IsBot || member.IsGuest ? string.Empty : member.AccountId,
                    display_name = member.DisplayName,
                    is_bot = member.IsBot,
                    is_spectator = member.IsSpectator,
                    is_host = member.MemberId == room.HostMemberId,
                    ready = member.Ready,
                    ranked_start_vote = member.RankedStartVote || (member.IsBot && room.IsRanked),
                    seat_index = member.SeatIndex,
                    team_id = member.TeamId
                }).ToArray()
            };
            FillGame(room, state, me);
            FillChat(room, state, me);
            return state;
        }

        // --- Handlers ---

        private ServerReply BrowseRooms(ServerRequest request)
        {
            if (request.Account == null) return ServerReply.Unauthorized();
            var rooms = Rooms.Values.Where(room => room.Visibility == "public" && !room.IsRanked).Select(room =>
            {
                var seated = room.Seated.ToList();
                return new OnlineRoomSummary
                {
                    code = room.Code,
                    name = room.Name,
                    host_name = room.Members.FirstOrDefault(member => member.MemberId == room.HostMemberId)?.DisplayName ?? string.Empty,
                    game_mode = room.GameMode,
                    visibility = room.Visibility,
                    status = room.Status,
                    bot_difficulty = room.BotDifficulty,
                    player_names = seated.Select(member => member.DisplayName).ToArray(),
                    is_ranked = room.IsRanked,
                    password_required = room.PasswordRequired,
                    allow_spectators = room.AllowSpectators,
                    player_count = seated.Count,
                    max_players = room.MaxPlayers,
                    spectator_count = room.Members.Count(member => member.IsSpectator),
                    starting_lives = room.StartingLives,
                    team_size = room.TeamSize
                };
            }).ToArray();
            return ServerReply.Ok(new OnlineRoomListData { rooms = rooms });
        }

        private ServerReply CreateRoom(ServerRequest request)
        {
            if (request.Account == null) return ServerReply.Unauthorized();
            var body = request.Read<OnlineCreateRoomRequest>();
            string error = CheckSettings(body.name, body.visibility, body.game_mode, body.bot_difficulty, body.team_assignment, body.max_players, body.starting_lives, body.team_size);
            if (error != null) return ServerReply.Fail(400, "invalid_room_settings", error);
            var room = NewRoom(body, false);
            AddMember(room, request.Account, body.card_back_key, false);
            return ServerReply.Ok(ViewOf(room, request.Account));
        }

        private ServerReply JoinRoom(ServerRequest request)
        {
            if (request.Account == null) return ServerReply.Unauthorized();
            var body = request.Read<OnlineJoinRoomRequest>();
            var room = FindRoom(body.code);
            if (room == null) return ServerReply.Fail(404, "room_not_found", "No room has that code.");
            // Joining a room you are already in just returns it.
            var already = FindMember(room, request.Account);
            if (already != null) return ServerReply.Ok(ViewOf(room, request.Account));
            if (room.IsRanked) return ServerReply.Fail(403, "ranked_room", "Ranked tables are filled by matchmaking.");
            bool invited = !string.IsNullOrEmpty(body.invite_token) && room.InviteTokens.Contains(body.invite_token);
            if (room.PasswordRequired && !invited && body.password != room.Password)
                return string.IsNullOrEmpty(body.password)
                    ? ServerReply.Fail(403, "password_required", "This room needs a password. Join it by code.")
                    : ServerReply.Fail(403, "invalid_room_password", "Wrong room password.");
            bool seatFree = room.Seated.Count() < room.MaxPlayers;
            if (!room.IsWaiting || !seatFree)
            {
                if (!room.AllowSpectators)
                    return room.IsWaiting
                        ? ServerReply.Fail(409, "room_full", "That room is full.")
                        : ServerReply.Fail(409, "match_in_progress", "That room's match has already started.");
                AddMember(room, request.Account, body.card_back_key, true);
            }
            else
            {
                AddMember(room, request.Account, body.card_back_key, false);
            }
            return ServerReply.Ok(ViewOf(room, request.Account));
        }

        /// <summary>Leaving a room you are no longer in succeeds, so the client can always go back.</summary>
        private ServerReply LeaveRoom(ServerRequest request)
        {
            if (request.Account == null) return ServerReply.Unauthorized();
            var room = FindRoom(request.Read<OnlineRoomCodeRequest>().code);
            if (room != null) RemoveMember(room, FindMember(room, request.Account));
            return ServerReply.Ok(new OnlineSimpleData { done = true });
        }

        /// <summary>
        /// Finds the room and the caller's member, runs the action, and replies with the room as the
        /// caller now sees it. The action returns an error reply, or null on success.
        /// </summary>
        private ServerReply WithMember<T>(ServerRequest request, Func<T, string> code, Func<Room, RoomMember, T, ServerReply> action) where T : new()
        {
            if (request.Account == null) return ServerReply.Unauthorized();
            var body = request.Read<T>();
            var room = FindRoom(code(body));
            if (room == null) return ServerReply.Fail(404, "room_not_found", "That room has closed.");
            var me = FindMember(room, request.Account);
            if (me == null) return ServerReply.Fail(403, "not_room_member", "You are no longer in that room.");
            var error = action(room, me, body);
            if (error != null) return error;
            // The action may have closed the room or removed the caller.
            if (FindRoom(room.Code) == null) return ServerReply.Fail(404, "room_not_found", "That room has closed.");
            return ServerReply.Ok(ViewOf(room, request.Account));
        }

        private ServerReply SetReady(Room room, RoomMember me, OnlineReadyRequest body)
        {
            var error = CheckLobbyPlayer(room, me);
            if (error != null) return error;
            if (room.IsRanked) return ServerReply.Fail(409, "ranked_room", "Ranked tables start by vote.");
            if (me.Ready != body.ready)
            {
                me.Ready = body.ready;
                room.Touch();
            }
            return null;
        }

        /// <summary>Moves to an open seat, or swaps seats with a bot.</summary>
        private ServerReply SetSeat(Room room, RoomMember me, OnlineSeatRequest body)
        {
            var error = CheckLobbyPlayer(room, me);
            if (error != null) return error;
            if (body.seat_index < 0 || body.seat_index >= room.MaxPlayers) return ServerReply.Fail(400, "invalid_seat", "That seat is not at this table.");
            if (body.seat_index == me.SeatIndex) return null;
            var occupant = room.Seated.FirstOrDefault(member => member.SeatIndex == body.seat_index);
            if (occupant != null && !occupant.IsBot) return ServerReply.Fail(409, "seat_taken", "That seat is already taken.");
            if (occupant != null) occupant.SeatIndex = me.SeatIndex;
            me.SeatIndex = body.seat_index;
            room.Touch();
            return null;
        }

        private ServerReply SetTeam(Room room, RoomMember me, OnlineTeamRequest body)
        {
            var error = CheckLobbyPlayer(room, me);
            if (error != null) return error;
            if (!room.IsTeams || room.TeamAssignment != "pick") return ServerReply.Fail(409, "teams_randomized", "Teams are drawn when the match starts.");
            if (body.team_id < 1 || body.team_id > room.MaxPlayers / room.TeamSize) return ServerReply.Fail(400, "invalid_team", "That team is not at this table.");
            if (room.Seated.Count(member => member != me && member.TeamId == body.team_id) >= room.TeamSize) return ServerReply.Fail(409, "team_full", "That team is full.");
            me.TeamId = body.team_id;
            room.Touch();
            return null;
        }

        private ServerReply AddBotByHost(Room room, RoomMember me, OnlineRoomCodeRequest body)
        {
            var error = CheckHostLobby(room, me);
            if (error != null) return error;
            if (room.Seated.Count() >= room.MaxPlayers) return ServerReply.Fail(409, "room_full", "Every seat is taken.");
            AddBot(room);
            return null;
        }

        private ServerReply RemoveBotByHost(Room room, RoomMember me, OnlineMemberRequest body)
        {
            var error = CheckHostLobby(room, me);
            if (error != null) return error;
            var bot = room.Members.FirstOrDefault(member => member.MemberId == body.member_id);
            if (bot == null || !bot.IsBot) return ServerReply.Fail(404, "bot_not_found", "No such bot at this table.");
            RemoveMember(room, bot);
            return null;
        }

        private ServerReply Kick(Room room, RoomMember me, OnlineMemberRequest body)
        {
            if (me.MemberId != room.HostMemberId) return ServerReply.Fail(403, "not_host", "Only the host can do that.");
            var target = room.Members.FirstOrDefault(member => member.MemberId == body.member_id);
            if (target == null) return ServerReply.Fail(404, "member_not_found", "That player is not at this table.");
            if (target == me) return ServerReply.Fail(400, "cannot_kick_self", "Leave the table instead.");
            RemoveMember(room, target);
            return null;
        }

        /// <summary>
        /// The host's table settings. The password stays; the table cannot shrink below a seated
        /// member; changing mode or team setup clears picked teams.
        /// </summary>
        private ServerReply UpdateSettings(Room room, RoomMember me, OnlineSettingsRequest body)
        {
            var error = CheckHostLobby(room, me);
            if (error != null) return error;
            string problem = CheckSettings(body.name, body.visibility, body.game_mode, body.bot_difficulty, body.team_assignment, body.max_players, body.starting_lives, body.team_size);
            if (problem != null) return ServerReply.Fail(400, "invalid_room_settings", problem);
            if (room.Seated.Any(member => member.SeatIndex >= body.max_players)) return ServerReply.Fail(409, "seats_in_use", "Players sit beyond that table size.");
            bool teams = ShowdownModes.IsTeams(body.game_mode);
            string assignment = teams ? body.team_assignment : "random";
            int teamSize = teams ? body.team_size : 2;
            if (room.GameMode != body.game_mode || room.TeamAssignment != assignment || room.TeamSize != teamSize)
                foreach (var member in room.Members) member.TeamId = 0;
            room.Name = body.name.Trim();
            room.Visibility = body.visibility;
            room.GameMode = body.game_mode;
            room.BotDifficulty = body.bot_difficulty;
            room.TeamAssignment = assignment;
            room.TeamSize = teamSize;
            room.MaxPlayers = body.max_players;
            room.StartingLives = body.starting_lives;
            room.AllowSpectators = body.allow_spectators;
            room.ShowTeammateCards = teams && body.show_teammate_cards;
            if (teams && assignment == "pick")
                foreach (var bot in room.Seated.Where(member => member.IsBot).ToList()) bot.TeamId = SmallestTeam(room, bot);
            room.Touch();
            return null;
        }

        /// <summary>
        /// START needs every seated human ready; FORCE START skips that. Both need two players and,
        /// in teams, complete groups; random teams are drawn here.
        /// </summary>
        private ServerReply StartMatch(Room room, RoomMember me, OnlineStartRequest body)
        {
            var error = CheckHostLobby(room, me);
            if (error != null) return error;
            var seated = room.Seated.ToList();
            if (seated.Count < 2) return ServerReply.Fail(409, "not_enough_players", "At least 2 players are needed.");
            if (room.IsTeams)
            {
                int minimum = Math.Max(4, room.TeamSize * 2);
                if (seated.Count < minimum || seated.Count % room.TeamSize != 0)
                    return ServerReply.Fail(409, "incomplete_teams", "Teams need " + minimum + "+ players in complete groups of " + room.TeamSize + ".");
                if (room.TeamAssignment == "pick" && seated.Any(member => !member.IsBot && member.TeamId <= 0))
                    return ServerReply.Fail(409, "team_not_picked", "Every player must pick a team.");
            }
            if (!body.force && seated.Any(member => !member.IsBot && !member.Ready))
                return ServerReply.Fail(409, "players_not_ready", "Not every player is ready.");
            if (room.IsTeams) AssignTeams(room, seated);
            BeginMatch(room);
            return null;
        }

        private ServerReply ReportPlayer(ServerRequest request)
        {
            if (request.Account == null) return ServerReply.Unauthorized();
            var body = request.Read<OnlinePlayerReportRequest>();
            var room = FindRoom(body.code);
            var me = room == null ? null : FindMember(room, request.Account);
            if (me == null) return ServerReply.Fail(403, "not_room_member", "You are no longer in that room.");
            var target = room.Members.FirstOrDefault(member => member.MemberId == body.target_member_id);
            if (target == null || target == me || target.IsBot) return ServerReply.Fail(404, "member_not_found", "That player is not at this table.");
            if (Array.IndexOf(ReportReasons, body.reason) < 0) return ServerReply.Fail(400, "invalid_reason", "Choose a reason for the report.");
            if ((body.details ?? string.Empty).Length > 500) return ServerReply.Fail(400, "details_too_long", "Details are limited to 500 characters.");
            Reports.Add(new PlayerReport { RoomCode = room.Code, ReporterAccountId = request.Account.Id, TargetMemberId = target.MemberId, TargetAccountId = target.AccountId, Reason = body.reason, Details = body.details ?? string.Empty, At = Now });
            return ServerReply.Ok(new OnlineSimpleData { done = true });
        }

        // --- Rules ---

        private static string CheckSettings(string name, string visibility, string gameMode, string botDifficulty, string teamAssignment, int maxPlayers, int startingLives, int teamSize)
        {
            if (string.IsNullOrWhiteSpace(name) || name.Trim().Length > 40) return "Enter a room name of up to 40 characters.";
            if (visibility != "public" && visibility != "private") return "Visibility must be public or private.";
            if (botDifficulty != "easy" && botDifficulty != "normal" && botDifficulty != "hard") return "Bot difficulty must be easy, normal or hard.";
            if (startingLives < 2 || startingLives > 5) return "Starting lives must be 2 to 5.";
            if (gameMode == "casual") return maxPlayers >= 2 && maxPlayers <= 8 ? null : "A table seats 2 to 8 players.";
            if (gameMode != "teams") return "The game mode must be casual or teams.";
            if (teamAssignment != "random" && teamAssignment != "pick") return "Teams are random or picked.";
            if (teamSize == 2) return maxPlayers == 4 || maxPlayers == 6 || maxPlayers == 8 || maxPlayers == 10 ? null : "Teams of 2 seat 4, 6, 8 or 10 players.";
            if (teamSize == 3) return maxPlayers == 6 || maxPlayers == 9 ? null : "Teams of 3 seat 6 or 9 players.";
            return "Teams have 2 or 3 players.";
        }

        private static ServerReply CheckLobbyPlayer(Room room, RoomMember me)
        {
            if (!room.IsWaiting) return ServerReply.Fail(409, "match_in_progress", "The match has already started.");
            if (me.IsSpectator) return ServerReply.Fail(403, "spectator", "Spectators have no seat.");
            return null;
        }

        private static ServerReply CheckHostLobby(Room room, RoomMember me)
        {
            if (me.MemberId != room.HostMemberId) return ServerReply.Fail(403, "not_host", "Only the host can do that.");
            if (room.IsRanked) return ServerReply.Fail(409, "ranked_room", "Ranked tables cannot be changed.");
            if (!room.IsWaiting) return ServerReply.Fail(409, "match_in_progress", "The match has already started.");
            return null;
        }

        private static int FreeSeat(Room room)
        {
            int seat = 0;
            while (room.Members.Any(member => !member.IsSpectator && member.SeatIndex == seat)) seat++;
            return seat;
        }

        private static int SmallestTeam(Room room, RoomMember except)
        {
            int teams = Math.Max(2, room.MaxPlayers / room.TeamSize);
            return Enumerable.Range(1, teams).OrderBy(team => room.Seated.Count(member => member != except && member.TeamId == team)).First();
        }

        /// <summary>
        /// Random setup shuffles everyone into groups of the team size. Pick setup keeps the picks
        /// and moves players from overfull teams, then anyone left, into teams with room.
        /// </summary>
        private void AssignTeams(Room room, List<RoomMember> seated)
        {
            int teams = seated.Count / room.TeamSize;
            if (room.TeamAssignment != "pick")
            {
                var order = seated.OrderBy(member => _roomRandom.Next()).ToList();
                for (int i = 0; i < order.Count; i++) order[i].TeamId = i / room.TeamSize + 1;
                return;
            }
            var placed = new List<RoomMember>();
            foreach (var member in seated.OrderBy(member => member.IsBot))
            {
                if (member.TeamId >= 1 && member.TeamId <= teams && placed.Count(item => item.TeamId == member.TeamId) < room.TeamSize) placed.Add(member);
                else member.TeamId = 0;
            }
            foreach (var member in seated.Where(member => member.TeamId == 0))
            {
                member.TeamId = Enumerable.Range(1, teams).First(team => placed.Count(item => item.TeamId == team) < room.TeamSize);
                placed.Add(member);
            }
        }
    }
}
