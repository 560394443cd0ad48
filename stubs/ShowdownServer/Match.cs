// Stand-in of the game's server: its match part. A room's match is played by the project's own
// rules engine (Showdown31.GameEngine): the first round is dealt when the match starts, the host
// deals each next round, bots (and players who left) move after a short pause with BotBrain, and a
// player whose turn runs past the deadline is moved for. Moves arrive on POST /rooms/action and
// POST /rooms/team-exchange; every view of the room carries the game as that viewer may see it.
using System;
using System.Collections.Generic;
using System.Linq;
using Showdown31;

namespace ShowdownServer
{
    public sealed partial class Room
    {
        /// <summary>The running or finished match; null in the lobby.</summary>
        public RoomMatch Match;
        /// <summary>The sequence of the last recorded move; it rises across the room's matches.</summary>
        public int ActionSeq;
    }

    /// <summary>One match of a room: the engine, who sits where, and what the views show.</summary>
    public sealed class RoomMatch
    {
        public GameEngine Engine;
        public string MatchId;
        /// <summary>By engine player id.</summary>
        public readonly List<MatchSeat> Seats = new List<MatchSeat>();
        public readonly List<OnlineGameAction> Actions = new List<OnlineGameAction>();
        public string Message = string.Empty;
        public OnlineRoundResult Result;
        public RankedMatchResult[] RankedResults;
        public int EliminatedCount;
        public bool Finished;
        /// <summary>Whose turn the deadline and the next automatic move belong to (player id, round).</summary>
        public int TurnPlayerId = -1;
        public int TurnRound;
        public DateTimeOffset TurnDeadline;
        public DateTimeOffset AutoMoveAt;
        public bool LastDrawFromDiscard;
        public Card LastDrawn;
    }

    /// <summary>One seat of a match, kept when its member leaves.</summary>
    public sealed class MatchSeat
    {
        public int Seat;
        public string MemberId;
        public string AccountId;
        public string Name;
        public string CardBackKey;
        public bool IsBot;
        public bool Left;
        public int EliminatedOrder;
        public int RoundWins, Thirties, PerfectThirtyOnes, LivesInflicted, LivesLost, Eliminations;
        public int Knocks, SuccessfulKnocks, BadKnocks, AfkTurns, HighestScore, RoundsPlayed;
        public bool WasOnHonor;
    }

    public sealed partial class GameServer
    {
        public const int TurnTimeoutSeconds = 30;
        public const int RecentActionsKept = 20;
        /// <summary>The pause before a bot's (or a departed player's) move.</summary>
        public static readonly TimeSpan AutoMoveDelay = TimeSpan.FromSeconds(1);
        /// <summary>The pause after a deal, while the clients show the cards going round.</summary>
        public static readonly TimeSpan DealPause = TimeSpan.FromSeconds(3);

        private readonly Random _matchRandom = new Random();

        private void MapMatch()
        {
            Map("POST", "/rooms/action", request => WithMember<OnlineActionRequest>(request, r => r.code, PlayAction));
            Map("POST", "/rooms/team-exchange", request => WithMember<OnlineTeamExchangeRequest>(request, r => r.code, TeamExchange));
            OnTick(RunMatches);
        }

        partial void StartGame(Room room)
        {
            var engine = new GameEngine(_matchRandom.Next());
            var match = new RoomMatch { Engine = engine, MatchId = Guid.NewGuid().ToString("N") };
            foreach (var member in room.Seated)
            {
                engine.AddPlayer(member.DisplayName, member.IsBot, room.StartingLives, room.IsTeams ? member.TeamId : 0);
                match.Seats.Add(new MatchSeat
                {
                    Seat = member.SeatIndex,
                    MemberId = member.MemberId,
                    AccountId = member.AccountId,
                    Name = member.DisplayName,
                    CardBackKey = member.CardBackKey,
                    IsBot = member.IsBot
                });
            }

            engine.BeginMatch();
            room.Match = match;
            Deal(room);
        }

        partial void MemberLeaving(Room room, RoomMember member)
        {
            var seat = room.Match?.Seats.FirstOrDefault(item => item.MemberId == member.MemberId);
            if (seat == null) return;
            seat.Left = true;
            room.Match.AutoMoveAt = Now + AutoMoveDelay;
        }

