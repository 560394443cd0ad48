using System;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using ShowdownServer;
using UnityEngine;
using Xunit;

namespace Showdown31.Tests
{
    /// <summary>A room's match of 31, played by the server stand-in's match part.</summary>
    public sealed class OnlineMatchTests
    {
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions { IncludeFields = true };

        [Fact]
        public void GuestPlaysARoundAgainstABot_AndTheHostDealsTheNextRound()
        {
            using var game = new TestGame(withServer: true);
            game.Click("ONLINE MULTIPLAYER");
            game.Click("PLAY AS GUEST");
            game.WaitFor("Create Room Art");
            game.Click("Create Room Art");
            game.WaitFor("STARTING BOTS  NO BOTS");
            game.Click("20");
            game.Click("CREATE");
            game.WaitFor("SEAT 2 - Bot");
            game.Click("READY UP");
            game.WaitUntil(() => Usable(game.Screen, "START"));
            game.Click("START");

            bool discarded = false;
            game.WaitUntil(() =>
            {
                string screen = game.Screen;
                if (Usable(screen, "NEXT ROUND"))
                {
                    // A round the bot ends before the guest has played is dealt again.
                    if (discarded)
                    {
                        return true;
                    }

                    ScreenDriver.Click("NEXT ROUND");
                    return false;
                }

                int hand = screen.IndexOf("YOUR HAND", StringComparison.Ordinal);
                if (hand < 0)
                {
                    return false;
                }

                Match card = Regex.Match(screen.Substring(hand), @"\[(\d+): [^\]]*\]");
                if (Usable(screen, "KNOCK") && discarded)
                {
                    ScreenDriver.Click("KNOCK");
                }
                else if (Usable(screen, "DRAW DECK"))
                {
                    ScreenDriver.Click("DRAW DECK");
                }
                else if (card.Success && !card.Value.Contains("(disabled)") && screen.Contains("YOUR TURN"))
                {
                    ScreenDriver.Click(card.Groups[1].Value);
                    discarded = true;
                }

                return false;
            }, 60f, "the end of a round the guest played in");

            Room room = game.Server.Rooms.Values.Single();
            int round = room.Match.Engine.RoundNumber;
            Assert.Equal(0, room.Match.Seats[0].AfkTurns);
            game.Click("NEXT ROUND");
            game.WaitFor("ROUND " + (round + 1));
        }

        private static bool Usable(string screen, string label)
        {
            return Regex.IsMatch(screen, @"\[\d+: " + label + @"\]");
        }

