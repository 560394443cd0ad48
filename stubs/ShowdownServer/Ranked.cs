// Stand-in of the game's server: its ranked part. One queue per mode; a match is made as soon as
// four players search, or, as a plain stand-in so that one player can play, with bots after a
// short wait. The ranked room starts when every seated human voted to start. Each account has a
// rank and rank points (IRP, 0 to 100 within a rank; raw points for Champion), changed at match
// over by the plain rule in RateRanked.
using System;
using System.Collections.Generic;
using System.Linq;
using Showdown31;

namespace ShowdownServer
{
    /// <summary>An account's ranked standing.</summary>
    public sealed class RankedStanding
    {
        public int RankIndex;
        public int Irp;
        public bool PromotionReady;
        public int MatchesPlayed;
        public int MatchesWon;
    }

    public sealed partial class GameServer
    {
        public const int RankedMatchSize = 4;
        public const int RankedTeamSize = 2;
        public static readonly string[] RankKeys = { "Bronze", "Silver", "Gold", "Platinum", "Diamond", "Champion" };

        /// <summary>How long the oldest search waits for humans before bots fill the table.</summary>
        public TimeSpan RankedBotFillDelay { get; set; } = TimeSpan.FromSeconds(8);
        /// <summary>Every account's standing by account id; absent means Bronze with 0 IRP.</summary>
        public Dictionary<string, RankedStanding> RankedStandings { get; } = new Dictionary<string, RankedStanding>();

        /// <summary>A search: one player or a party, queued and matched together.</summary>
        private sealed class RankedEntry
        {
            public string Mode;
            public List<string> AccountIds = new List<string>();
            public string SearcherId;
            public string InstanceId;
            public string CardBackKey;
            public DateTimeOffset Since;
            /// <summary>The matched room; null while searching.</summary>
            public string RoomCode;
        }

        /// <summary>The entry of each queued or matched account (a party shares one).</summary>
        private readonly Dictionary<string, RankedEntry> _rankedEntries = new Dictionary<string, RankedEntry>();

        private void MapRanked()
        {
            Map("POST", "/ranked/search", RankedSearch);
            Map("POST", "/ranked/status", RankedStatus);
            Map("POST", "/ranked/cancel", RankedCancel);
            Map("POST", "/ranked/vote", request => WithMember<RankedVoteRequest>(request, r => r.code, RankedVote));
            Map("GET", "/ranked/profile", RankedProfileOf);
            OnTick(RunRankedQueue);
        }

        private static ServerReply CheckRankedAccount(Account account)
        {
            if (account == null) return ServerReply.Unauthorized();
            if (account.IsGuest) return ServerReply.Fail(403, "registered_account_required", "Ranked needs a registered account.");
            return null;
        }

        private ServerReply RankedSearch(ServerRequest request)
        {
            var error = CheckRankedAccount(request.Account);
            if (error != null) return error;
            var body = request.Read<RankedSearchRequest>();
            if (body.mode != "ranked_standard" && body.mode != "ranked_teams") return ServerReply.Fail(400, "invalid_mode", "Choose ranked_standard or ranked_teams.");
            var group = RankedGroup(request.Account, body.party_id);
            int limit = body.mode == "ranked_teams" ? RankedTeamSize : RankedMatchSize;
            if (group.Count > limit) return ServerReply.Fail(409, "party_too_large", "This queue takes parties of up to " + limit + ".");
            foreach (string id in group) RemoveRankedEntry(id);
            var entry = new RankedEntry
            {
                Mode = body.mode,
                AccountIds = group,
                SearcherId = request.Account.Id,
                InstanceId = body.instance_id ?? string.Empty,
                CardBackKey = body.card_back_key ?? string.Empty,
                Since = Now
            };
            foreach (string id in group) _rankedEntries[id] = entry;
            RunRankedQueue();
            return ServerReply.Ok(RankedStatusOf(request.Account, body.instance_id));
        }

