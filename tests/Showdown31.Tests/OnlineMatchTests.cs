/*
 * Plays online rooms through the game against an in-process GameServer: a two-seat match with a
 * bot through to its results and a new game, a teams match in which the guest swaps a card with
 * the teammate and then leaves, and a player report sent with and without a reason.
 * CreateRoomAsGuest signs in as a guest and opens room creation with the server clock sped up.
 * Usable and HandCard read clickable buttons from the screen text, while Guest and Call bring in a
 * second player through GameServer.Handle.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using ShowdownServer;
using UnityEngine;
using Xunit;

namespace Showdown31.Tests
{
    /// <summary>A room's match of 31, played by the server stand-in's match part.</summary>
    public sealed class OnlineMatchTests
    {
        [Fact]
        public void MatchWithABot_DrawTakeDiscardKnock_ResultsOverlay_ThenNewGame()
        {
            using var game = CreateRoomAsGuest();
            // Two seats (one bot) and two lives keep the match short.
            foreach (string button in new[] { "13", "13", "13", "13", "13", "13", "15", "15", "15", "20" })
            {
                game.Click(button);
            }
            // Each click repeats until its text appears: the bot in seat 2, the UNREADY toggle,
            // then the guest's hand.
            game.ClickUntil("CREATE", "SEAT 2 - Bot");
            game.ClickUntil("READY UP", "UNREADY");
            game.ClickUntil("START", "YOUR HAND");

            bool drew = false, took = false;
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
                else if (Usable(screen, "DRAW DECK"))
                {
                    // Draw once, take the discard once, then knock whenever knocking is open;
                    // the server refuses a knock on a held 31, which is drawn and discarded instead.
                    bool knock = Usable(screen, "KNOCK") && !Regex.IsMatch(screen, @"BEST HAND: 31\b");
                    // First turn: DRAW DECK. Next, TAKE DISCARD while no discard has been taken
                    // and one is offered. After that: KNOCK when allowed, otherwise DRAW DECK.
                    string move = !drew ? "DRAW DECK" : !took && Usable(screen, "TAKE DISCARD") ? "TAKE DISCARD" : knock ? "KNOCK" : "DRAW DECK";
                    drew = true;
                    // Once a discard has been taken, took stays true for the rest of the match.
                    took |= move == "TAKE DISCARD";
                    ScreenDriver.Click(move);
                }
                else if (HandCard(screen) != null)
                {
                    // Discard stage: HandCard gives the first hand card's number only on the
                    // guest's turn.
                    ScreenDriver.Click(HandCard(screen));
                }

                return false;
            }, 120f, "the match's end");

            string results = game.Screen;
            Assert.Contains("FINAL STANDINGS", results);
            // Both players can lose their last life in the same round, and then no one wins.
            if (!results.Contains("MATCH COMPLETE - NO WINNER"))
            {
                // The winner's row starts with a star right after its button number.
                Assert.Matches(@"\[\d+: ★  \S+", results);
                // "WINS?" matches both "WIN THE MATCH" and "WINS THE MATCH".
                Assert.Matches("WINS? THE MATCH", results);
            }
            Assert.Matches(@"AFK TURNS\s+0", results);
            game.Click("CONTINUE");
            Assert.DoesNotContain("MATCH RESULTS", game.Screen);
            Assert.True(Usable(game.Screen, "START NEW GAME"), game.Screen);
            game.Click("START NEW GAME");
            game.WaitFor("READY UP");
            // Starting a new game puts the server's single room back in the "waiting" status.
            Assert.Equal("waiting", game.Server.Rooms.Values.Single().Status);
        }

        [Fact]
        public void TeamPlay_SwapsACardWithTheTeammate_ThenLeaveTableFromSettings()
        {
            using var game = CreateRoomAsGuest();
            // Teams mode at four seats, filled with three bots.
            foreach (string button in new[] { "4", "20", "20", "20" })
            {
                game.Click(button);
            }
            game.ClickUntil("CREATE", "SEAT 4 - Bot");
            // FORCE START begins the match without the guest readying up.
            game.ClickUntil("FORCE START", "YOUR HAND");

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

                // The wait ends when TEAM PLAY is clickable and the guest may discard.
                return Usable(screen, "TEAM PLAY") && HandCard(screen) != null;
            }, 60f, "the guest's discard with TEAM PLAY open");

            game.Click("TEAM PLAY");
            // Takes the first button after "YOUR TEAMMATE": group 1 is its number and group 2 its
            // label, the teammate's card.
            Match theirs = Regex.Match(game.Screen.Substring(game.Screen.IndexOf("YOUR TEAMMATE", StringComparison.Ordinal)), @"\[(\d+): ([^\]]*)\]");
            Assert.DoesNotContain("(disabled)", theirs.Value);
            game.Click(theirs.Groups[1].Value);
            string mine = HandCard(game.Screen);
            game.Click(mine);
            string screen = game.WaitFor("swapped a card with");
            string hand = screen.Substring(screen.IndexOf("YOUR HAND", StringComparison.Ordinal));
            // The teammate's card must now be in the guest's hand, and TEAM PLAY is disabled
            // there.
            Assert.Contains(theirs.Groups[2].Value, hand);
            Assert.Contains("TEAM PLAY (disabled)", hand);

            game.Click("⚙");
            game.Click("LEAVE TABLE");
            game.WaitFor("Create Room Art");
            // After leaving, no room on the server still holds a human member.
            Assert.DoesNotContain(game.Server.Rooms.Values, room => room.Members.Any(member => !member.IsBot));
        }

        [Fact]
        public void PlayersReport_NeedsAReason_AndReachesTheServer()
        {
            using var game = CreateRoomAsGuest();
            // Creates the room with default settings, with the guest in seat 1.
            game.ClickUntil("CREATE", "SEAT 1 - YOU");
            Room room = game.Server.Rooms.Values.Single();
            // A second guest joins through the server with an empty password; Call fails the test
            // unless the reply says ok.
            Call(game.Server, Guest(game.Server), "/rooms/join", new { code = room.Code, password = "" });
            // Seat index 1 is shown on screen as SEAT 2.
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
            // The reason reaches the server as the lowercase "harassment", together with the typed
            // details and the room code.
            Assert.Equal(("harassment", "Rude in chat.", room.Code), (report.Reason, report.Details, report.RoomCode));
            Assert.Equal(target.MemberId, report.TargetMemberId);

            // A new report starts without a reason, and is not sent until one is chosen.
            game.WaitUntil(() => !game.Screen.Contains("SUBMIT REPORT"));
            // The P key reopens the report panel; no reason may be preselected, so no check mark
            // shows.
            game.Key("P");
            Assert.DoesNotContain("✓", game.Screen);
            game.Click("SEAT 2  •  GUEST: " + name);
            game.Click("SUBMIT REPORT");
            Assert.Contains("SELECT A REASON", game.Screen);
            // The report without a reason never reached the server, which still holds one report.
            Assert.Single(game.Server.Reports);
        }

        private static bool Usable(string screen, string label)
        {
            return Regex.IsMatch(screen, @"\[\d+: " + Regex.Escape(label) + @"\]");
        }

        /// <summary>Opens the room creation as a guest.</summary>
        private static TestGame CreateRoomAsGuest()
        {
            var game = new TestGame(withServer: true);
            // The server's time runs three times faster, so bots and deals don't keep the test waiting.
            DateTimeOffset start = DateTimeOffset.UtcNow;
            // Server time runs at triple speed from the moment the game starts: after 10 real
            // seconds, the server clock is 30 seconds on.
            game.Server.Clock = () => start + (DateTimeOffset.UtcNow - start) * 3;
            game.Click("ONLINE MULTIPLAYER");
            game.Click("PLAY AS GUEST");
            game.WaitFor("Create Room Art");
            game.Click("Create Room Art");
            game.WaitFor("STARTING BOTS");
            return game;
        }

        /// <summary>The number of the first card of the guest's hand when it can be clicked, else null.</summary>
        private static string HandCard(string screen)
        {
            int hand = screen.IndexOf("YOUR HAND", StringComparison.Ordinal);
            // Only text after "YOUR HAND" is searched; Match.Empty stands for a screen without a
            // hand.
            Match card = hand < 0 ? Match.Empty : Regex.Match(screen.Substring(hand), @"\[(\d+): [^\]]*\]");
            // The card number is returned only if the first hand card is enabled and "YOUR TURN"
            // shows.
            return card.Success && !card.Value.Contains("(disabled)") && screen.Contains("YOUR TURN") ? card.Groups[1].Value : null;
        }

        private static string Guest(GameServer server)
        {
            // Guest sign-in sends an empty body and no token.
            var reply = server.Handle(new ServerRequest { Method = "POST", Path = "/auth/guest", Body = "" });
            return JsonDocument.Parse(reply.Json).RootElement.GetProperty("data").GetProperty("tokens").GetProperty("access_token").GetString();
        }

        private static void Call(GameServer server, string token, string path, object body)
        {
            // The anonymous body object is serialized to JSON as the request body.
            var reply = server.Handle(new ServerRequest { Method = "POST", Path = path, Body = JsonSerializer.Serialize(body), Token = token });
            Assert.True(JsonDocument.Parse(reply.Json).RootElement.GetProperty("ok").GetBoolean(), reply.Json);
        }
    }
}
