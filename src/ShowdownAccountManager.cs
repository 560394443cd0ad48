using System;
using System.Collections;
using UnityEngine;

namespace Showdown31
{
    /// <summary>
    /// The one account session of the game: guest, sign-in, registration, sign-out, the profile
    /// with its stats, and session renewal with the refresh token. Survives scene loads. Where the
    /// config says so, the refresh token is kept in PlayerPrefs and the session resumes at start.
    /// </summary>
    public sealed class ShowdownAccountManager : MonoBehaviour
    {
        private const string RememberedSessionKey = "Showdown31.Account.RefreshToken";
        private ShowdownAccountApi _api;
        private string _refreshToken;
        private int _busy;
        private bool _authRunning;
        private bool _renewing;
        private bool _lastRenewal;

        public static ShowdownAccountManager Instance { get; private set; }
        public ShowdownAccountConfig Config { get; private set; }
        /// <summary>Raised on sign-in, sign-out, guest start, busy and profile changes.</summary>
        public event Action StateChanged;
        public bool IsSignedIn => !string.IsNullOrEmpty(AccessToken);
        public bool IsGuest { get; private set; }
        public bool IsBusy => _busy > 0;
        public string AccessToken { get; private set; }
        public string DisplayName => Profile?.username ?? string.Empty;
        public string LastMessage { get; private set; }
        /// <summary>Never null while signed in, guests included.</summary>
        public ShowdownAccountProfile Profile { get; private set; }

        public static ShowdownAccountManager EnsureExists()
        {
            if (Instance != null) return Instance;
            var go = new GameObject("31 SHOWDOWN - Account");
            DontDestroyOnLoad(go);
            return go.AddComponent<ShowdownAccountManager>();
        }

        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
            Config = Resources.Load<ShowdownAccountConfig>("ShowdownAccountConfig");
            if (Config == null) Config = ScriptableObject.CreateInstance<ShowdownAccountConfig>();
            _api = new ShowdownAccountApi(Config);
        }