        private ServerReply RankedStatus(ServerRequest request)
        {
            var error = CheckRankedAccount(request.Account);
            if (error != null) return error;
            RunRankedQueue();
            return ServerReply.Ok(RankedStatusOf(request.Account, request.Read<RankedStatusRequest>().instance_id));
        }

        /// <summary>Cancelling with nothing queued succeeds; a search already matched cannot be cancelled.</summary>
        private ServerReply RankedCancel(ServerRequest request)
        {
            var error = CheckRankedAccount(request.Account);
            if (error != null) return error;
            var entry = OwnRankedEntry(request.Account, request.Read<RankedStatusRequest>().instance_id);
            if (entry != null && entry.RoomCode != null) return ServerReply.Fail(409, "already_matched", "A match was already found.");
            if (entry != null) RemoveRankedEntry(request.Account.Id);
            return ServerReply.Ok(new RankedCancelData { cancelled = true });
        }

        private ServerReply RankedVote(Room room, RoomMember me, RankedVoteRequest body)
        {
            if (!room.IsRanked) return ServerReply.Fail(409, "not_ranked", "Only ranked tables start by vote.");
            if (!room.IsWaiting) return ServerReply.Fail(409, "match_in_progress", "The match has already started.");
            if (me.IsSpectator) return ServerReply.Fail(403, "spectator", "Spectators have no seat.");
            me.RankedStartVote = body.vote;
            room.Touch();
            if (room.Seated.Where(member => !member.IsBot).All(member => member.RankedStartVote)) BeginMatch(room);
            return null;
        }

        private ServerReply RankedProfileOf(ServerRequest request)
        {
            var error = CheckRankedAccount(request.Account);
            if (error != null) return error;
            var standing = StandingOf(request.Account.Id);
            return ServerReply.Ok(new RankedProfile
            {
                username = request.Account.Username,
                rank_key = RankKeys[standing.RankIndex],
                rank_label = RankKeys[standing.RankIndex],
                irp = standing.Irp,
                promotion_ready = standing.PromotionReady,
                matches_played = standing.MatchesPlayed,
                matches_won = standing.MatchesWon
            });
        }

        public RankedStanding StandingOf(string accountId)
        {
            if (!RankedStandings.TryGetValue(accountId, out var standing))
            {
                standing = new RankedStanding();
                RankedStandings[accountId] = standing;
            }
            return standing;
        }

        /// <summary>The social part gives the account ids of a party's members (left null if none).</summary>
        partial void FindRankedParty(string partyId, ref string[] memberIds);

        /// <summary>The searcher alone, or the whole party when the searcher is in it.</summary>
        private List<string> RankedGroup(Account account, string partyId)
        {
            string[] members = null;
            if (!string.IsNullOrEmpty(partyId)) FindRankedParty(partyId, ref members);
            if (members == null || !members.Contains(account.Id)) return new List<string> { account.Id };
            return members.Where(id => Accounts.TryGetValue(id, out var member) && !member.IsGuest).ToList();
        }

        /// <summary>
        /// The account's entry, unless another running copy of the game made the search (a party
        /// member's entry is theirs wherever they play).
        /// </summary>
        private RankedEntry OwnRankedEntry(Account account, string instanceId)
        {
            if (!_rankedEntries.TryGetValue(account.Id, out var entry)) return null;
            if (entry.SearcherId == account.Id && !string.IsNullOrEmpty(instanceId) && entry.InstanceId != instanceId) return null;
            return entry;
        }

        private void RemoveRankedEntry(string accountId)
        {
            if (!_rankedEntries.TryGetValue(accountId, out var entry)) return;
            foreach (string id in entry.AccountIds)
                if (_rankedEntries.TryGetValue(id, out var held) && held == entry) _rankedEntries.Remove(id);
        }

