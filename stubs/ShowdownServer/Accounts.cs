// Stand-in of the game's server, accounts part: guests, registration, sign-in, sessions with
// rotating refresh tokens, profile stats, password reset and email verification (the code a mail
// would carry is printed on the console). Steam is answered as not configured.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Showdown31;

namespace ShowdownServer
{
    public sealed class Account
    {
        public string Id;
        public string Username;
        public bool IsGuest;
        public string PasswordSalt;
        public string PasswordHash;
        public string Email;
        public bool EmailVerified;
        public string EosProductUserId;
        /// <summary>The time of the account's last signed-in call, for presence.</summary>
        public DateTimeOffset LastSeen;
        public int RankPoints;
        public int MatchesPlayed, MatchesWon, RoundsPlayed, PerfectThirtyOnes, Knocks, SuccessfulKnocks, TimesOnHonor, HighestScore;
        public readonly HashSet<string> ReportedMatches = new HashSet<string>();

        public ShowdownAccountProfile ToProfile()
        {
            return new ShowdownAccountProfile
            {
                id = Id, username = Username, rank_points = RankPoints, matches_played = MatchesPlayed, matches_won = MatchesWon,
                rounds_played = RoundsPlayed, perfect_thirty_ones = PerfectThirtyOnes, knocks = Knocks,
                successful_knocks = SuccessfulKnocks, times_on_honor = TimesOnHonor, highest_score = HighestScore
            };
        }
    }

    public sealed partial class GameServer
    {
        private static readonly TimeSpan AccessLifetime = TimeSpan.FromMinutes(15);
        private static readonly TimeSpan GuestLifetime = TimeSpan.FromDays(1);
        private static readonly TimeSpan RefreshLifetime = TimeSpan.FromDays(30);
        private static readonly TimeSpan ChallengeLifetime = TimeSpan.FromMinutes(15);
        private static readonly Regex UsernamePattern = new Regex("^[A-Za-z0-9_]{3,24}$");
        private readonly Dictionary<string, Session> _byAccess = new Dictionary<string, Session>();
        private readonly Dictionary<string, Session> _byRefresh = new Dictionary<string, Session>();
        private readonly Dictionary<string, Challenge> _challenges = new Dictionary<string, Challenge>();

        private sealed class Session
        {
            public string AccountId, AccessToken, RefreshToken;
            public DateTimeOffset AccessExpires, RefreshExpires;
        }

        private sealed class Challenge
        {
            public string AccountId, Code, Email;
            public bool ForEmail;
            public DateTimeOffset Expires;
        }

        public Account FindAccountByAccessToken(string token)
        {
            if (string.IsNullOrEmpty(token) || !_byAccess.TryGetValue(token, out var session) || session.AccessExpires <= Now) return null;
            return Accounts.TryGetValue(session.AccountId, out var account) ? account : null;
        }

