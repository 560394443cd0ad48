/*
 * Plays an offline match against bots through the screen and checks the stats it leaves. The
 * polling loop deals, draws from the deck once, knocks once after that, takes the discard on later
 * turns, discards the first hand card, and stops at the first round result after the knock.
 * Leaving the match then must record one match, the rounds seen and one knock, both right away and
 * after a restart.
 */
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace Showdown31.Tests
{
    public sealed class OfflineMatchTests
    {
        private static bool Usable(string screen, string label)
        {
            // A label is usable only as "[number: LABEL]"; a button shown as "[3: KNOCK
            // (disabled)]" fails because the bracket does not follow the label directly.
            return Regex.IsMatch(screen, @"\[\d+: " + Regex.Escape(label) + @"\]");
        }

        private static void AssertStats(string screen, int rounds)
        {
            Assert.Matches(@"MATCHES PLAYED\s+1\b", screen);
            Assert.Matches(@"ROUNDS PLAYED\s+" + rounds + @"\b", screen);
            // The lookbehind skips the "SUCCESSFUL KNOCKS" line so only the plain knock count is
            // matched.
            Assert.Matches(@"(?<!SUCCESSFUL )KNOCKS\s+1\b", screen);
        }

        [Fact]
        public void PlayWithBots_PlayerDrawsDiscardsAndKnocks_BotsPlay_StatsKeepTheMatch()
        {
            using var game = new TestGame();
            game.Click("PLAY WITH BOTS");
            game.Click("START MATCH");

            bool drew = false;
            bool knocked = false;
            int rounds = 0;
            game.WaitUntil(() =>
            {
                string screen = game.Screen;
                if (Usable(screen, "CONTINUE"))
                {
                    // Each round result counts one round; returning knocked ends the wait at the
                    // first result after the player's knock.
                    rounds++;
                    ScreenDriver.Click("CONTINUE");
                    return knocked;
                }

                if (Usable(screen, "DEAL"))
                {
                    ScreenDriver.Click("DEAL");
                }
                else if (screen.Contains("CHOOSE A CARD TO DISCARD"))
                {
                    // In the discard stage the first hand card is discarded.
                    ScreenDriver.Click("Hand Card");
                    drew = true;
                }
                else if (drew && !knocked && Usable(screen, "KNOCK"))
                {
                    // Knocks once, and only after the first draw has been made.
                    ScreenDriver.Click("KNOCK");
                    knocked = true;
                }
                else if (Usable(screen, "DRAW DECK"))
                {
                    // The first draw comes from the deck; every later one takes the discard.
                    ScreenDriver.Click(drew ? "TAKE DISCARD" : "DRAW DECK");
                }

                return false;
            }, 120f, "the result of a round the player knocked in");

            game.Click("LEAVE");
            // The first LEAVE only asks for confirmation; the second leaves the match.
            Assert.Contains("LEAVE MATCH?", game.Screen);
            game.Click("LEAVE");
            game.Click("STATS");
            AssertStats(game.Screen, rounds);

            // The same stats must be read back after a restart.
            game.Restart();
            game.Click("STATS");
            AssertStats(game.Screen, rounds);
        }
    }
}