        private RankedSearchData RankedStatusOf(Account account, string instanceId)
        {
            var entry = OwnRankedEntry(account, instanceId);
            var room = entry?.RoomCode == null ? null : FindRoom(entry.RoomCode);
            if (entry != null && entry.RoomCode != null && (room == null || FindMember(room, account) == null))
            {
                // The matched room closed or was left: the search is over.
                RemoveRankedEntry(account.Id);
                entry = null;
            }
            if (entry == null) return new RankedSearchData { state = "idle", mode = string.Empty, match_size = RankedMatchSize };
            return new RankedSearchData
            {
                state = room != null ? "matched" : "searching",
                mode = entry.Mode,
                queued_players = _rankedEntries.Values.Distinct().Where(item => item.RoomCode == null && item.Mode == entry.Mode).Sum(item => item.AccountIds.Count),
                match_size = RankedMatchSize,
                wait_seconds = (int)Math.Max(0, (Now - entry.Since).TotalSeconds),
                room = room != null ? ViewOf(room, account) : null
            };
        }

        /// <summary>
        /// Makes matches from the oldest searches first: at once when a table fills with humans,
        /// or with bots once the oldest search has waited RankedBotFillDelay.
        /// </summary>
        private void RunRankedQueue()
        {
            foreach (string mode in new[] { "ranked_standard", "ranked_teams" })
            {
                while (true)
                {
                    var waiting = _rankedEntries.Values.Distinct().Where(entry => entry.RoomCode == null && entry.Mode == mode).OrderBy(entry => entry.Since).ToList();
                    if (waiting.Count == 0) break;
                    var picked = new List<RankedEntry>();
                    int players = 0;
                    foreach (var entry in waiting)
                    {
                        if (players + entry.AccountIds.Count > RankedMatchSize) continue;
                        picked.Add(entry);
                        players += entry.AccountIds.Count;
                    }
                    if (players < RankedMatchSize && Now - waiting[0].Since < RankedBotFillDelay) break;
                    MakeRankedMatch(mode, picked);
                }
            }
        }

        /// <summary>
        /// Seats the parties, fills the table with bots and, in teams, keeps each party on one
        /// team (larger parties first).
        /// </summary>
        private void MakeRankedMatch(string mode, List<RankedEntry> entries)
        {
            bool teams = mode == "ranked_teams";
            var room = NewRoom(new OnlineCreateRoomRequest
            {
                name = teams ? "Ranked Teams" : "Ranked Standard",
                visibility = "private",
                password = string.Empty,
                bot_difficulty = "normal",
                game_mode = mode,
                team_assignment = "random",
                max_players = RankedMatchSize,
                starting_lives = 5,
                team_size = RankedTeamSize
            }, true);
            var order = teams ? entries.OrderByDescending(entry => entry.AccountIds.Count).ToList() : entries;
            var seated = new List<RoomMember>();
            foreach (var entry in order)
            {
                foreach (string id in entry.AccountIds)
                    seated.Add(AddMember(room, Accounts[id], id == entry.SearcherId ? entry.CardBackKey : string.Empty, false));
                entry.RoomCode = room.Code;
            }
            while (seated.Count < RankedMatchSize) seated.Add(AddBot(room));
            if (teams)
                for (int i = 0; i < seated.Count; i++) seated[i].TeamId = i / RankedTeamSize + 1;
            room.Touch();
        }

        /// <summary>
        /// Called once by the match part when a ranked match is over: rates every human at the
        /// table, stores the new standings and returns the results for game.ranked_results.
        /// </summary>
        private RankedMatchResult[] RankedMatchOver(Room room)
        {
            var game = ViewOf(room, null).game;
            var players = game?.players ?? Array.Empty<OnlineGamePlayer>();
            bool teams = room.IsTeams;
            var results = new List<RankedMatchResult>();
            foreach (var player in players)
            {
                var member = room.Members.FirstOrDefault(item => item.MemberId == player.member_id);
                if (player.is_bot || member?.AccountId == null) continue;
                bool won = teams ? player.team_id > 0 && player.team_id == game.winner_team_id : player.seat == game.winner_seat;
                int placement;
                int field;
                if (teams)
                {
                    var teamKeys = players.Where(item => item.team_id > 0).GroupBy(item => item.team_id)
                        .ToDictionary(group => group.Key, group => group.Key == game.winner_team_id ? int.MaxValue : group.Max(item => PlacementKey(item, -1)));
                    field = teamKeys.Count;
                    placement = 1 + teamKeys.Count(pair => pair.Key != player.team_id && teamKeys.TryGetValue(player.team_id, out int mine) && pair.Value > mine);
                }
                else
                {
                    field = players.Length;
                    int mine = PlacementKey(player, game.winner_seat);
                    placement = 1 + players.Count(item => item != player && PlacementKey(item, game.winner_seat) > mine);
                }
                var standing = StandingOf(member.AccountId);
                var result = RateRanked(standing, player, placement, field, won);
                result.user_id = member.AccountId;
                result.player_count = players.Length;
                results.Add(result);
                if (Accounts.TryGetValue(member.AccountId, out var account)) account.RankPoints = standing.RankIndex * 100 + standing.Irp;
            }
            return results.ToArray();
        }