        partial void FillGame(Room room, OnlineRoomState state, RoomMember viewer)
        {
            var match = room.Match;
            if (match == null) return;
            var engine = match.Engine;
            bool active = engine.Phase == GamePhase.Playing || engine.Phase == GamePhase.FinalTurns;
            int viewerId = viewer == null ? -1 : match.Seats.FindIndex(seat => seat.MemberId == viewer.MemberId);
            PlayerState me = viewerId < 0 ? null : engine.Players[viewerId];
            var game = new OnlineGameState
            {
                phase = PhaseName(engine.Phase),
                stage = engine.Stage == TurnStage.Discard ? "discard" : "draw",
                message = match.Message,
                match_id = match.MatchId,
                face_up_card = engine.FaceUpCard.HasValue ? OnlineCardCodec.ToToken(engine.FaceUpCard.Value) : string.Empty,
                round_number = engine.RoundNumber,
                current_seat = engine.CurrentPlayer == null ? -1 : match.Seats[engine.CurrentPlayer.Id].Seat,
                dealer_seat = engine.Dealer == null ? -1 : match.Seats[engine.Dealer.Id].Seat,
                stock_count = engine.StockCount,
                winner_seat = -1,
                turn_timeout_seconds = active ? TurnTimeoutSeconds : 0,
                turn_deadline_at = active ? match.TurnDeadline.ToUnixTimeSeconds() : 0,
                server_unix_time = Now.ToUnixTimeSeconds(),
                action_seq = room.ActionSeq,
                own_hand = me == null ? Array.Empty<string>() : me.Hand.Select(OnlineCardCodec.ToToken).ToArray(),
                players = engine.Players.Select(player => ViewOfPlayer(match, player)).ToArray(),
                result = engine.Phase == GamePhase.RoundOver || engine.Phase == GamePhase.MatchOver ? match.Result : null,
                ranked_results = match.RankedResults,
                recent_actions = match.Actions.ToArray()
            };

            if (engine.Phase == GamePhase.MatchOver)
            {
                var survivors = engine.Players.Where(player => player.IsActive).ToList();
                var winner = engine.MatchWinner ?? survivors.FirstOrDefault();
                game.winner_seat = winner == null ? -1 : match.Seats[winner.Id].Seat;
                game.winner_team_id = winner?.TeamId ?? 0;
            }

            // Teammates' cards are shown only at tables that allow it, and only during play.
            if (active && room.ShowTeammateCards && me != null && me.TeamId > 0)
            {
                game.teammate_hands = engine.Players
                    .Where(player => player != me && player.TeamId == me.TeamId && player.IsActive)
                    .Select(player => new OnlineVisibleHand { member_id = match.Seats[player.Id].MemberId, hand = player.Hand.Select(OnlineCardCodec.ToToken).ToArray() })
                    .ToArray();
            }

            state.game = game;
        }

        private static OnlineGamePlayer ViewOfPlayer(RoomMatch match, PlayerState player)
        {
            var seat = match.Seats[player.Id];
            return new OnlineGamePlayer
            {
                seat = seat.Seat,
                team_id = player.TeamId,
                lives = Math.Max(0, player.Lives),
                hand_count = player.Hand.Count,
                eliminated_order = seat.EliminatedOrder,
                round_wins = seat.RoundWins,
                thirties = seat.Thirties,
                perfect_thirty_ones = seat.PerfectThirtyOnes,
                lives_inflicted = seat.LivesInflicted,
                lives_lost = seat.LivesLost,
                eliminations = seat.Eliminations,
                successful_knocks = seat.SuccessfulKnocks,
                bad_knocks = seat.BadKnocks,
                afk_turns = seat.AfkTurns,
                highest_score = seat.HighestScore,
                name = seat.Name,
                // The client finds its own seat by account id, guests included.
                user_id = seat.AccountId ?? string.Empty,
                card_back_key = seat.CardBackKey,
                member_id = seat.MemberId,
                eliminated = player.IsEliminated,
                left = seat.Left,
                is_bot = seat.IsBot,
                team_trade_used = player.TeamTradeUsed
            };
        }

        private static string PhaseName(GamePhase phase)
        {
            switch (phase)
            {
                case GamePhase.Playing: return "playing";
                case GamePhase.FinalTurns: return "final_turns";
                case GamePhase.RoundOver: return "round_over";
                case GamePhase.MatchOver: return "match_over";
                default: return "waiting";
            }
        }

