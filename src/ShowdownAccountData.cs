/*
 * Defines the data shapes for account and online calls. Two result wrappers hand callers a success
 * flag, a value, an error code and message, and a status code. The serializable classes mirror
 * request and response bodies field by field, so their snake_case field names are the wire keys,
 * and renaming one changes the JSON.
 */
using System;

namespace Showdown31
{
    /// <summary>
    /// The outcome of an account call. A struct, so a result never assigned reads as a failure.
    /// </summary>
    public readonly struct AccountApiResult<T>
    {
        /// <summary>
        /// All five members are set together. A default instance reads Success false, with a
        /// default Value, null error texts and status 0.
        /// </summary>
        public AccountApiResult(bool success, T value, string errorCode, string errorMessage, long statusCode)
        {
            Success = success; Value = value; ErrorCode = errorCode; ErrorMessage = errorMessage; StatusCode = statusCode;
        }
        public bool Success { get; }
        public T Value { get; }
        public string ErrorCode { get; }
        public string ErrorMessage { get; }
        public long StatusCode { get; }
    }

    /// <summary>
    /// The outcome of an online, social or ranked call. A class, since callers reset it to null.
    /// </summary>
    public sealed class OnlineApiResult<T>
    {
        /// <summary>
        /// It carries the same members as AccountApiResult, but as a reference type a null
        /// reference can mean "no result yet", which is separate from a failed call.
        /// </summary>
        public OnlineApiResult(bool success, T value, string errorCode, string errorMessage, long statusCode)
        {
            Success = success; Value = value; ErrorCode = errorCode; ErrorMessage = errorMessage; StatusCode = statusCode;
        }
        public bool Success { get; }
        public T Value { get; }
        public string ErrorCode { get; }
        public string ErrorMessage { get; }
        public long StatusCode { get; }
    }

    [Serializable] public sealed class AccountApiErrorBody { public string code; public string message; }
    [Serializable] public sealed class AccountApiErrorEnvelope { public AccountApiErrorBody error; }
    /// <summary>
    /// A reply carries the ok flag together with either data or an error body.
    /// </summary>
    [Serializable] public sealed class AccountEnvelope<T> { public bool ok; public T data; public AccountApiErrorBody error; }

    [Serializable] public sealed class ShowdownAuthAccount { public string id; public string username; public bool is_guest; }
    [Serializable] public sealed class ShowdownAuthTokens { public string access_token; public string refresh_token; }
    /// <summary>
    /// A successful sign-in returns the account and its access and refresh tokens together.
    /// </summary>
    [Serializable] public sealed class ShowdownAuthData { public ShowdownAuthAccount account; public ShowdownAuthTokens tokens; }

    [Serializable] public sealed class ShowdownAccountProfile
    {
        /// <summary>
        /// The counters past rank_points match the LocalStatsData fields one for one.
        /// </summary>
        public string id; public string username; public int rank_points;
        public int matches_played; public int matches_won; public int rounds_played; public int perfect_thirty_ones;
        public int knocks; public int successful_knocks; public int times_on_honor; public int highest_score;
    }

    [Serializable] public sealed class UnrankedMatchReportRequest
    {
        /// <summary>
        /// This reports one finished match: placement among player_count players, whether it was
        /// won, and that match's counters in the LocalStatsData order.
        /// </summary>
        public string match_id; public int placement; public int player_count; public bool won;
        public int rounds_played; public int perfect_thirty_ones; public int knocks; public int successful_knocks;
        public int times_on_honor; public int highest_score;
    }

    [Serializable] public sealed class AccountSecurityStatus
    {
        public string username; public bool is_guest; public bool has_password; public string email; public bool email_verified;
        public bool steam_linked; public bool eos_linked;
    }
    /// <summary>
    /// The challenge_id returned here is what ResetPasswordRequest and VerifyEmailRequest send back
    /// along with the entered code.
    /// </summary>
    [Serializable] public sealed class AccountChallenge { public bool accepted; public string challenge_id; public int expires_in; public int code_length; }
    [Serializable] public sealed class AccountSecurityOutcome { public bool password_reset; public bool sign_in_required; public bool email_verified; public bool linked; }

    /// <summary>
    /// It has no fields, so it serializes to an empty object body.
    /// </summary>
    [Serializable] public sealed class GuestLoginRequest { }
    [Serializable] public sealed class RegisterRequest { public string username; public string password; public string email; }
    [Serializable] public sealed class LoginRequest { public string username; public string password; }
    [Serializable] public sealed class RefreshRequest { public string refresh_token; }
    [Serializable] public sealed class EosLinkRequest { public string product_user_id; public string device_label; }
    [Serializable] public sealed class ForgotPasswordRequest { public string username; }
    [Serializable] public sealed class ResetPasswordRequest { public string challenge_id; public string code; public string new_password; }
    [Serializable] public sealed class EmailVerificationRequest { public string email; public string current_password; public string ticket; }
    [Serializable] public sealed class VerifyEmailRequest { public string challenge_id; public string code; }
    [Serializable] public sealed class SteamAccountRequest { public string username; public string password; public string ticket; public string current_password; }
}