        /// <summary>Higher is better: the winner, then players still in, then later eliminations.</summary>
        private static int PlacementKey(OnlineGamePlayer player, int winnerSeat)
        {
            if (player.seat == winnerSeat) return int.MaxValue;
            return player.eliminated ? player.eliminated_order : int.MaxValue - 1;
        }

        /// <summary>
        /// The plain IRP rule. The delta is placement (+15 for first down to -15 for last), +10 for
        /// a win, +2 per round won, lives taken minus lives lost, +3 per perfect 31, good minus bad
        /// knocks, and -2 per AFK turn. Within a rank IRP stays in 0..100; at 100 the player is
        /// promotion ready, and a win while ready promotes to the next rank at 0 IRP. Champion
        /// keeps raw points (not below 0). Updates the standing and returns the result.
        /// </summary>
        public static RankedMatchResult RateRanked(RankedStanding standing, OnlineGamePlayer player, int placement, int fieldSize, bool won)
        {
            int champion = RankKeys.Length - 1;
            var result = new RankedMatchResult
            {
                seat = player.seat,
                placement = placement,
                rank_key_before = RankKeys[standing.RankIndex],
                rank_label_before = RankKeys[standing.RankIndex],
                irp_before = standing.Irp,
                round_wins = player.round_wins,
                thirties = player.thirties,
                perfect_thirty_ones = player.perfect_thirty_ones,
                lives_inflicted = player.lives_inflicted,
                lives_lost = player.lives_lost,
                eliminations = player.eliminations,
                successful_knocks = player.successful_knocks,
                bad_knocks = player.bad_knocks,
                afk_turns = player.afk_turns,
                placement_points = fieldSize <= 1 ? 0 : (int)Math.Round(15.0 * (fieldSize + 1 - 2 * placement) / (fieldSize - 1)),
                win_points = won ? 10 : 0,
                round_points = 2 * player.round_wins,
                life_points = player.lives_inflicted - player.lives_lost,
                hand_points = 3 * player.perfect_thirty_ones,
                knock_points = player.successful_knocks - player.bad_knocks,
                afk_points = -2 * player.afk_turns
            };
            result.rating_delta = result.placement_points + result.win_points + result.round_points + result.life_points + result.hand_points + result.knock_points + result.afk_points;

            if (standing.RankIndex < champion && standing.PromotionReady && won)
            {
                standing.RankIndex++;
                standing.Irp = 0;
                standing.PromotionReady = false;
                result.promoted = true;
            }
            else if (standing.RankIndex == champion)
            {
                standing.Irp = Math.Max(0, standing.Irp + result.rating_delta);
            }
            else
            {
                standing.Irp = Math.Clamp(standing.Irp + result.rating_delta, 0, 100);
                standing.PromotionReady = standing.Irp >= 100;
            }
            standing.MatchesPlayed++;
            if (won) standing.MatchesWon++;
            result.rank_key_after = RankKeys[standing.RankIndex];
            result.rank_label_after = RankKeys[standing.RankIndex];
            result.irp_after = standing.Irp;
            result.promotion_ready_after = standing.PromotionReady;
            return result;
        }
    }
}