        // --- Moves ---

        private ServerReply PlayAction(Room room, RoomMember me, OnlineActionRequest body)
        {
            var match = room.Match;
            if (match == null) return ServerReply.Fail(409, "no_match", "No match is being played at this table.");
            var engine = match.Engine;
            string action = body.action ?? string.Empty;

            if (action == "next_round")
            {
                if (me.MemberId != room.HostMemberId) return ServerReply.Fail(403, "not_host", "Only the host can do that.");
                if (engine.Phase != GamePhase.RoundOver) return ServerReply.Fail(409, "round_not_over", "The round is still being played.");
                Deal(room);
                return null;
            }

            if (action == "new_match")
            {
                if (me.MemberId != room.HostMemberId) return ServerReply.Fail(403, "not_host", "Only the host can do that.");
                if (room.IsRanked) return ServerReply.Fail(409, "ranked_room", "Ranked tables are not replayed.");
                if (engine.Phase != GamePhase.MatchOver) return ServerReply.Fail(409, "match_not_over", "The match is still being played.");
                // Back to the lobby, where everyone readies up for the next match.
                room.Match = null;
                room.Status = "waiting";
                foreach (var member in room.Members.Where(member => !member.IsBot)) member.Ready = false;
                room.Touch();
                return null;
            }

            int playerId = match.Seats.FindIndex(seat => seat.MemberId == me.MemberId);
            if (playerId < 0) return ServerReply.Fail(403, "not_in_match", "You are not playing in this match.");
            Card card = default;
            if (action == "discard" && !OnlineCardCodec.TryParse(body.card, out card))
                return ServerReply.Fail(400, "invalid_card", "That is not a card.");
            if (action != "draw_stock" && action != "take_discard" && action != "discard" && action != "knock")
                return ServerReply.Fail(400, "invalid_action", "Unknown action.");
            try
            {
                Move(room, playerId, action, card);
            }
            catch (InvalidOperationException error)
            {
                return ServerReply.Fail(409, "illegal_move", error.Message);
            }
            return null;
        }

        private ServerReply TeamExchange(Room room, RoomMember me, OnlineTeamExchangeRequest body)
        {
            var match = room.Match;
            if (match == null) return ServerReply.Fail(409, "no_match", "No match is being played at this table.");
            if (body.mode != "swap") return ServerReply.Fail(400, "invalid_mode", "Cards can only be swapped.");
            int playerId = match.Seats.FindIndex(seat => seat.MemberId == me.MemberId);
            int teammateId = match.Seats.FindIndex(seat => seat.MemberId == body.target_member_id);
            if (playerId < 0) return ServerReply.Fail(403, "not_in_match", "You are not playing in this match.");
            if (!OnlineCardCodec.TryParse(body.card, out Card card)) return ServerReply.Fail(400, "invalid_card", "That is not a card.");
            try
            {
                match.Engine.TradeWithTeammate(playerId, card, teammateId, body.target_card_index);
            }
            catch (InvalidOperationException error)
            {
                return ServerReply.Fail(409, "illegal_move", error.Message);
            }
            match.Message = match.Seats[playerId].Name + " swapped a card with " + match.Seats[teammateId].Name + ".";
            room.Touch();
            return null;
        }

        /// <summary>
        /// Applies one move for a player, records it for the clients' replay and settles whatever
        /// the move ended: the turn, the round or the match.
        /// </summary>
        private void Move(Room room, int playerId, string action, Card card)
        {
            var match = room.Match;
            var engine = match.Engine;
            var seat = match.Seats[playerId];
            string shown = null;
            switch (action)
            {
                case "draw_stock":
                    match.LastDrawn = engine.DrawStock(playerId);
                    match.LastDrawFromDiscard = false;
                    match.Message = seat.Name + " drew from the deck.";
                    break;
                case "take_discard":
                    match.LastDrawn = engine.DrawDiscard(playerId);
                    match.LastDrawFromDiscard = true;
                    shown = OnlineCardCodec.ToToken(match.LastDrawn);
                    match.Message = seat.Name + " took the face-up card.";
                    break;
                case "discard":
                    engine.Discard(playerId, card);
                    shown = OnlineCardCodec.ToToken(card);
                    match.Message = seat.Name + " discarded.";
                    break;
                case "knock":
                    engine.Knock(playerId);
                    seat.Knocks++;
                    match.Message = seat.Name + " knocked. Everyone else gets one final turn.";
                    break;
            }

            // Cards drawn from the deck stay hidden from the other players.
            match.Actions.Add(new OnlineGameAction { sequence = ++room.ActionSeq, seat = seat.Seat, action = action, card = shown, card_back_key = seat.CardBackKey });
            if (match.Actions.Count > RecentActionsKept) match.Actions.RemoveAt(0);
            if (engine.Phase == GamePhase.RoundOver || engine.Phase == GamePhase.MatchOver) SettleRound(room);
            NoteTurn(room, AutoMoveDelay);
            room.Touch();
        }