        [Fact]
        public void TimedOutTurnsArePlayedFor_TheMatchEndsInTheStats_AndNewMatchReopensTheLobby()
        {
            GameServer server = TestGame.StartServer();
            try
            {
                TimeSpan offset = TimeSpan.Zero;
                server.Clock = () => DateTimeOffset.UtcNow + offset;
                string host = Guest(server), other = Guest(server);
                string code = Call(server, host, "/rooms/create", new { name = "T", visibility = "public", password = "", bot_difficulty = "normal", game_mode = "casual", team_assignment = "random", max_players = 2, starting_lives = 2, team_size = 2, allow_spectators = true }).GetProperty("code").GetString();
                Call(server, other, "/rooms/join", new { code, password = "" });
                OnlineGameState start = Game(Call(server, host, "/rooms/start", new { code, force = true }));

                string mover = start.players.Single(player => player.seat == start.current_seat).user_id == Account(server, host) ? host : other;
                string waiter = mover == host ? other : host;
                Assert.Equal("illegal_move", Error(server, waiter, "/rooms/action", new { code, action = "draw_stock" }));
                Assert.Equal("not_host", Error(server, other, "/rooms/action", new { code, action = "next_round" }));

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
        public void MatchWithABot_DrawTakeDiscardKnock_ResultsOverlay_ThenNewGame()
        {
            using var game = OnlineGuest();
            game.Click("Create Room Art");
            game.WaitFor("STARTING BOTS");
            // Two seats (one bot) and two lives keep the match short.
            foreach (string button in new[] { "13", "13", "13", "13", "13", "13", "15", "15", "15", "20" })
            {
                game.Click(button);
            }
            game.Click("CREATE");
            game.WaitFor("SEAT 2 - Bot");
            game.Click("READY UP");
            game.WaitUntil(() => Usable(game.Screen, "START"));
            game.Click("START");

            int turns = 0;
            game.WaitUntil(() =>
            {
                string screen = game.Screen;
                if (screen.Contains("MATCH RESULTS"))
                {
                    return true;
                }

                if (Usable(screen, "NEXT ROUND"))
                {
                    ScreenDriver.Click("NEXT ROUND");
                }
                else if (Usable(screen, "KNOCK"))
                {
                    turns++;
                    ScreenDriver.Click(turns == 1 ? "DRAW DECK" : turns == 2 ? "TAKE DISCARD" : "KNOCK");
                }
                else if (HandCard(screen) != null)
                {
                    ScreenDriver.Click(HandCard(screen));
                }

                return false;
            }, 120f, "the match's end");

            string results = game.Screen;
            Assert.Contains("FINAL STANDINGS", results);
            Assert.Matches(@"\[\d+: ★  \S+", results);
            Assert.Contains("WINS THE MATCH", results);
            Assert.Matches(@"AFK TURNS\s+0", results);
            game.Click("CONTINUE");
            Assert.DoesNotContain("MATCH RESULTS", game.Screen);
            Assert.True(Usable(game.Screen, "START NEW GAME"), game.Screen);
            game.Click("START NEW GAME");
            game.WaitFor("READY UP");
            Assert.Equal("waiting", game.Server.Rooms.Values.Single().Status);
        }

        [Fact]
        public void TeamPlay_SwapsACardWithTheTeammate_OncePerRound()
        {
            using var game = OnlineGuest();
            game.Click("Create Room Art");
            game.WaitFor("STARTING BOTS");
            // Teams mode at four seats, filled with three bots.
            foreach (string button in new[] { "4", "20", "20", "20" })
            {
                game.Click(button);
            }
            game.Click("CREATE");
            game.WaitFor("SEAT 4 - Bot");
            game.Click("FORCE START");

            game.WaitUntil(() =>
            {
                string screen = game.Screen;
                if (Usable(screen, "NEXT ROUND"))
                {
                    ScreenDriver.Click("NEXT ROUND");
                }
                else if (Usable(screen, "DRAW DECK"))
                {
                    ScreenDriver.Click("DRAW DECK");
                }

                return Usable(screen, "TEAM PLAY") && HandCard(screen) != null;
            }, 60f, "the guest's discard with TEAM PLAY open");

            game.Click("TEAM PLAY");
            Match theirs = Regex.Match(game.Screen.Substring(game.Screen.IndexOf("YOUR TEAMMATE", StringComparison.Ordinal)), @"\[(\d+): ([^\]]*)\]");
            Assert.DoesNotContain("(disabled)", theirs.Value);
            game.Click(theirs.Groups[1].Value);
            string mine = HandCard(game.Screen);
            game.Click(mine);
            string screen = game.WaitFor("swapped a card with");
            string hand = screen.Substring(screen.IndexOf("YOUR HAND", StringComparison.Ordinal));
            Assert.Contains(theirs.Groups[2].Value, hand);
            Assert.Contains("TEAM PLAY (disabled)", hand);
        }

        [Fact]
        public void PlayersReport_NeedsAReason_AndReachesTheServer()
        {
            using var game = OnlineGuest();
            game.Click("Create Room Art");
            game.WaitFor("STARTING BOTS");
            game.Click("CREATE");
            game.WaitFor("SEAT 1 - YOU");
            Room room = game.Server.Rooms.Values.Single();
            Call(game.Server, Guest(game.Server), "/rooms/join", new { code = room.Code, password = "" });
            RoomMember target = room.Members.Single(member => member.SeatIndex == 1);
            string name = target.DisplayName;
            game.WaitFor("SEAT 2 - " + name);

            game.Click("PLAYERS / REPORT");
            game.Click("SEAT 2  •  GUEST: " + name);
            game.Click("HARASSMENT");
            game.Type("Optional details", "Rude in chat.");
            game.Click("SUBMIT REPORT");
            game.WaitFor("REPORT SUBMITTED");
            PlayerReport report = game.Server.Reports.Single();
            Assert.Equal(("harassment", "Rude in chat.", room.Code), (report.Reason, report.Details, report.RoomCode));
            Assert.Equal(target.MemberId, report.TargetMemberId);

            // A new report starts without a reason, and is not sent until one is chosen.
            game.WaitUntil(() => !game.Screen.Contains("SUBMIT REPORT"));
            game.Key("P");
            Assert.DoesNotContain("✓", game.Screen);
            game.Click("SEAT 2  •  GUEST: " + name);
            game.Click("SUBMIT REPORT");
            Assert.Contains("SELECT A REASON", game.Screen);
            Assert.Single(game.Server.Reports);
        }

        private static TestGame OnlineGuest()
        {
            var game = new TestGame(withServer: true);
            // The server's time runs three times faster, so bots and deals don't keep the test waiting.
            DateTimeOffset start = DateTimeOffset.UtcNow;
            game.Server.Clock = () => start + (DateTimeOffset.UtcNow - start) * 3;
            game.Click("ONLINE MULTIPLAYER");
            game.Click("PLAY AS GUEST");
            game.WaitFor("Create Room Art");
            return game;
        }

        /// <summary>The number of the first card of the guest's hand when it can be clicked, else null.</summary>
        private static string HandCard(string screen)
        {
            int hand = screen.IndexOf("YOUR HAND", StringComparison.Ordinal);
            Match card = hand < 0 ? Match.Empty : Regex.Match(screen.Substring(hand), @"\[(\d+): [^\]]*\]");
            return card.Success && !card.Value.Contains("(disabled)") && screen.Contains("YOUR TURN") ? card.Groups[1].Value : null;
        }

        private static string Guest(GameServer server)
        {
            var reply = server.Handle(new ServerRequest { Method = "POST", Path = "/auth/guest", Body = "" });
            return JsonDocument.Parse(reply.Json).RootElement.GetProperty("data").GetProperty("tokens").GetProperty("access_token").GetString();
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
