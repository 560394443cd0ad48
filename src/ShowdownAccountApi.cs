/*
 * Wraps the account service's HTTP endpoints as Unity coroutines that report through callbacks.
 * Each public call builds a request object and hands it to Auth, SendSimple or Send. Auth and the
 * other JSON calls serialize the body with JsonUtility. Send runs the request, retries only GET
 * calls, and passes the response to Parse. Parse accepts a reply only if the transport succeeded,
 * the envelope says ok, and an endpoint-specific predicate approves the data. Any other outcome
 * becomes an error code with a user-facing message. ShowdownAccountConfig supplies the HTTPS base
 * address, which an environment variable can override.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;

namespace Showdown31
{
    /// <summary>
    /// Holds no per-request state, so several coroutines can run at once, but each one only
    /// finishes if its caller keeps it running, for example with StartCoroutine.
    /// </summary>
    public sealed class ShowdownAccountApi
    {
        private readonly ShowdownAccountConfig _config;
        public ShowdownAccountApi(ShowdownAccountConfig config) { _config = config; }

        /// <summary>
        /// Guest, Register, Login, Refresh and SteamLogin send no bearer token. SetupCredentials is
        /// the only call routed through Auth that sends one.
        /// </summary>
        public IEnumerator Guest(Action<AccountApiResult<ShowdownAuthData>> done)
        { return Auth("/auth/guest", new GuestLoginRequest(), null, done); }
        public IEnumerator Register(string username, string password, string email, Action<AccountApiResult<ShowdownAuthData>> done)
        {
            // The username and email are trimmed, and a blank email is sent as null. The password
            // is sent exactly as typed.
            return Auth("/auth/register", new RegisterRequest {
                username = username?.Trim(), password = password,
                email = string.IsNullOrWhiteSpace(email)?null:email.Trim()
            }, null, done);
        }
        public IEnumerator Login(string username, string password, Action<AccountApiResult<ShowdownAuthData>> done)
        { return Auth("/auth/login", new LoginRequest { username=username?.Trim(), password=password }, null, done); }
        public IEnumerator Refresh(string refreshToken, Action<AccountApiResult<ShowdownAuthData>> done)
        { return Auth("/auth/refresh", new RefreshRequest { refresh_token=refreshToken }, null, done); }
        /// <summary>
        /// A profile counts as successful only when it has a non-empty id, so an ok reply with an
        /// empty object still fails as invalid_response.
        /// </summary>
        public IEnumerator GetProfile(string token, Action<AccountApiResult<ShowdownAccountProfile>> done)
        { return Send<ShowdownAccountProfile>("GET","/account/me",null,token,done,p=>p!=null&&!string.IsNullOrEmpty(p.id)); }
        public IEnumerator Logout(string token, Action<AccountApiResult<bool>> done)
        { return SendSimple("/auth/logout", new EmptyRequest(), token, done); }
        public IEnumerator LinkEos(string token, string productUserId, string deviceLabel, Action<AccountApiResult<bool>> done)
        { return SendSimple("/account/link-eos", new EosLinkRequest {product_user_id=productUserId,device_label=deviceLabel}, token, done); }
        public IEnumerator ReportUnranked(string token, UnrankedMatchReportRequest report, Action<AccountApiResult<bool>> done)
        { return SendSimple("/stats/report-unranked", report, token, done); }
        public IEnumerator Security(string token, Action<AccountApiResult<AccountSecurityStatus>> done)
        { return Send<AccountSecurityStatus>("GET","/account/security",null,token,done,x=>x!=null); }
        public IEnumerator ForgotPassword(string username, Action<AccountApiResult<AccountChallenge>> done)
        { return Send<AccountChallenge>("POST","/auth/password/forgot",JsonUtility.ToJson(new ForgotPasswordRequest{username=username?.Trim()}),null,done,ValidChallenge); }
        /// <summary>
        /// Both flags must be true for success. A reset that doesn't also demand a new sign-in is
        /// reported as a failure.
        /// </summary>
        public IEnumerator ResetPassword(string challenge, string code, string password, Action<AccountApiResult<AccountSecurityOutcome>> done)
        { return Send<AccountSecurityOutcome>("POST","/auth/password/reset",JsonUtility.ToJson(new ResetPasswordRequest{challenge_id=challenge,code=code,new_password=password}),null,done,x=>x!=null&&x.password_reset&&x.sign_in_required); }
        public IEnumerator RequestEmailVerification(string token,string email,string password,string ticket,Action<AccountApiResult<AccountChallenge>> done)
        { return Send<AccountChallenge>("POST","/account/email/request-verification",JsonUtility.ToJson(new EmailVerificationRequest{email=email?.Trim(),current_password=password,ticket=ticket}),token,done,ValidChallenge); }
        public IEnumerator VerifyEmail(string token,string challenge,string code,Action<AccountApiResult<AccountSecurityOutcome>> done)
        { return Send<AccountSecurityOutcome>("POST","/account/email/verify",JsonUtility.ToJson(new VerifyEmailRequest{challenge_id=challenge,code=code}),token,done,x=>x!=null&&x.email_verified); }
        public IEnumerator SteamLogin(string ticket, Action<AccountApiResult<ShowdownAuthData>> done)
        { return Auth("/auth/steam", new SteamAccountRequest { ticket=ticket }, null, done); }
        public IEnumerator LinkSteam(string token,string ticket,string password,Action<AccountApiResult<AccountSecurityOutcome>> done)
        { return Send<AccountSecurityOutcome>("POST","/account/link-steam",JsonUtility.ToJson(new SteamAccountRequest{ticket=ticket,current_password=password}),token,done,x=>x!=null&&x.linked); }
        public IEnumerator SetupCredentials(string token,string username,string password,string ticket,Action<AccountApiResult<ShowdownAuthData>> done)
        { return Auth("/account/credentials",new SteamAccountRequest{username=username?.Trim(),password=password,ticket=ticket}, token,done); }

        /// <summary>
        /// Every auth-shaped reply is checked with ValidAuth before the caller sees it.
        /// </summary>
        private IEnumerator Auth(string path, object body, string token, Action<AccountApiResult<ShowdownAuthData>> done)
        { return Send<ShowdownAuthData>("POST",path,JsonUtility.ToJson(body),token,done,ValidAuth); }
        /// <summary>
        /// Sends EmptyRequest as the response type with no predicate, so any ok envelope counts.
        /// The returned data is discarded, and the bool passed on is just the success flag.
        /// </summary>
        private IEnumerator SendSimple(string path, object body, string token, Action<AccountApiResult<bool>> done)
        {
            AccountApiResult<EmptyRequest> result=default;
            // The lambda captures the result so it can be re-wrapped after Send's coroutine
            // completes; the nested yield runs Send to the end first.
            yield return Send<EmptyRequest>("POST",path,JsonUtility.ToJson(body),token,r=>result=r,null);
            done?.Invoke(new AccountApiResult<bool>(result.Success,result.Success,result.ErrorCode,result.ErrorMessage,result.StatusCode));
        }
        /// <summary>
        /// The code length must be exactly 8 and the expiry positive. A challenge without an id, or
        /// one the server did not mark accepted, is rejected.
        /// </summary>
        private static bool ValidChallenge(AccountChallenge value)
        { return value!=null&&value.accepted&&!string.IsNullOrWhiteSpace(value.challenge_id)&&value.expires_in>0&&value.code_length==8; }
        /// <summary>
        /// A refresh token is required only for non-guest accounts. A guest reply with just an
        /// access token passes, while a registered account missing its refresh token fails.
        /// </summary>
        public static bool ValidAuth(ShowdownAuthData value)
        {
            return value?.account != null && !string.IsNullOrWhiteSpace(value.account.id) &&
                   !string.IsNullOrWhiteSpace(value.account.username) && value.tokens != null &&
                   !string.IsNullOrWhiteSpace(value.tokens.access_token) && (value.account.is_guest || !string.IsNullOrWhiteSpace(value.tokens.refresh_token));
        }

        private IEnumerator Send<T>(string method,string path,string json,string token,Action<AccountApiResult<T>> done,Func<T,bool> valid)
        {
            // Only GET gets a second attempt. POST calls may change server state, so they are sent
            // once.
            int attempts=method=="GET"?2:1;
            AccountApiResult<T> result=default;
            for(int attempt=0;attempt<attempts;attempt++)
            {
                UnityWebRequest request=null;
                // An exception from ShowdownHttp.Create is reported as secure_connection_required
                // with status 0, and no request is sent. A null request ends the loop, so done
                // receives whatever result holds at that point.
                try { request=ShowdownHttp.Create(_config,method,path,json,token); }
                catch(Exception) { result=Fail<T>("secure_connection_required",0); break; }
                if(request==null) break;
                using(request)
                {
                    yield return request.SendWebRequest();
                    result=Parse<T>(request,valid);
                    // Stops on success, on 429, and on any 1–499 status. Only status 0 (no
                    // response) and 5xx responses reach the retry. Example: a GET answered 503
                    // waits 0.5 s of real time and tries again, and the second reply is what done
                    // receives.
                    if(result.Success||request.responseCode==429||(request.responseCode>0&&request.responseCode<500))
                        break;
                }
                // The wait uses real time, so it still elapses when Time.timeScale is zero. The
                // attempt+1 check skips the wait after the final attempt.
                if(attempt+1<attempts) yield return new WaitForSecondsRealtime(0.50f);
            }
            done?.Invoke(result);
        }
        private static AccountApiResult<T> Parse<T>(UnityWebRequest request,Func<T,bool> valid)
        {
            try {
                // A missing download handler is treated as empty text.
                AccountEnvelope<T> envelope=JsonUtility.FromJson<AccountEnvelope<T>>(request.downloadHandler?.text??"");
                // A null predicate skips data validation, as SendSimple relies on.
                if(request.result==UnityWebRequest.Result.Success&&envelope!=null&&envelope.ok&&(valid==null||valid(envelope.data)))
                    return new AccountApiResult<T>(true,envelope.data,null,null,request.responseCode);
                // A server error object takes precedence over the generic codes below, and the
                // HTTP status is kept for the message fallback.
                if(envelope?.error!=null) return Fail<T>(envelope.error.code,request.responseCode);
            } catch(Exception) { }
            // Example: a 200 reply whose data fails the predicate and carries no error becomes
            // invalid_response with status 200. That maps to the final generic message in
            // ErrorMessage.
            return Fail<T>(request.responseCode==0?"network_error":"invalid_response",request.responseCode);
        }
        private static AccountApiResult<T> Fail<T>(string code,long status)
        { return new AccountApiResult<T>(false,default,code,ErrorMessage(code,status),status); }
        /// <summary>
        /// Known codes map directly to text. Any other code, including network_error and
        /// invalid_response, falls through to the status checks in default.
        /// </summary>
        public static string ErrorMessage(string code,long status)
        {
            switch(code){
            case "invalid_credentials":return "The username or password is incorrect.";
            case "missing_credentials":return "Enter your username and password.";
            case "missing_identity":return "Enter your username or recovery email.";
            case "invalid_username":return "Use 3–24 letters, numbers or underscores. Names cannot start with Guest.";
            case "invalid_password":return "Use 10–72 UTF-8 bytes, including a letter and a number.";
            case "recovery_email_required":return "A recovery email is required to create a username/password account.";
            case "invalid_email":return "Enter a valid recovery email.";
            case "account_exists":return "That username or email is already in use.";
            case "email_unavailable":return "That recovery email cannot be used.";
            case "invalid_code":return "The code is invalid, expired or already used. Request a new code if needed.";
            case "rate_limited":return "Too many attempts. Please wait before trying again.";
            case "mail_capacity_reached":return "Recovery email is temporarily at its sending limit. Please try again later.";
            case "mail_not_configured":return "Recovery email is currently unavailable. Please try again later.";
            case "steam_not_configured": return "Steam sign-in is not available yet.";
            case "steam_unavailable": return "Steam verification is temporarily unavailable. Please try again later.";
            case "steam_identity_in_use":
            case "steam_already_linked": return "Steam is already linked to an account. Existing accounts and progress have not been merged.";
            case "steam_ticket_replayed": return "Steam sign-in proof has already been used. Please try again for a fresh ticket.";
            case "steam_identity_mismatch":
            case "invalid_steam_ticket": return "Steam identity could not be verified for this account.";
            case "credentials_already_set":return "This account already has a username and password.";
            case "reauthentication_required":return "Confirm your current password or linked Steam identity.";
            case "registered_account_required":return "Sign into a saved account first.";
            case "account_unavailable":return "This account is not currently available.";
            case "authentication_required":
            case "invalid_refresh_token":
            case "invalid_access_token":return "Your session expired. Please sign in again.";
            case "secure_connection_required":return "A verified HTTPS connection is required.";
            default:
                // Checked in order, so a 429 beats the 5xx check. Status 0 means no HTTP response
                // arrived.
                if(status==429) return "Too many attempts. Please wait before trying again.";
                if(status>=500) return "The account service is temporarily unavailable.";
                if(status==404) return "This account feature is unavailable on the connected server.";
                if(status==0) return "Cannot connect securely to the server. Check your connection and try again.";
                return "The server could not complete this request. Please try again.";
            }
        }
        /// <summary>
        /// Has no fields, so JsonUtility serializes it as "{}". It is also used as the response
        /// type when the reply data is not needed.
        /// </summary>
        [Serializable] private sealed class EmptyRequest { }
    }
    /// <summary>
    /// Exposed as a creatable asset so the settings can be edited in the Inspector.
    /// </summary>
    [CreateAssetMenu(fileName="ShowdownAccountConfig",menuName="31 Showdown/Account Config")]
    public sealed class ShowdownAccountConfig : ScriptableObject
    {
        /// <summary>
        /// Used as the base address when no override is set, as the fallback for blank input to
        /// NormalizeHttpsEndpoint, and as the initial ApiBaseUrl.
        /// </summary>
        public const string ProductionUrl = "https://api.accounts-service.example/v1";
        [Tooltip("Leave zero until the real game AppID and server verification are configured.")]
        public uint SteamAppId=0;
        public bool SteamServerEnabled=false;
        /// <summary>
        /// True whenever the override variable holds any non-blank value.
        /// </summary>
        public static bool IsQa => QaEndpoint()!=null;
        /// <summary>
        /// The setting SHOWDOWN31_API_URL points the game at another server, such as a local test
        /// server; without it the production address is used.
        /// </summary>
        private static string QaEndpoint()
        {
            string url = Environment.GetEnvironmentVariable("SHOWDOWN31_API_URL");
            // The override is only trimmed of whitespace and trailing slashes. It gets no /v1
            // suffix and no HTTPS check.
            return string.IsNullOrWhiteSpace(url) ? null : url.Trim().TrimEnd('/');
        }
        public string NormalizedApiBaseUrl {
            // The override wins when present. Otherwise the ProductionUrl constant goes through
            // NormalizeHttpsEndpoint, and the ApiBaseUrl field is not read here.
            get { string qa=QaEndpoint(); return qa!=null?qa:NormalizeHttpsEndpoint(ProductionUrl); }
        }
        public static string NormalizeHttpsEndpoint(string configured)
        {
            string value=string.IsNullOrWhiteSpace(configured)?ProductionUrl:configured.Trim().TrimEnd('/');
            if(!value.EndsWith("/v1",StringComparison.OrdinalIgnoreCase)) value+="/v1";
            if(!Uri.TryCreate(value,UriKind.Absolute,out Uri uri)||uri.Scheme!="https"||!string.IsNullOrEmpty(uri.UserInfo))
                throw new InvalidOperationException("A verified HTTPS API endpoint is required.");
            return value;
        }
        public string ApiBaseUrl=ProductionUrl;
        /// <summary>
        /// The Min attribute only clamps values edited in the Inspector. A value set from code is
        /// not limited by it.
        /// </summary>
        [Min(5)] public int RequestTimeoutSeconds=20;
        public bool RememberSession=true;
    }
}
