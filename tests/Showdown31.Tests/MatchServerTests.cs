using System;
using System.Linq;
using System.Text.Json;
using System.Threading;
using ShowdownServer;
using Xunit;

namespace Showdown31.Tests
{
    /// <summary>
    /// The server's match rules beyond the engine's: turns, the host's calls, deadlines, team
    /// trades, the match's end in the stats and the way back to the lobby.
    /// </summary>
    public sealed class MatchServerTests
    {
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions { IncludeFields = true };

        [Fact]
        public void TimedOutTurnsArePlayedFor_TheMatchEndsInTheStats_AndNewMatchReopensTheLobby()
        {
            GameServer server = TestGame.StartServer();
            try
            {
                TimeSpan offset = TimeSpan.Zero;
                server.Clock = () => DateTimeOffset.UtcNow + offset;
                string host = Guest(server), other = Guest(server);
                string code = Open(server, host, "casual", 2, other);
                OnlineGameState start = Game(Call(server, host, "/rooms/start", new { code, force = true }));

                string mover = start.players.Single(player => player.seat == start.current_seat).user_id == Account(server, host) ? host : other;
                string waiter = mover == host ? other : host;
                Assert.Equal("illegal_move", Error(server, waiter, "/rooms/action", new { code, action = "draw_stock" }));
                Assert.Equal("not_host", Error(server, other, "/rooms/action", new { code, action = "next_round" }));
                Assert.Equal("round_not_over", Error(server, host, "/rooms/action", new { code, action = "next_round" }));

                OnlineGameState state = start;
                for (int step = 0; step < 200 && state.phase != "match_over"; step++)
                {
                    if (state.phase == "round_over")
                    {
                        Call(server, host, "/rooms/action", new { code, action = "next_round" });
                    }

                    int seen = state.action_seq;
                    offset += TimeSpan.FromSeconds(GameServer.TurnTimeoutSeconds + 4);
                    for (int wait = 0; wait < 100 && state.action_seq == seen; wait++)
                    {
                        Thread.Sleep(50);
                        Call(server, waiter, "/rooms/state", new { code });
                        state = Game(Call(server, host, "/rooms/state", new { code }));
                    }

                    if (step == 0)
                    {
                        Assert.Equal(1, state.players.Single(player => player.user_id == Account(server, mover)).afk_turns);
                        Assert.NotEqual(start.current_seat, state.current_seat);
                    }
                }

                Assert.Equal("match_over", state.phase);
                Assert.True(state.players.Count(player => !player.eliminated) <= 1);
                Assert.All(new[] { host, other }, token => Assert.Equal(1, server.Accounts[Account(server, token)].MatchesPlayed));
                Assert.Equal(state.winner_seat >= 0 ? 1 : 0, server.Accounts.Values.Sum(account => account.MatchesWon));

                var lobby = Call(server, host, "/rooms/action", new { code, action = "new_match" });
                Assert.Equal("waiting", lobby.GetProperty("status").GetString());
                Assert.Equal(JsonValueKind.Null, lobby.GetProperty("game").ValueKind);
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void TeamTrade_OnlyOnYourTurnAfterDrawing_OncePerRound_AndOnlyAsASwap()
        {
            var server = new GameServer(0);
            string[] players = Enumerable.Range(0, 4).Select(_ => Guest(server)).ToArray();
            string code = Open(server, players[0], "teams", 4, players.Skip(1).ToArray());
            OnlineGameState game = Game(Call(server, players[0], "/rooms/start", new { code, force = true }));

            string[] ids = players.Select(token => Account(server, token)).ToArray();
            OnlineGamePlayer me = game.players.Single(player => player.seat == game.current_seat);
            OnlineGamePlayer mate = game.players.Single(player => player.team_id == me.team_id && player != me);
            OnlineGamePlayer rival = game.players.First(player => player.team_id != me.team_id);
            string mine = players[Array.IndexOf(ids, me.user_id)];
            string theirs = players[Array.IndexOf(ids, mate.user_id)];
            string card = Game(Call(server, mine, "/rooms/state", new { code })).own_hand[0];
            string taken = Game(Call(server, theirs, "/rooms/state", new { code })).own_hand[1];
            object Swap(string mode, string target) => new { code, mode, card, target_member_id = target, target_card_index = 1 };

            Assert.Equal("illegal_move", Error(server, mine, "/rooms/team-exchange", Swap("swap", mate.member_id)));
            Call(server, mine, "/rooms/action", new { code, action = "draw_stock" });
            Assert.Equal("illegal_move", Error(server, theirs, "/rooms/team-exchange", new { code, mode = "swap", card = taken, target_member_id = me.member_id, target_card_index = 0 }));
            Assert.Equal("illegal_move", Error(server, mine, "/rooms/team-exchange", Swap("swap", rival.member_id)));
            Assert.Equal("invalid_mode", Error(server, mine, "/rooms/team-exchange", Swap("give", mate.member_id)));

            game = Game(Call(server, mine, "/rooms/team-exchange", Swap("swap", mate.member_id)));
            Assert.Contains(taken, game.own_hand);
            Assert.DoesNotContain(card, game.own_hand);
            Assert.Equal(card, Game(Call(server, theirs, "/rooms/state", new { code })).own_hand[1]);
            Assert.True(game.players.Single(player => player.seat == me.seat).team_trade_used);
            Assert.Equal("illegal_move", Error(server, mine, "/rooms/team-exchange", Swap("swap", mate.member_id)));
        }

        /// <summary>A room of the host's with the others seated; returns its code.</summary>
        private static string Open(GameServer server, string host, string mode, int seats, params string[] others)
        {
            string code = Call(server, host, "/rooms/create", new { name = "Table", visibility = "public", password = "", bot_difficulty = "normal", game_mode = mode, team_assignment = "random", max_players = seats, starting_lives = 2, team_size = 2, allow_spectators = true }).GetProperty("code").GetString();
            foreach (string other in others)
            {
                Call(server, other, "/rooms/join", new { code, password = "" });
            }

            return code;
        }

        private static string Guest(GameServer server)
        {
            return Call(server, null, "/auth/guest", null).GetProperty("tokens").GetProperty("access_token").GetString();
        }

        private static string Account(GameServer server, string token)
        {
            return Call(server, token, "/account/me", null, "GET").GetProperty("id").GetString();
        }

        private static JsonElement Reply(GameServer server, string token, string path, object body, string method = "POST")
        {
            var reply = server.Handle(new ServerRequest { Method = method, Path = path, Body = body == null ? "" : JsonSerializer.Serialize(body), Token = token });
            return JsonDocument.Parse(reply.Json).RootElement;
        }

        private static JsonElement Call(GameServer server, string token, string path, object body, string method = "POST")
        {
            JsonElement reply = Reply(server, token, path, body, method);
            Assert.True(reply.GetProperty("ok").GetBoolean(), reply.ToString());
            return reply.GetProperty("data");
        }

        private static string Error(GameServer server, string token, string path, object body)
        {
            return Reply(server, token, path, body).GetProperty("error").GetProperty("code").GetString();
        }

        private static OnlineGameState Game(JsonElement room)
        {
            return room.GetProperty("game").Deserialize<OnlineGameState>(Options);
        }
    }
}