        private void Start()
        {
            string remembered = Config.RememberSession ? PlayerPrefs.GetString(RememberedSessionKey, string.Empty) : string.Empty;
            if (!string.IsNullOrEmpty(remembered) && !IsSignedIn && !_authRunning) StartCoroutine(ResumeRoutine(remembered));
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        public void PlayAsGuest() { Authenticate(done => _api.Guest(done)); }
        public void SignIn(string username, string password) { Authenticate(done => _api.Login(username, password, done)); }
        public void Register(string username, string password) { Authenticate(done => _api.Register(username, password, null, done)); }

        /// <summary>Ends the session here at once and tells the server in the background.</summary>
        public void SignOut()
        {
            if (!IsSignedIn) return;
            string token = AccessToken;
            EndSession("Signed out.");
            StartCoroutine(_api.Logout(token, null));
        }

        /// <summary>Fetches the stats of a registered account; does nothing for guests.</summary>
        public void RefreshProfile()
        {
            if (IsSignedIn && !IsGuest) StartCoroutine(ProfileRoutine());
        }

        public void ReportUnrankedMatch(UnrankedMatchReportRequest report)
        {
            if (IsSignedIn && !IsGuest && report != null) StartCoroutine(ReportRoutine(report));
        }

        /// <summary>
        /// Trades the refresh token for a new session. A renewal already running is waited for and
        /// shares its outcome, since the server rotates the refresh token. A refused token ends the
        /// session.
        /// </summary>
        public IEnumerator RenewSessionRoutine(Action<bool> done)
        {
            if (_renewing)
            {
                while (_renewing) yield return null;
                done?.Invoke(_lastRenewal);
                yield break;
            }
            if (IsGuest || string.IsNullOrEmpty(_refreshToken))
            {
                done?.Invoke(false);
                yield break;
            }
            string used = _refreshToken;
            _renewing = true;
            SetBusy(1);
            AccountApiResult<ShowdownAuthData> result = default;
            yield return _api.Refresh(used, value => result = value);
            _renewing = false;
            // A sign-out or another sign-in during the request wins over its answer.
            _lastRenewal = result.Success && _refreshToken == used;
            if (_lastRenewal) Apply(result.Value);
            else if (_refreshToken == used && (result.StatusCode == 401 || result.ErrorCode == "invalid_refresh_token")) EndSession(result.ErrorMessage);
            else if (_refreshToken == used) LastMessage = result.ErrorMessage;
            SetBusy(-1);
            done?.Invoke(_lastRenewal);
        }

        private void Authenticate(Func<Action<AccountApiResult<ShowdownAuthData>>, IEnumerator> call)
        {
            if (!_authRunning) StartCoroutine(AuthRoutine(call));
        }

        private IEnumerator AuthRoutine(Func<Action<AccountApiResult<ShowdownAuthData>>, IEnumerator> call)
        {
            _authRunning = true;
            SetBusy(1);
            AccountApiResult<ShowdownAuthData> result = default;
            yield return call(value => result = value);
            _authRunning = false;
            if (result.Success)
            {
                Apply(result.Value);
                LastMessage = (IsGuest ? "Playing as guest " : "Signed in as ") + DisplayName + ".";
            }
            else LastMessage = result.ErrorMessage;
            SetBusy(-1);
            if (result.Success) RefreshProfile();
        }

        private IEnumerator ResumeRoutine(string refreshToken)
        {
            _refreshToken = refreshToken;
            bool renewed = false;
            yield return RenewSessionRoutine(value => renewed = value);
            if (renewed) RefreshProfile();
        }

        private IEnumerator ProfileRoutine()
        {
            SetBusy(1);
            string id = Profile?.id;
            AccountApiResult<ShowdownAccountProfile> result = default;
            yield return WithSession<ShowdownAccountProfile>(_api.GetProfile, value => result = value);
            // The answer is dropped when the account changed while it was on its way.
            if (result.Success && Profile != null && result.Value.id == id) Profile = result.Value;
            SetBusy(-1);
        }

        private IEnumerator ReportRoutine(UnrankedMatchReportRequest report)
        {
            AccountApiResult<bool> result = default;
            yield return WithSession<bool>((token, done) => _api.ReportUnranked(token, report, done), value => result = value);
            if (result.Success) RefreshProfile();
            else Debug.LogWarning("Match report failed: " + result.ErrorMessage);
        }

        /// <summary>Sends a call with the access token; after a 401 renews the session and sends it once more.</summary>
        private IEnumerator WithSession<T>(Func<string, Action<AccountApiResult<T>>, IEnumerator> call, Action<AccountApiResult<T>> done)
        {
            AccountApiResult<T> result = default;
            yield return call(AccessToken, value => result = value);
            if (!result.Success && result.StatusCode == 401 && IsSignedIn && !IsGuest)
            {
                bool renewed = false;
                yield return RenewSessionRoutine(value => renewed = value);
                if (renewed) yield return call(AccessToken, value => result = value);
            }
            done(result);
        }

        private void Apply(ShowdownAuthData auth)
        {
            AccessToken = auth.tokens.access_token;
            _refreshToken = auth.tokens.refresh_token;
            IsGuest = auth.account.is_guest;
            // A renewal keeps the stats already loaded; a new account starts from its name.
            if (Profile == null || Profile.id != auth.account.id)
                Profile = new ShowdownAccountProfile { id = auth.account.id, username = auth.account.username };
            if (Config.RememberSession && !IsGuest && !string.IsNullOrEmpty(_refreshToken)) PlayerPrefs.SetString(RememberedSessionKey, _refreshToken);
            else PlayerPrefs.DeleteKey(RememberedSessionKey);
            PlayerPrefs.Save();
        }

        private void EndSession(string message)
        {
            AccessToken = null;
            _refreshToken = null;
            IsGuest = false;
            Profile = null;
            LastMessage = message;
            PlayerPrefs.DeleteKey(RememberedSessionKey);
            PlayerPrefs.Save();
            StateChanged?.Invoke();
        }

        private void SetBusy(int change)
        {
            _busy += change;
            StateChanged?.Invoke();
        }
    }
}