        public Account FindAccountByName(string username)
        {
            return Accounts.Values.FirstOrDefault(a => string.Equals(a.Username, username?.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        private void MapAccounts()
        {
            Map("POST", "/auth/guest", _ =>
            {
                string name;
                do name = "Guest_" + RandomNumberGenerator.GetInt32(1000, 100000); while (FindAccountByName(name) != null);
                return ServerReply.Ok(SignIn(AddAccount(name, true)));
            });
            Map("POST", "/auth/register", request =>
            {
                var body = request.Read<RegisterRequest>();
                string username = body.username?.Trim() ?? string.Empty;
                string email = string.IsNullOrWhiteSpace(body.email) ? null : body.email.Trim();
                if (!UsernamePattern.IsMatch(username) || username.StartsWith("Guest", StringComparison.OrdinalIgnoreCase))
                    return ServerReply.Fail(400, "invalid_username", "The username is not allowed.");
                if (!ValidPassword(body.password)) return ServerReply.Fail(400, "invalid_password", "The password is too weak.");
                if (email != null && !ValidEmail(email)) return ServerReply.Fail(400, "invalid_email", "The email is not valid.");
                if (FindAccountByName(username) != null || (email != null && FindAccountByEmail(email) != null))
                    return ServerReply.Fail(409, "account_exists", "The username or email is taken.");
                var account = AddAccount(username, false);
                SetPassword(account, body.password);
                account.Email = email;
                return ServerReply.Ok(SignIn(account));
            });
            Map("POST", "/auth/login", request =>
            {
                var body = request.Read<LoginRequest>();
                if (string.IsNullOrWhiteSpace(body.username) || string.IsNullOrEmpty(body.password))
                    return ServerReply.Fail(400, "missing_credentials", "Username and password are required.");
                var account = FindAccountByName(body.username);
                if (account == null || account.PasswordHash == null || Hash(account.PasswordSalt, body.password) != account.PasswordHash)
                    return ServerReply.Fail(401, "invalid_credentials", "The username or password is incorrect.");
                return ServerReply.Ok(SignIn(account));
            });
            Map("POST", "/auth/refresh", request =>
            {
                string token = request.Read<RefreshRequest>().refresh_token ?? string.Empty;
                if (!_byRefresh.TryGetValue(token, out var session) || session.RefreshExpires <= Now || !Accounts.ContainsKey(session.AccountId))
                    return ServerReply.Fail(401, "invalid_refresh_token", "The refresh token is invalid or expired.");
                EndSession(session);
                return ServerReply.Ok(SignIn(Accounts[session.AccountId]));
            });
            Map("POST", "/auth/logout", request =>
            {
                if (request.Account == null) return ServerReply.Unauthorized();
                EndSession(_byAccess[request.Token]);
                return ServerReply.Ok(new { signed_out = true });
            });
            Map("GET", "/account/me", request => request.Account == null ? ServerReply.Unauthorized() : ServerReply.Ok(request.Account.ToProfile()));
            Map("POST", "/stats/report-unranked", ReportUnranked);
            Map("GET", "/account/security", request =>
            {
                var account = request.Account;
                if (account == null) return ServerReply.Unauthorized();
                return ServerReply.Ok(new AccountSecurityStatus
                {
                    username = account.Username, is_guest = account.IsGuest, has_password = account.PasswordHash != null,
                    email = account.Email ?? string.Empty, email_verified = account.EmailVerified,
                    steam_linked = false, eos_linked = account.EosProductUserId != null
                });
            });
            Map("POST", "/auth/password/forgot", request =>
            {
                string identity = request.Read<ForgotPasswordRequest>().username?.Trim();
                if (string.IsNullOrEmpty(identity)) return ServerReply.Fail(400, "missing_identity", "A username or email is required.");
                var account = FindAccountByName(identity) ?? FindAccountByEmail(identity);
                // An unknown name gets the same answer, with a challenge no code opens.
                return ServerReply.Ok(NewChallenge(account != null && !account.IsGuest ? account : null, null, "password reset"));
            });
            Map("POST", "/auth/password/reset", request =>
            {
                var body = request.Read<ResetPasswordRequest>();
                var challenge = TakeChallenge(body.challenge_id, body.code, false);
                if (challenge == null) return ServerReply.Fail(400, "invalid_code", "The code is invalid or expired.");
                if (!ValidPassword(body.new_password)) return ServerReply.Fail(400, "invalid_password", "The password is too weak.");
                _challenges.Remove(body.challenge_id);
                var account = Accounts[challenge.AccountId];
                SetPassword(account, body.new_password);
                foreach (var session in _byAccess.Values.Where(s => s.AccountId == account.Id).ToList()) EndSession(session);
                return ServerReply.Ok(new AccountSecurityOutcome { password_reset = true, sign_in_required = true });
            });
            Map("POST", "/account/email/request-verification", request =>
            {
                var account = request.Account;
                if (account == null) return ServerReply.Unauthorized();
                if (account.IsGuest) return ServerReply.Fail(403, "registered_account_required", "Guests have no recovery email.");
                var body = request.Read<EmailVerificationRequest>();
                if (string.IsNullOrEmpty(body.current_password) || Hash(account.PasswordSalt, body.current_password) != account.PasswordHash)
                    return ServerReply.Fail(403, "reauthentication_required", "The current password is required.");
                string email = body.email?.Trim() ?? string.Empty;
                if (!ValidEmail(email)) return ServerReply.Fail(400, "invalid_email", "The email is not valid.");
                var owner = FindAccountByEmail(email);
                if (owner != null && owner != account) return ServerReply.Fail(409, "email_unavailable", "The email belongs to another account.");
                return ServerReply.Ok(NewChallenge(account, email, "email verification"));
            });
            Map("POST", "/account/email/verify", request =>
            {
                var account = request.Account;
                if (account == null) return ServerReply.Unauthorized();
                var body = request.Read<VerifyEmailRequest>();
                var challenge = TakeChallenge(body.challenge_id, body.code, true);
                if (challenge == null || challenge.AccountId != account.Id) return ServerReply.Fail(400, "invalid_code", "The code is invalid or expired.");
                _challenges.Remove(body.challenge_id);
                account.Email = challenge.Email;
                account.EmailVerified = true;
                return ServerReply.Ok(new AccountSecurityOutcome { email_verified = true });
            });
            // No Steam app is configured on this server, so every Steam call ends here.
            Map("POST", "/auth/steam", _ => SteamNotConfigured());
            Map("POST", "/account/link-steam", request => request.Account == null ? ServerReply.Unauthorized() : SteamNotConfigured());
            Map("POST", "/account/credentials", request =>
            {
                var account = request.Account;
                if (account == null) return ServerReply.Unauthorized();
                if (account.IsGuest) return ServerReply.Fail(403, "registered_account_required", "Guests cannot set credentials here.");
                if (account.PasswordHash != null) return ServerReply.Fail(409, "credentials_already_set", "The account already has a password.");
                return SteamNotConfigured();
            });
            Map("POST", "/account/link-eos", request =>
            {
                var account = request.Account;
                if (account == null) return ServerReply.Unauthorized();
                var body = request.Read<EosLinkRequest>();
                if (string.IsNullOrWhiteSpace(body.product_user_id)) return ServerReply.Fail(400, "invalid_request", "product_user_id is required.");
                account.EosProductUserId = body.product_user_id.Trim();
                return ServerReply.Ok(new AccountSecurityOutcome { linked = true });
            });
        }

        private ServerReply ReportUnranked(ServerRequest request)
        {
            var account = request.Account;
            if (account == null) return ServerReply.Unauthorized();
            if (account.IsGuest) return ServerReply.Fail(403, "registered_account_required", "Guest progress is not saved.");
            var report = request.Read<UnrankedMatchReportRequest>();
            // A report sent twice counts once.
            if (string.IsNullOrWhiteSpace(report.match_id) || account.ReportedMatches.Add(report.match_id))
            {
                account.MatchesPlayed++;
                if (report.won) account.MatchesWon++;
                account.RoundsPlayed += Math.Max(0, report.rounds_played);
                account.PerfectThirtyOnes += Math.Max(0, report.perfect_thirty_ones);
                account.Knocks += Math.Max(0, report.knocks);
                account.SuccessfulKnocks += Math.Max(0, report.successful_knocks);
                account.TimesOnHonor += Math.Max(0, report.times_on_honor);
                account.HighestScore = Math.Max(account.HighestScore, report.highest_score);
            }
            return ServerReply.Ok(account.ToProfile());
        }

        private static ServerReply SteamNotConfigured()
        {
            return ServerReply.Fail(503, "steam_not_configured", "No Steam app is configured on this server.");
        }

        private Account AddAccount(string username, bool guest)
        {
            var account = new Account { Id = (guest ? "g_" : "u_") + NewToken().Substring(0, 16), Username = username, IsGuest = guest };
            Accounts[account.Id] = account;
            return account;
        }

        private Account FindAccountByEmail(string email)
        {
            return Accounts.Values.FirstOrDefault(a => a.Email != null && string.Equals(a.Email, email, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Opens a session. Guests get a long-lived access token and no refresh token.</summary>
        private ShowdownAuthData SignIn(Account account)
        {
            var session = new Session
            {
                AccountId = account.Id, AccessToken = NewToken(),
                AccessExpires = Now + (account.IsGuest ? GuestLifetime : AccessLifetime),
                RefreshToken = account.IsGuest ? null : NewToken(), RefreshExpires = Now + RefreshLifetime
            };
            _byAccess[session.AccessToken] = session;
            if (session.RefreshToken != null) _byRefresh[session.RefreshToken] = session;
            return new ShowdownAuthData
            {
                account = new ShowdownAuthAccount { id = account.Id, username = account.Username, is_guest = account.IsGuest },
                tokens = new ShowdownAuthTokens { access_token = session.AccessToken, refresh_token = session.RefreshToken ?? string.Empty }
            };
        }

        private void EndSession(Session session)
        {
            _byAccess.Remove(session.AccessToken);
            if (session.RefreshToken != null) _byRefresh.Remove(session.RefreshToken);
        }

        private AccountChallenge NewChallenge(Account account, string email, string purpose)
        {
            string id = NewToken();
            string code = RandomNumberGenerator.GetInt32(0, 100000000).ToString("D8");
            _challenges[id] = new Challenge { AccountId = account?.Id, Code = code, Email = email, ForEmail = email != null, Expires = Now + ChallengeLifetime };
            if (account != null) Console.WriteLine("[mail] " + purpose + " code for " + (email ?? account.Email ?? account.Username) + ": " + code);
            return new AccountChallenge { accepted = true, challenge_id = id, expires_in = (int)ChallengeLifetime.TotalSeconds, code_length = 8 };
        }

        private Challenge TakeChallenge(string id, string code, bool forEmail)
        {
            if (string.IsNullOrEmpty(id) || !_challenges.TryGetValue(id, out var challenge)) return null;
            if (challenge.AccountId == null || challenge.ForEmail != forEmail || challenge.Expires <= Now || challenge.Code != code?.Trim()) return null;
            return challenge;
        }

        private static bool ValidPassword(string password)
        {
            int bytes = password == null ? 0 : Encoding.UTF8.GetByteCount(password);
            return bytes >= 10 && bytes <= 72 && password.Any(char.IsLetter) && password.Any(char.IsDigit);
        }

        private static bool ValidEmail(string email)
        {
            int at = email.IndexOf('@');
            return at > 0 && at == email.LastIndexOf('@') && email.IndexOf('.', at) > at + 1 && !email.EndsWith(".") && !email.Contains(' ');
        }

        private static void SetPassword(Account account, string password)
        {
            account.PasswordSalt = NewToken();
            account.PasswordHash = Hash(account.PasswordSalt, password);
        }

        private static string Hash(string salt, string password)
        {
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(salt + ":" + password)));
        }

        private static string NewToken()
        {
            return Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        }
    }
}
