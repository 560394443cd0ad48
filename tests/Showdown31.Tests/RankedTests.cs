/*
 * Checks ranked play through the screen. A guest is turned away, and an account with its IRP set
 * to 60 searches, cancels, then searches again with bots filling at once. It votes to start a
 * short match and knocks whenever allowed, then checks that the results and the ranked screen show
 * the server's new IRP and one match played. Server state is read and changed only inside lock on
 * server.Sync.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using ShowdownServer;
using UnityEngine;
using Xunit;

namespace Showdown31.Tests
{
    public sealed class RankedTests
    {
        [Fact]
        public void GuestIsTurnedAwayAccountSearchesCancelsPlaysAVotedMatchAndSeesItsNewPoints()
        {
            using var game = new TestGame(withServer: true);
            var server = game.Server;
            var account = ShowdownAccountManager.Instance;
            game.Click("ONLINE MULTIPLAYER");
            game.Click("PLAY AS GUEST");
            game.WaitFor("Ranked Art");
            // A guest clicking Ranked gets the account-required notice instead of the ranked
            // screen.
            game.ClickUntil("Ranked Art", "RANKED REQUIRES AN ACCOUNT");
            game.Click("OK");

            account.SignOut();
            account.Register("rita_31", "password1234");
            // Registration completes asynchronously, so the test waits until the account is signed
            // in, not a guest and not busy.
            game.WaitUntil(() => account.IsSignedIn && !account.IsGuest && !account.IsBusy);
            lock (server.Sync) server.StandingOf(account.Profile.id).Irp = 60;
            // An hour's fill delay keeps the account alone in the queue, so the count shows 1 of 4
            // and the search can be cancelled.
            server.RankedBotFillDelay = TimeSpan.FromHours(1);
            game.ClickUntil("Ranked Art", "60 / 100 IRP");

            game.Click("SEARCH");
            game.WaitFor("1 / 4 PLAYERS IN QUEUE");
            game.Click("CANCEL");
            game.WaitFor("SEARCH CANCELLED");
            // Even with no fill delay, the cancelled search must leave no room after 1.5 seconds.
            server.RankedBotFillDelay = TimeSpan.Zero;
            game.Run(1.5f);
            Assert.Empty(server.Rooms);

            game.Click("SEARCH");
            game.WaitFor("VOTE TO START");
            Assert.Contains("0 / 1 VOTES TO START", game.Screen);
            // A short match: two lives each, and server time ten times faster for deals and timeouts.
            lock (server.Sync) server.Rooms.Values.Single().StartingLives = 2;
            var start = DateTimeOffset.UtcNow;
            // Server time runs ten times faster from here: 6 real seconds are 60 on the server
            // clock.
            server.Clock = () => start + (DateTimeOffset.UtcNow - start) * 10;
            game.Click("VOTE TO START");
            game.WaitUntil(() =>
            {
                string screen = game.Screen;
                if (screen.Contains("MATCH RESULTS")) return true;
                foreach (string button in new[] { "NEXT ROUND", "KNOCK" })
                {
                    // A held 31 can't be knocked; the turn's timer plays it instead.
                    if (screen.Contains(": " + button + "]") && (button != "KNOCK" || !Regex.IsMatch(screen, @"BEST HAND: 31\b"))) ScreenDriver.Click(button);
                }
                return false;
            }, 60f, "the match results");

            int irp;
            // The expected IRP is read from the server's standing, under the same lock.
            lock (server.Sync) irp = server.StandingOf(account.Profile.id).Irp;
            string results = game.WaitFor(irp + " / 100 IRP");
            Assert.Contains("RANKED / IRP", results);
            // The sign shows the change from 60: 72 gives "IRP +12", 55 gives "IRP -5", and 60
            // gives "IRP +0".
            Assert.Contains("IRP " + (irp >= 60 ? "+" : "-") + Math.Abs(irp - 60), results);
            game.Click("CONTINUE");
            game.Click("SEARCH AGAIN");
            // After the match, the ranked screen counts one match at the new IRP.
            Assert.Contains("MATCHES 1", game.WaitFor(irp + " / 100 IRP"));
        }
    }
}
