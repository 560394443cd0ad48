/*
 * Exercises the account flow against the game's server. The first test drives the account window
 * by typing into fields and clicking labelled buttons, then waits for status text. Other tests
 * call ShowdownAccountManager.Instance directly and poll until IsBusy is false, so each outcome is
 * read after that call has finished. ValidAuth is checked as a pure function on auth data built by
 * hand. The token test moves game.Server.Clock forward, first past the access token and then past
 * the refresh token, and restarts the game in between to show the session is resumed.
 */
using System;
using Xunit;

namespace Showdown31.Tests
{
    public sealed class AccountTests
    {
        [Fact]
        public void AccountWindowRegistersSignsOutSignsInAndPlaysAsGuest()
        {
            using var game = new TestGame(withServer: true);
            game.Click("ACCOUNT");
            game.Type("Username", "carol_31");
            game.Type("Password", "queenofhearts7");
            game.Click("REGISTER");
            game.WaitFor("SIGNED IN AS CAROL_31");
            game.Click("SIGN OUT");
            game.WaitFor("Signed out.");
            game.Type("Username", "carol_31");
            game.Type("Password", "kingofhearts7");
            game.Click("SIGN IN");
            game.WaitFor("The username or password is incorrect.");
            // Only the password is retyped. The username typed for the failed attempt stays in its
            // field.
            game.Type("Password", "queenofhearts7");
            game.Click("SIGN IN");
            game.WaitFor("SIGNED IN AS CAROL_31");
            game.Click("SIGN OUT");
            game.Click("PLAY AS GUEST");
            // Only the GUEST_ prefix of the guest name is awaited, not the whole name.
            game.WaitFor("PLAYING AS GUEST: GUEST_");
        }

        [Fact]
        public void ValidAuthNeedsIdNameAccessTokenAndARefreshTokenUnlessGuest()
        {
            // The username and access token are fixed, so each case below differs only in its id,
            // guest flag and refresh token.
            ShowdownAuthData Auth(string id, bool guest, string refresh) => new ShowdownAuthData
            {
                account = new ShowdownAuthAccount { id = id, username = "dan_31", is_guest = guest },
                tokens = new ShowdownAuthTokens { access_token = "a", refresh_token = refresh }
            };
            // A guest may have an empty refresh token and a regular account may not. A blank id
            // fails even for a guest, and null auth data fails.
            Assert.True(ShowdownAccountApi.ValidAuth(Auth("u1", false, "r")));
            Assert.True(ShowdownAccountApi.ValidAuth(Auth("g1", true, "")));
            Assert.False(ShowdownAccountApi.ValidAuth(Auth("u1", false, "")));
            Assert.False(ShowdownAccountApi.ValidAuth(Auth(" ", true, "")));
            Assert.False(ShowdownAccountApi.ValidAuth(null));
        }

        [Fact]
        public void ServerErrorCodesReachThePlayerAsTheirMessages()
        {
            using var game = new TestGame(withServer: true);
            var account = ShowdownAccountManager.Instance;
            // Runs one account call, waits until the manager is no longer busy, and returns the
            // message it left. Each assertion therefore sees the outcome of its own call and not
            // one left by the call before.
            string Attempt(Action call)
            {
                call();
                game.WaitUntil(() => !account.IsBusy);
                return account.LastMessage;
            }
            // The first two registrations are refused with the username rule and then the password
            // rule. The third succeeds and signs erin_31 in, so that name exists for the checks
            // that follow.
            Assert.Contains("3–24 letters", Attempt(() => account.Register("Guest_fake", "password123")));
            Assert.Contains("10–72 UTF-8 bytes", Attempt(() => account.Register("erin_31", "short1")));
            Assert.StartsWith("Signed in as erin_31", Attempt(() => account.Register("erin_31", "password123")));
            account.SignOut();
            // After signing out, the same name in other letter case is refused as already in use.
            Assert.Contains("already in use", Attempt(() => account.Register("ERIN_31", "password123")));
            Assert.Contains("Enter your username and password", Attempt(() => account.SignIn("erin_31", "")));
            // With the server stopped, the next call ends in the connection error message.
            game.Server.Stop();
            Assert.Contains("Cannot connect", Attempt(() => account.SignIn("erin_31", "password123")));
        }

        [Fact]
        public void ExpiredAccessTokenIsRenewedAndTheCallRetriedUntilTheRefreshTokenExpires()
        {
            using var game = new TestGame(withServer: true);
            var account = ShowdownAccountManager.Instance;
            account.Register("fern_31", "password123");
            game.WaitUntil(() => account.IsSignedIn && !account.IsBusy);
            string firstToken = account.AccessToken;

            // Twenty minutes ahead the access token no longer works, so the report has to renew it
            // and retry. The new token and the recorded score show that both steps happened.
            game.Server.Clock = () => DateTimeOffset.UtcNow.AddMinutes(20);
            account.ReportUnrankedMatch(new UnrankedMatchReportRequest { match_id = "m1", won = true, rounds_played = 3, highest_score = 30 });
            game.WaitUntil(() => account.Profile.matches_won == 1 && !account.IsBusy);
            Assert.NotEqual(firstToken, account.AccessToken);
            Assert.Equal(30, account.Profile.highest_score);

            // The rotated refresh token was remembered: a restart resumes the session.
            game.Restart();
            account = ShowdownAccountManager.Instance;
            // The match counted before the restart is read back from the server once the
            // remembered session resumes.
            game.WaitUntil(() => account.IsSignedIn && account.Profile.matches_played == 1 && !account.IsBusy);

            // Forty days ahead also outlasts the refresh token, so renewal fails and the manager
            // signs out with the session-expired message.
            game.Server.Clock = () => DateTimeOffset.UtcNow.AddDays(40);
            account.RefreshProfile();
            game.WaitUntil(() => !account.IsSignedIn && !account.IsBusy);
            Assert.Equal("Your session expired. Please sign in again.", account.LastMessage);
        }
    }
}