        private void Deal(Room room)
        {
            var match = room.Match;
            var engine = match.Engine;
            engine.DealRound(engine.Dealer.Id);
            match.Message = match.Seats[engine.Dealer.Id].Name + " dealt round " + engine.RoundNumber + ".";
            NoteTurn(room, DealPause);
            room.Touch();
        }

        /// <summary>A new turn gets a fresh deadline and its automatic move time.</summary>
        private void NoteTurn(Room room, TimeSpan pause)
        {
            var match = room.Match;
            var current = match.Engine.CurrentPlayer;
            int id = current?.Id ?? -1;
            if (id == match.TurnPlayerId && match.TurnRound == match.Engine.RoundNumber)
            {
                match.AutoMoveAt = Now + AutoMoveDelay;
                return;
            }

            match.TurnPlayerId = id;
            match.TurnRound = match.Engine.RoundNumber;
            match.TurnDeadline = Now + pause + TimeSpan.FromSeconds(TurnTimeoutSeconds);
            match.AutoMoveAt = Now + pause;
        }

        /// <summary>
        /// Keeps the round's result for the views and counts it into each player's match stats;
        /// at match over also into the accounts (and, at ranked tables, the ranked standings).
        /// </summary>
        private void SettleRound(Room room)
        {
            var match = room.Match;
            var engine = match.Engine;
            var round = engine.LastRoundResult;
            var result = new OnlineRoundResult
            {
                players = round.Players.Select(player => new OnlineResultPlayer
                {
                    seat = match.Seats[player.PlayerId].Seat,
                    score = player.Score,
                    lives_after = Math.Max(0, engine.Players[player.PlayerId].Lives),
                    lives_before = engine.Players[player.PlayerId].Lives + (player.LostLife ? 1 : 0),
                    name = player.Name,
                    hand = player.Cards.Select(OnlineCardCodec.ToToken).ToArray()
                }).ToArray(),
                winner_seats = round.Winners.Select(id => match.Seats[id].Seat).ToArray()
            };
            if (room.IsTeams)
            {
                var totals = round.Players.GroupBy(player => engine.Players[player.PlayerId].TeamId)
                    .Select(team => new OnlineTeamTotal { team_id = team.Key, total_score = team.Sum(player => player.Score) }).ToArray();
                result.team_totals = totals;
                result.winner_team_ids = round.Winners.Select(id => engine.Players[id].TeamId).Distinct().ToArray();
            }
            match.Result = result;

            int livesLost = round.LifeLosers.Count;
            int eliminated = round.LifeLosers.Count(id => engine.Players[id].IsEliminated);
            // Players knocked out in the same round share their place in the order.
            int eliminatedOrder = eliminated > 0 ? ++match.EliminatedCount : 0;
            foreach (var player in round.Players)
            {
                var seat = match.Seats[player.PlayerId];
                var state = engine.Players[player.PlayerId];
                seat.RoundsPlayed++;
                seat.HighestScore = Math.Max(seat.HighestScore, player.Score);
                if (player.Score == 30) seat.Thirties++;
                if (player.HadThirtyOne) seat.PerfectThirtyOnes++;
                if (round.Winners.Contains(player.PlayerId))
                {
                    seat.RoundWins++;
                    seat.LivesInflicted += livesLost;
                    seat.Eliminations += eliminated;
                }
                if (player.LostLife) seat.LivesLost++;
                if (state.IsOnHonor) seat.WasOnHonor = true;
                if (state.IsEliminated && seat.EliminatedOrder == 0) seat.EliminatedOrder = eliminatedOrder;
                if (round.KnockerId == player.PlayerId)
                {
                    if (player.LostLife) seat.BadKnocks++;
                    else seat.SuccessfulKnocks++;
                }
            }

            string losers = string.Join(", ", round.LifeLosers.Select(id => match.Seats[id].Name));
            match.Message = round.EndedByThirtyOne
                ? string.Join(", ", round.Winners.Select(id => match.Seats[id].Name)) + " made 31! " + (losers.Length > 0 ? losers + " lose a life." : string.Empty)
                : (losers.Length > 0 ? losers + " lose a life." : "No life lost.");

            if (engine.Phase == GamePhase.MatchOver && !match.Finished)
            {
                match.Finished = true;
                FinishMatch(room);
            }
        }

