/*
 * Runs the ranked queue screen as a small state machine around two flags. _searching says a queue
 * entry is believed active and swaps SEARCH for CANCEL. _requestInFlight blocks new search or
 * cancel presses while one of those calls is out. Build must run once before anything else,
 * because OnEnable and every handler touch the widgets it creates. A search reply either starts a
 * one-second status poll or ends the search. Each server call goes through Request, which may
 * renew the session once, and every reply ends in HandleSearchData or the profile labels.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace Showdown31
{
    /// <summary>
    /// The ranked queue screen: shows the ranked profile, searches the standard or teams queue
    /// (with the social party when in one), polls the queue, cancels, and hands the matched room
    /// to the online panel.
    /// </summary>
    public sealed class ShowdownRankedPanel : MonoBehaviour
    {
        /// <summary>
        /// Delay between status polls, in real seconds, so it is not affected by Time.timeScale.
        /// </summary>
        private const float PollSeconds = 1f;

        private Action _back;
        private Action _openAccount;
        private Action<OnlineRoomState> _onMatched;
        private ShowdownAccountManager _account;
        private ShowdownRankedApi _api;
        private bool _built;

        /// <summary>
        /// Wire value sent as the queue mode; RefreshModeButtons and ModeName treat anything other
        /// than "ranked_teams" as standard.
        /// </summary>
        private string _mode = "ranked_standard";
        private bool _searching;
        /// <summary>
        /// A search or cancel request is out; polls don't count, so CANCEL works while one runs.
        /// </summary>
        private bool _requestInFlight;
        /// <summary>
        /// Handle of the running PollRoutine, or null; StopPolling uses it, and routines that
        /// finish or hand over clear it.
        /// </summary>
        private Coroutine _pollRoutine;

        private Image _rankImage;
        private Text _rankLabel;
        private Text _irpText;
        private Text _recordText;
        private Text _partyText;
        private Text _statusText;
        private Button _standardButton;
        private Button _teamsButton;
        private Button _searchButton;
        private Button _cancelButton;

        /// <summary>
        /// Creates every widget and stores the callbacks. Until this sets _built, OnEnable does
        /// nothing, so an enable that happens before Build loads no profile.
        /// </summary>
        public void Build(RectTransform root, Action back, Action openAccount, Action<OnlineRoomState> onMatched)
        {
            _back = back;
            _openAccount = openAccount;
            _onMatched = onMatched;
            _account = ShowdownAccountManager.EnsureExists();
            // The API client is built from the account manager's config, so Build needs that
            // manager to exist first, which EnsureExists provides.
            _api = new ShowdownRankedApi(_account.Config);

            // The backdrop stretches over the whole root (anchors 0 to 1, zero offsets) and nearly
            // hides what lies beneath it.
            Image backdrop = UIFactory.CreatePanel(root, "Ranked Backdrop", new Color32(7, 16, 21, 242), Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);

            Text title = UIFactory.CreateText(backdrop.transform, "Title", "RANKED", 52, UIFactory.Gold, TextAnchor.MiddleCenter, FontStyle.Bold);
            UIFactory.SetCenteredRect(title.rectTransform, new Vector2(0f, 430f), new Vector2(800f, 80f));

            Button backButton = UIFactory.CreateButton(backdrop.transform, "BACK", Back, UIFactory.PanelSoft, new Vector2(180f, 52f));
            UIFactory.SetCenteredRect(backButton.GetComponent<RectTransform>(), new Vector2(-820f, 460f), new Vector2(180f, 52f));
            Button accountButton = UIFactory.CreateButton(backdrop.transform, "ACCOUNT", delegate { _openAccount?.Invoke(); }, UIFactory.PanelSoft, new Vector2(180f, 52f));
            UIFactory.SetCenteredRect(accountButton.GetComponent<RectTransform>(), new Vector2(820f, 460f), new Vector2(180f, 52f));

            Image profile = UIFactory.CreatePanel(backdrop.transform, "Ranked Profile", UIFactory.Panel, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
            UIFactory.SetCenteredRect(profile.rectTransform, new Vector2(0f, 210f), new Vector2(760f, 250f));
            // Starts on the Unranked icon until LoadProfileRoutine picks the real rank; if the
            // sprite is missing, ShowdownRankedArt gives null.
            _rankImage = UIFactory.CreateSpriteImage(profile.transform, "Rank Icon", ShowdownRankedArt.Load("Ranks/Unranked"), Color.white, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero, true);
            UIFactory.SetCenteredRect(_rankImage.rectTransform, new Vector2(-250f, 0f), new Vector2(170f, 170f));
            _rankImage.raycastTarget = false;
            _rankLabel = UIFactory.CreateText(profile.transform, "Rank Label", "LOADING PROFILE...", 34, Color.white, TextAnchor.MiddleLeft, FontStyle.Bold);
            UIFactory.SetCenteredRect(_rankLabel.rectTransform, new Vector2(95f, 60f), new Vector2(480f, 50f));
            _irpText = UIFactory.CreateText(profile.transform, "IRP", string.Empty, 26, UIFactory.Accent, TextAnchor.MiddleLeft, FontStyle.Bold);
            UIFactory.SetCenteredRect(_irpText.rectTransform, new Vector2(95f, 5f), new Vector2(480f, 44f));
            _recordText = UIFactory.CreateText(profile.transform, "Record", string.Empty, 18, UIFactory.Muted, TextAnchor.MiddleLeft, FontStyle.Bold);
            UIFactory.SetCenteredRect(_recordText.rectTransform, new Vector2(95f, -55f), new Vector2(480f, 60f));

            _standardButton = UIFactory.CreateButton(backdrop.transform, "STANDARD", delegate { SelectMode("ranked_standard"); }, UIFactory.PanelSoft, new Vector2(300f, 60f));
            UIFactory.SetCenteredRect(_standardButton.GetComponent<RectTransform>(), new Vector2(-160f, 20f), new Vector2(300f, 60f));
            _teamsButton = UIFactory.CreateButton(backdrop.transform, "TEAMS", delegate { SelectMode("ranked_teams"); }, UIFactory.PanelSoft, new Vector2(300f, 60f));
            UIFactory.SetCenteredRect(_teamsButton.GetComponent<RectTransform>(), new Vector2(160f, 20f), new Vector2(300f, 60f));

            _partyText = UIFactory.CreateText(backdrop.transform, "Party", string.Empty, 18, UIFactory.Muted, TextAnchor.MiddleCenter, FontStyle.Bold);
            UIFactory.SetCenteredRect(_partyText.rectTransform, new Vector2(0f, -45f), new Vector2(760f, 36f));

            // SEARCH and CANCEL share one position; SetSearching shows exactly one of them at a
            // time.
            _searchButton = UIFactory.CreateButton(backdrop.transform, "SEARCH", Search, UIFactory.Accent, new Vector2(320f, 70f));
            UIFactory.SetCenteredRect(_searchButton.GetComponent<RectTransform>(), new Vector2(0f, -125f), new Vector2(320f, 70f));
            _cancelButton = UIFactory.CreateButton(backdrop.transform, "CANCEL", CancelSearch, UIFactory.Danger, new Vector2(320f, 70f));
            UIFactory.SetCenteredRect(_cancelButton.GetComponent<RectTransform>(), new Vector2(0f, -125f), new Vector2(320f, 70f));

            _statusText = UIFactory.CreateText(backdrop.transform, "Status", string.Empty, 22, Color.white, TextAnchor.MiddleCenter, FontStyle.Bold);
            UIFactory.SetCenteredRect(_statusText.rectTransform, new Vector2(0f, -215f), new Vector2(900f, 60f));

            _built = true;
            // Must come after the buttons are created, since SetSearching dereferences all four of
            // them.
            SetSearching(false);
            RefreshModeButtons();
        }

        /// <summary>
        /// Escape cancels a running search first; otherwise it leaves the panel.
        /// </summary>
        public void HandleEscape()
        {
            if (_searching)
            {
                CancelSearch();
                return;
            }
            Back();
        }

        private void OnEnable()
        {
            if (!_built)
            {
                return;
            }
            // A request cut off when the panel was hidden could leave this flag set and block
            // SEARCH for good, so each time the panel is shown it starts clear.
            _requestInFlight = false;
            SetSearching(false);
            SetStatus("CHOOSE A QUEUE AND SEARCH");
            RefreshParty();
            // The profile is fetched again each time the panel is shown, so rank changes after a
            // match appear on return.
            StartCoroutine(LoadProfileRoutine());
        }

        /// <summary>
        /// A hidden panel can't poll, so a search still queued is cancelled on the server through
        /// the account manager, which stays active.
        /// </summary>
        private void OnDisable()
        {
            StopPolling();
            if (_searching && _account != null && _account.isActiveAndEnabled)
            {
                // The cancel is fire-and-forget, with a null callback; if the account manager is
                // inactive, no cancel is sent and only the local flag is cleared.
                _account.StartCoroutine(_api.Cancel(_account.AccessToken, null));
            }
            _searching = false;
        }

        /// <summary>
        /// Leaving hides the panel, whose OnDisable cancels a running search.
        /// </summary>
        private void Back()
        {
            _back?.Invoke();
        }

        /// <summary>
        /// The mode is locked while searching; the buttons are also non-interactable then, so this
        /// guard covers calls made in code.
        /// </summary>
        private void SelectMode(string mode)
        {
            if (_searching)
            {
                return;
            }
            _mode = mode;
            RefreshModeButtons();
        }

        private void Search()
        {
            if (_searching || _requestInFlight)
            {
                return;
            }
            // Ranked needs a registered, signed-in account; guests are sent to the account screen
            // instead of queuing.
            if (!_account.IsSignedIn || _account.IsGuest)
            {
                SetStatus("SIGN IN WITH AN ACCOUNT TO PLAY RANKED");
                _openAccount?.Invoke();
                return;
            }
            StartCoroutine(SearchRoutine());
        }

        private void CancelSearch()
        {
            // Ignored while the first search request is still out, because _requestInFlight is set
            // for it, so CANCEL only acts once that reply arrives.
            if (!_searching || _requestInFlight)
            {
                return;
            }
            StartCoroutine(CancelRoutine());
        }

        private IEnumerator SearchRoutine()
        {
            _requestInFlight = true;
            // The panel enters searching before the server answers, so the mode buttons lock at
            // once.
            SetSearching(true);
            RefreshParty();
            SetStatus("SEARCHING " + ModeName(_mode) + "...");
            OnlineApiResult<RankedSearchData> result = null;
            // The mode is copied so that the request uses the mode chosen when SEARCH was pressed.
            string mode = _mode;
            yield return Request<RankedSearchData>(done => _api.Search(_account.AccessToken, done, mode), value => result = value);
            _requestInFlight = false;
            // On failure nothing was queued as far as this client knows, so the panel goes back to
            // idle with the server's message or a fallback.
            if (!result.Success)
            {
                SetSearching(false);
                SetStatus(Upper(result.ErrorMessage, "RANKED SEARCH FAILED"));
                yield break;
            }
            // The first reply may already say matched or idle; polling starts only when
            // HandleSearchData reports that the search is still running.
            if (HandleSearchData(result.Value))
            {
                _pollRoutine = StartCoroutine(PollRoutine());
            }
        }

        private IEnumerator CancelRoutine()
        {
            // Polling stops first so that a status reply cannot change the screen while the cancel
            // is pending.
            StopPolling();
            _requestInFlight = true;
            SetStatus("CANCELLING SEARCH...");
            OnlineApiResult<bool> result = null;
            yield return Request<bool>(done => _api.Cancel(_account.AccessToken, done), value => result = value);
            _requestInFlight = false;
            if (result.Success)
            {
                // Only a successful cancel leaves the searching state; on failure _searching stays
                // true and the CANCEL button remains.
                SetSearching(false);
                SetStatus("SEARCH CANCELLED");
                yield break;
            }
            // The queue entry may already have turned into a match; the next poll shows which.
            SetStatus(Upper(result.ErrorMessage, "COULD NOT CANCEL THE SEARCH"));
            _pollRoutine = StartCoroutine(PollRoutine());
        }

        private IEnumerator PollRoutine()
        {
            // A single wait object is reused each round, and the wait comes first, so the first
            // status call happens one second after the search reply.
            WaitForSecondsRealtime delay = new WaitForSecondsRealtime(PollSeconds);
            while (_searching)
            {
                yield return delay;
                OnlineApiResult<RankedSearchData> result = null;
                yield return Request<RankedSearchData>(done => _api.Status(_account.AccessToken, done), value => result = value);
                // A failed status call does not end the search: the error is shown and polling
                // retries after the next delay.
                if (!result.Success)
                {
                    SetStatus(Upper(result.ErrorMessage, "RANKED STATUS FAILED"));
                    continue;
                }
                if (!HandleSearchData(result.Value))
                {
                    break;
                }
            }
            // Cleared on normal exit so StopPolling does not stop a routine that has already
            // finished.
            _pollRoutine = null;
        }

        /// <summary>
        /// Shows a queue reply and returns true while the search goes on. A match hands the room
        /// to the online panel; an idle entry means the search ended elsewhere.
        /// </summary>
        private bool HandleSearchData(RankedSearchData data)
        {
            // A match counts only with a room that has a code; a "matched" state without one falls
            // through to the idle branch and stops the search.
            if (string.Equals(data.state, "matched", StringComparison.OrdinalIgnoreCase) && data.room != null && !string.IsNullOrEmpty(data.room.code))
            {
                // Handing over hides this panel, which must not stop the poll that is running this.
                _pollRoutine = null;
                SetSearching(false);
                SetStatus("MATCH FOUND");
                // Called last, after the panel state is settled, because the handler may hide this
                // panel.
                _onMatched?.Invoke(data.room);
                return false;
            }
            // Any state other than searching (idle, unknown or empty) ends the search on the
            // client side.
            if (!string.Equals(data.state, "searching", StringComparison.OrdinalIgnoreCase))
            {
                SetSearching(false);
                SetStatus("SEARCH STOPPED");
                return false;
            }
            // Wait time is shown as minutes and zero-padded seconds: 75 seconds becomes "1:15", 9
            // seconds becomes "0:09".
            SetStatus("SEARCHING " + ModeName(data.mode) + "...  " + data.wait_seconds / 60 + ":" + (data.wait_seconds % 60).ToString("00") +
                      "  •  " + data.queued_players + " / " + data.match_size + " PLAYERS IN QUEUE");
            return true;
        }

        private IEnumerator LoadProfileRoutine()
        {
            _rankLabel.text = "LOADING PROFILE...";
            _irpText.text = string.Empty;
            _recordText.text = string.Empty;
            if (!_account.IsSignedIn || _account.IsGuest)
            {
                _rankLabel.text = "NO RANKED PROFILE";
                _recordText.text = "RANKED REQUIRES A REGISTERED ACCOUNT";
                yield break;
            }
            OnlineApiResult<RankedProfile> result = null;
            yield return Request<RankedProfile>(done => _api.Profile(_account.AccessToken, done), value => result = value);
            if (!result.Success)
            {
                _rankLabel.text = "PROFILE UNAVAILABLE";
                _recordText.text = Upper(result.ErrorMessage, string.Empty);
                yield break;
            }
            RankedProfile profile = result.Value;
            // A blank rank key falls back to "Unranked" for both the icon path and the Champion
            // check.
            string key = string.IsNullOrWhiteSpace(profile.rank_key) ? "Unranked" : profile.rank_key;
            _rankImage.sprite = ShowdownRankedArt.Load("Ranks/" + key);
            _rankLabel.text = Upper(profile.rank_label, "UNRANKED");
            // Champion shows raw points; other ranks show progress out of 100, e.g. irp 42 gives
            // "42 / 100 IRP", with a promotion note added when promotion_ready is set.
            _irpText.text = string.Equals(key, "Champion", StringComparison.OrdinalIgnoreCase)
                ? "CHAMPION POINTS  " + profile.irp
                : profile.irp + " / 100 IRP" + (profile.promotion_ready ? "  •  PROMOTION READY" : string.Empty);
            _recordText.text = Upper(profile.username, string.Empty) + "  •  MATCHES " + profile.matches_played + "  •  WINS " + profile.matches_won;
        }

        /// <summary>
        /// Runs a ranked call and, after a 401, renews the session once and retries.
        /// </summary>
        private IEnumerator Request<T>(Func<Action<OnlineApiResult<T>>, IEnumerator> call, Action<OnlineApiResult<T>> done)
        {
            OnlineApiResult<T> result = null;
            // The call coroutine reports through its callback, and result is read only after that
            // coroutine has finished.
            yield return call(value => result = value);
            // Only a 401 for a non-guest triggers renewal; any other failure is passed on
            // unchanged.
            if (!result.Success && result.StatusCode == 401 && !_account.IsGuest)
            {
                bool renewed = false;
                yield return _account.RenewSessionRoutine(value => renewed = value);
                // If renewal fails, the original 401 result is passed on; the retry happens once
                // at most, and its result replaces the first.
                if (renewed)
                {
                    yield return call(value => result = value);
                }
            }
            done(result);
        }

        private void StopPolling()
        {
            if (_pollRoutine != null)
            {
                StopCoroutine(_pollRoutine);
                _pollRoutine = null;
            }
        }

        /// <summary>
        /// Single place that keeps _searching and the button layout in step: SEARCH or CANCEL is
        /// visible, and the mode buttons are locked while searching.
        /// </summary>
        private void SetSearching(bool searching)
        {
            _searching = searching;
            _searchButton.gameObject.SetActive(!searching);
            _cancelButton.gameObject.SetActive(searching);
            _standardButton.interactable = !searching;
            _teamsButton.interactable = !searching;
        }

        private void RefreshModeButtons()
        {
            bool standard = _mode != "ranked_teams";
            SetModeButton(_standardButton, "STANDARD", standard);
            SetModeButton(_teamsButton, "TEAMS", !standard);
        }

        private static void SetModeButton(Button button, string label, bool selected)
        {
            // The selected mode gets a check mark prefix and the accent color.
            button.GetComponentInChildren<Text>().text = selected ? "✓ " + label : label;
            Color color = selected ? UIFactory.Accent : UIFactory.PanelSoft;
            button.GetComponent<Image>().color = color;
            ButtonHoverEffect hover = button.GetComponent<ButtonHoverEffect>();
            if (hover != null)
            {
                // Hover color is the base color moved 15% toward white, so it matches the
                // selection color just set.
                hover.Configure(color, Color.Lerp(color, Color.white, 0.15f));
            }
        }

        private void RefreshParty()
        {
            // The party comes from the social overlay; with no overlay, the panel shows solo.
            SocialParty party = ShowdownSocialOverlay.Instance != null ? ShowdownSocialOverlay.Instance.CurrentParty : null;
            int memberCount = party?.members != null ? party.members.Length : 0;
            // Solo is shown when there is no party, no party id, or one member or fewer; three
            // members gives "PARTY: 3 PLAYERS QUEUE TOGETHER".
            _partyText.text = party == null || string.IsNullOrEmpty(party.party_id) || memberCount <= 1
                ? "PARTY: SOLO"
                : "PARTY: " + memberCount + " PLAYERS QUEUE TOGETHER";
        }

        private void SetStatus(string message)
        {
            _statusText.text = message;
        }

        private static string ModeName(string mode)
        {
            return string.Equals(mode, "ranked_teams", StringComparison.OrdinalIgnoreCase) ? "RANKED TEAMS" : "RANKED STANDARD";
        }

        /// <summary>
        /// Null or whitespace text gives the fallback unchanged; other text is upper-cased with
        /// invariant culture, so the result does not depend on the device locale.
        /// </summary>
        private static string Upper(string text, string fallback)
        {
            return string.IsNullOrWhiteSpace(text) ? fallback : text.ToUpperInvariant();
        }
    }
}