        private void FinishMatch(Room room)
        {
            var match = room.Match;
            var engine = match.Engine;
            var survivors = engine.Players.Where(player => player.IsActive).ToList();
            int winnerTeam = room.IsTeams ? survivors.FirstOrDefault()?.TeamId ?? 0 : 0;
            for (int id = 0; id < match.Seats.Count; id++)
            {
                var seat = match.Seats[id];
                if (seat.AccountId == null || !Accounts.TryGetValue(seat.AccountId, out var account)) continue;
                bool won = room.IsTeams ? winnerTeam > 0 && engine.Players[id].TeamId == winnerTeam : engine.MatchWinner != null && engine.MatchWinner.Id == id;
                account.MatchesPlayed++;
                if (won) account.MatchesWon++;
                account.RoundsPlayed += seat.RoundsPlayed;
                account.PerfectThirtyOnes += seat.PerfectThirtyOnes;
                account.Knocks += seat.Knocks;
                account.SuccessfulKnocks += seat.SuccessfulKnocks;
                if (seat.WasOnHonor) account.TimesOnHonor++;
                account.HighestScore = Math.Max(account.HighestScore, seat.HighestScore);
            }

            if (room.IsRanked) match.RankedResults = RankedMatchOver(room);
        }

        // --- Automatic moves ---

        /// <summary>
        /// Moves for bots and departed players once their pause is over, and for a player whose
        /// turn deadline has passed (counted as an AFK turn).
        /// </summary>
        private void RunMatches()
        {
            foreach (var room in Rooms.Values.ToList())
            {
                var match = room.Match;
                var current = match?.Engine.CurrentPlayer;
                if (current == null) continue;
                var seat = match.Seats[current.Id];
                bool automatic = seat.IsBot || seat.Left;
                if (automatic ? Now < match.AutoMoveAt : Now < match.TurnDeadline) continue;
                if (!automatic) seat.AfkTurns++;
                var difficulty = seat.IsBot ? DifficultyOf(room) : BotDifficulty.Normal;
                AutoMove(room, current, difficulty);
                // A player who timed out is moved for both halves of the turn at once.
                if (!automatic && match.Engine.CurrentPlayer == current && match.Engine.Stage == TurnStage.Discard)
                    AutoMove(room, current, difficulty);
            }
        }

        private void AutoMove(Room room, PlayerState player, BotDifficulty difficulty)
        {
            var match = room.Match;
            var engine = match.Engine;
            if (engine.Stage == TurnStage.Discard)
            {
                Move(room, player.Id, "discard", BotBrain.ChooseDiscard(player.Hand, match.LastDrawFromDiscard, match.LastDrawn, difficulty));
                return;
            }

            int activePlayers = engine.Players.Count(item => item.IsActive);
            if (engine.Phase == GamePhase.Playing && BotBrain.ShouldKnock(player.Hand, activePlayers, difficulty))
            {
                Move(room, player.Id, "knock", default);
                return;
            }

            bool take = engine.FaceUpCard.HasValue && BotBrain.ShouldTakeDiscard(player.Hand, engine.FaceUpCard.Value, difficulty);
            Move(room, player.Id, take ? "take_discard" : "draw_stock", default);
        }

        private static BotDifficulty DifficultyOf(Room room)
        {
            switch (room.BotDifficulty)
            {
                case "easy": return BotDifficulty.Easy;
                case "hard": return BotDifficulty.Hard;
                default: return BotDifficulty.Normal;
            }
        }
    }
}
