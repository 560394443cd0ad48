/*
 * Builds and runs a social overlay that lasts across scenes, covering friends, friend requests,
 * recent players, blocked players, game invites and ranked parties. It creates itself as a
 * singleton after the first scene loads. Start connects it to the account manager, then builds a
 * canvas, a corner button and a hidden panel. From then on, Update polls the social summary for
 * signed-in non-guest accounts. Each server call is a coroutine on a ShowdownSocialApi, bracketed
 * by the shared _busy flag, and successful actions re-fetch the summary. RefreshView then rebuilds
 * the rows for the current tab from the cached summary. An account change clears every cached
 * value and fetches again.
 */
using System;
using System.Collections;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Showdown31
{
    // Self-contained Social/Friends layer. It owns its own API calls so it does
    // not require additional exports from ShowdownOnlinePanel.
    [DefaultExecutionOrder(110)]
    public sealed class ShowdownSocialOverlay : MonoBehaviour
    {
        private ShowdownAccountManager _account;
        /// <summary>
        /// Built in Start from the account manager's Config. Every coroutine below sends its
        /// requests through this object, passing the current access token each time.
        /// </summary>
        private ShowdownSocialApi _api;
        /// <summary>
        /// Parent for both the corner button and the overlay backdrop. Both are positioned in the
        /// canvas scaler's 1920x1080 reference units.
        /// </summary>
        private RectTransform _canvasRoot;
        private Button _socialButton;
        private Text _socialButtonText;
        /// <summary>
        /// The full-screen backdrop object. Open and Close toggle it, and the poll interval and
        /// redraw decisions use its activeSelf.
        /// </summary>
        private GameObject _overlay;
        private Text _status;
        private Text _partyText;
        private Button _leavePartyButton;
        private InputField _searchInput;
        /// <summary>
        /// Rows are added here by the Add* helpers, and ClearRows removes them again.
        /// </summary>
        private RectTransform _listContent;
        /// <summary>
        /// Filled only by SearchRoutine. SetTab, Open and HandleAccountChanged reset it to empty.
        /// </summary>
        private SocialUser[] _searchResults = Array.Empty<SocialUser>();
        /// <summary>
        /// The last successful summary for the current account. It is null before the first fetch
        /// and after an account change, and RefreshView shows a loading row while it is null.
        /// Invite and invite-accept responses may create an empty one just to hold a party.
        /// </summary>
        private SocialSummary _summary;
        /// <summary>
        /// Holds "friends", "requests", "recent", "blocked" or "search". Any other value draws the
        /// friends list through the switch default.
        /// </summary>
        private string _tab = "friends";
        /// <summary>
        /// Set true for the duration of each API call. Update, ForceRefresh, Search, InviteFriend,
        /// LeaveParty and RefreshSummaryRoutine return early while it is set.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Remembered so that BuildButton and RefreshButton reapply the caller's choice, even if
        /// SetButtonVisible was called before the button existed.
        /// </summary>
        private bool _buttonRequestedVisible = true;
        /// <summary>
        /// Measured in unscaled time, so polling continues while Time.timeScale is zero.
        /// </summary>
        private float _nextPoll;
        /// <summary>
        /// Taken from the summary and never negative. A value above zero is shown in the button
        /// label.
        /// </summary>
        private int _notificationCount;

        public static ShowdownSocialOverlay Instance { get; private set; }
        /// <summary>
        /// Null when no summary has been fetched or the summary has no party.
        /// </summary>
        public SocialParty CurrentParty => _summary?.party;
        /// <summary>
        /// Returns an empty string, never null, when there is no party.
        /// </summary>
        public string CurrentPartyId => CurrentParty?.party_id ?? string.Empty;

        /// <summary>
        /// Runs once after the first scene finishes loading. It does nothing if an instance already
        /// exists in the scene.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Create()
        {
            if (UnityEngine.Object.FindAnyObjectByType<ShowdownSocialOverlay>() != null) return;
            var go = new GameObject("31 SHOWDOWN - Social UI");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<ShowdownSocialOverlay>();
        }

        /// <summary>
        /// If a second instance wakes while one is registered, the newer object is destroyed. The
        /// first one stays in Instance and persists across scene loads.
        /// </summary>
        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                UnityEngine.Object.Destroy(gameObject);
                return;
            }
            Instance = this;
            UnityEngine.Object.DontDestroyOnLoad(gameObject);
        }

        /// <summary>
        /// Order matters here. The API needs the account's Config, and the canvas must exist before
        /// BuildButton and BuildOverlay parent their UI to _canvasRoot. RefreshButton needs the
        /// button text found by BuildButton. The first poll is scheduled one second later.
        /// </summary>
        private void Start()
        {
            _account = ShowdownAccountManager.EnsureExists();
            _api = new ShowdownSocialApi(_account.Config);
            _account.StateChanged += HandleAccountChanged;
            BuildPersistentCanvas();
            BuildButton();
            BuildOverlay();
            RefreshButton();
            _nextPoll = Time.unscaledTime + 1f;
        }

        private void OnDestroy()
        {
            // Unsubscribes so the account manager does not call back into a destroyed component.
            if (_account != null) _account.StateChanged -= HandleAccountChanged;
            if (Instance == this) Instance = null;
        }

        private void Update()
        {
            // Guests and signed-out players are never polled.
            if (_account == null || !_account.IsSignedIn || _account.IsGuest) return;
            if (!_busy && Time.unscaledTime >= _nextPoll)
            {
                // The next poll time is set before the coroutine starts, so each due frame starts
                // only one fetch. The interval is 5 seconds while the overlay is visible and 15
                // while it is hidden.
                _nextPoll = Time.unscaledTime + (_overlay != null && _overlay.activeSelf ? 5f : 15f);
                StartCoroutine(RefreshSummaryRoutine(false));
            }
        }

        public void SetButtonVisible(bool visible)
        {
            _buttonRequestedVisible = visible;
            // The button may not exist yet if this runs before Start. In that case only the flag
            // is stored.
            if (_socialButton != null) _socialButton.gameObject.SetActive(visible);
        }

        /// <summary>
        /// Each opening resets to the friends tab and discards search results. It draws at once
        /// from whatever summary is cached. A signed-out player then sees only a status line, a
        /// guest sees the guest view, and a registered account starts a fetch that redraws when it
        /// returns.
        /// </summary>
        public void Open()
        {
            if (_overlay == null) return;
            _overlay.SetActive(true);
            _overlay.transform.SetAsLastSibling();
            _tab = "friends";
            _searchResults = Array.Empty<SocialUser>();
            SetStatus(string.Empty);
            RefreshView();
            if (_account == null || !_account.IsSignedIn) SetStatus("SIGN IN OR PLAY AS GUEST FIRST");
            else if (_account.IsGuest)
            {
                SetStatus("CREATE OR SIGN INTO AN ACCOUNT TO ADD FRIENDS AND USE RANKED PARTIES");
                RefreshView();
            }
            else StartCoroutine(RefreshSummaryRoutine(true));
        }

        public void Close()
        {
            if (_overlay != null) _overlay.SetActive(false);
        }

        /// <summary>
        /// Does nothing for guests or while a call is pending. The view is redrawn only if the
        /// overlay is currently open.
        /// </summary>
        public void ForceRefresh()
        {
            if (_account == null || !_account.IsSignedIn || _account.IsGuest || _busy) return;
            StartCoroutine(RefreshSummaryRoutine(_overlay != null && _overlay.activeSelf));
        }

        /// <summary>
        /// Clears everything cached so that one account's friends or notifications are never shown
        /// for another. The panel is redrawn only if it is open, by a fetch for registered accounts
        /// and otherwise straight away.
        /// </summary>
        private void HandleAccountChanged()
        {
            _summary = null;
            _searchResults = Array.Empty<SocialUser>();
            _notificationCount = 0;
            RefreshButton();
            if (_overlay != null && _overlay.activeSelf)
            {
                if (_account.IsSignedIn && !_account.IsGuest) StartCoroutine(RefreshSummaryRoutine(true));
                else RefreshView();
            }
        }

        private void BuildPersistentCanvas()
        {
            // A separate screen-space canvas under this persistent object, so the social UI
            // survives scene changes with it.
            var go = new GameObject("31 SHOWDOWN - Persistent Social Canvas", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            go.transform.SetParent(transform, false);
            var canvas = go.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Draws above screen-space canvases with a lower sorting order.
            canvas.sortingOrder = 515;
            var scaler = go.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            // A match of 0.5 weights width and height equally when scaling from the 1920x1080
            // reference.
            scaler.matchWidthOrHeight = .5f;
            _canvasRoot = go.GetComponent<RectTransform>();
        }

        private void BuildButton()
        {
            _socialButton = UIFactory.CreateButton(_canvasRoot, "SOCIAL", Open, UIFactory.PanelSoft, new Vector2(178f, 44f));
            var rect = _socialButton.GetComponent<RectTransform>();
            // The anchor and pivot are both the top-right corner, so the button's top-right edge
            // sits 628 units left of and 56 below the canvas corner.
            rect.anchorMin = rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(1f, 1f);
            rect.anchoredPosition = new Vector2(-628f, -56f);
            _socialButtonText = _socialButton.GetComponentInChildren<Text>();
            if (_socialButtonText != null) _socialButtonText.fontSize = 16;
            _socialButton.gameObject.SetActive(_buttonRequestedVisible);
        }

        private void BuildOverlay()
        {
            // Stretches over the whole canvas with zero offsets. The panel and every other element
            // are its children, so hiding it hides the entire overlay.
            var backdrop = UIFactory.CreatePanel(_canvasRoot, "Social Backdrop", new Color(0f, 0f, 0f, .86f), Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            _overlay = backdrop.gameObject;
            var panel = UIFactory.CreatePanel(backdrop.transform, "Social Panel", new Color32(12, 25, 29, 252), new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, Vector2.zero);
            // A 1280x780 panel centred on screen. The y values below run from 335 at the title
            // down to -345 at the close button.
            UIFactory.SetCenteredRect(panel.rectTransform, Vector2.zero, new Vector2(1280f, 780f));
            var title = UIFactory.CreateText(panel.transform, "Title", "SOCIAL / FRIENDS", 38, UIFactory.Gold, TextAnchor.MiddleCenter, FontStyle.Bold);
            UIFactory.SetCenteredRect(title.rectTransform, new Vector2(0f, 335f), new Vector2(760f, 62f));
            _status = UIFactory.CreateText(panel.transform, "Status", string.Empty, 16, UIFactory.Muted, TextAnchor.MiddleCenter, FontStyle.Bold);
            UIFactory.SetCenteredRect(_status.rectTransform, new Vector2(0f, 290f), new Vector2(1120f, 38f));

            _searchInput = CreateInput(panel.transform, new Vector2(-125f, 238f), new Vector2(650f, 46f));
            var searchButton = UIFactory.CreateButton(panel.transform, "SEARCH PLAYER", Search, UIFactory.Accent, new Vector2(210f, 46f));
            UIFactory.SetCenteredRect(searchButton.GetComponent<RectTransform>(), new Vector2(325f, 238f), new Vector2(210f, 46f));
            searchButton.GetComponentInChildren<Text>().fontSize = 15;

            // Four 245-wide tabs centred at x = -405, -135, 135 and 405 are 270 apart, which
            // leaves a 25-unit gap between neighbours.
            BuildTabButton(panel.transform, "FRIENDS", "friends", -405f);
            BuildTabButton(panel.transform, "REQUESTS", "requests", -135f);
            BuildTabButton(panel.transform, "RECENT", "recent", 135f);
            BuildTabButton(panel.transform, "BLOCKED", "blocked", 405f);

            var viewport = UIFactory.CreatePanel(panel.transform, "Social List Viewport", new Color(1f, 1f, 1f, .035f), new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, Vector2.zero);
            UIFactory.SetCenteredRect(viewport.rectTransform, new Vector2(-10f, -45f), new Vector2(1160f, 410f));
            // The Mask clips rows that scroll outside the 1160x410 viewport.
            viewport.gameObject.AddComponent<Mask>().showMaskGraphic = true;
            // Anchored across the top of the viewport and inset 14 units on the left and 28 on the
            // right. With the top pivot set next, it grows downward as rows are added.
            var content = UIFactory.CreateRect(viewport.transform, "Social Rows", new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(14f, 0f), new Vector2(-28f, 0f));
            content.pivot = new Vector2(.5f, 1f);
            content.anchoredPosition = Vector2.zero;
            _listContent = content;
            var layout = content.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(8, 8, 8, 8);
            layout.spacing = 8f;
            layout.childAlignment = TextAnchor.UpperCenter;
            // The layout sets each row's width, while heights come from the LayoutElement each
            // Add* helper attaches.
            layout.childControlHeight = false;
            layout.childControlWidth = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            var fitter = content.gameObject.AddComponent<ContentSizeFitter>();
            // Sizes the content to the summed preferred heights of the rows plus padding and
            // spacing, which gives the ScrollRect its scroll range.
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            var scroll = viewport.gameObject.AddComponent<ScrollRect>();
            scroll.viewport = viewport.rectTransform;
            scroll.content = content;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.scrollSensitivity = 28f;
            // Clamped movement stops scrolling at the content edges with no elastic overshoot.
            scroll.movementType = ScrollRect.MovementType.Clamped;

            _partyText = UIFactory.CreateText(panel.transform, "Party Status", string.Empty, 16, UIFactory.Accent, TextAnchor.MiddleLeft, FontStyle.Bold);
            UIFactory.SetCenteredRect(_partyText.rectTransform, new Vector2(-165f, -285f), new Vector2(760f, 42f));
            _leavePartyButton = UIFactory.CreateButton(panel.transform, "LEAVE PARTY", LeaveParty, UIFactory.PanelSoft, new Vector2(180f, 42f));
            UIFactory.SetCenteredRect(_leavePartyButton.GetComponent<RectTransform>(), new Vector2(385f, -285f), new Vector2(180f, 42f));
            _leavePartyButton.GetComponentInChildren<Text>().fontSize = 14;

            var close = UIFactory.CreateButton(panel.transform, "CLOSE", Close, UIFactory.PanelSoft, new Vector2(230f, 50f));
            UIFactory.SetCenteredRect(close.GetComponent<RectTransform>(), new Vector2(0f, -345f), new Vector2(230f, 50f));
            // The overlay starts hidden until Open is called.
            _overlay.SetActive(false);
        }

        private void BuildTabButton(Transform parent, string label, string tab, float x)
        {
            // The lambda captures this call's tab argument, so each button switches to its own
            // tab.
            var button = UIFactory.CreateButton(parent, label, () => SetTab(tab), UIFactory.PanelSoft, new Vector2(245f, 44f));
            UIFactory.SetCenteredRect(button.GetComponent<RectTransform>(), new Vector2(x, 178f), new Vector2(245f, 44f));
            button.GetComponentInChildren<Text>().fontSize = 15;
        }

        private InputField CreateInput(Transform parent, Vector2 position, Vector2 size)
        {
            var image = UIFactory.CreatePanel(parent, "Social Search Input", new Color32(3, 12, 17, 255), new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, Vector2.zero);
            UIFactory.SetCenteredRect(image.rectTransform, position, size);
            // The InputField is placed on the panel's own object, so the dark panel acts as its
            // background.
            var input = image.gameObject.AddComponent<InputField>();
            var text = UIFactory.CreateText(image.transform, "Text", string.Empty, 17, Color.white, TextAnchor.MiddleLeft, FontStyle.Normal);
            text.rectTransform.offsetMin = new Vector2(16f, 4f);
            text.rectTransform.offsetMax = new Vector2(-16f, -4f);
            var placeholder = UIFactory.CreateText(image.transform, "Placeholder", "Search registered username...", 17, UIFactory.Muted, TextAnchor.MiddleLeft, FontStyle.Normal);
            placeholder.rectTransform.offsetMin = new Vector2(16f, 4f);
            placeholder.rectTransform.offsetMax = new Vector2(-16f, -4f);
            input.textComponent = text;
            input.placeholder = placeholder;
            // Input is capped at 32 characters on a single line.
            input.characterLimit = 32;
            input.lineType = InputField.LineType.SingleLine;
            input.customCaretColor = true;
            input.caretColor = Color.white;
            input.caretWidth = 3;
            // onEndEdit also fires when focus is lost. The key check makes only Return or keypad
            // Enter start a search.
            input.onEndEdit.AddListener(value =>
            {
                if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)) Search();
            });
            return input;
        }

        /// <summary>
        /// Leaving for any tab drops search results. The "search" tab can only be reached again
        /// through a new search.
        /// </summary>
        private void SetTab(string tab)
        {
            _tab = tab;
            _searchResults = Array.Empty<SocialUser>();
            RefreshView();
        }

        /// <summary>
        /// Rejects guests and signed-out players, and does nothing while a call is pending.
        /// </summary>
        private void Search()
        {
            if (_busy || _account == null || !_account.IsSignedIn || _account.IsGuest) return;
            var query = _searchInput?.text?.Trim() ?? string.Empty;
            // The query is trimmed first, so " a " becomes "a", has length 1 and is rejected.
            if (query.Length < 2) { SetStatus("ENTER AT LEAST 2 CHARACTERS"); return; }
            StartCoroutine(SearchRoutine(query));
        }

        private IEnumerator SearchRoutine(string query)
        {
            _busy = true;
            SetStatus("SEARCHING...");
            // The profile id is captured before the call so the result can be matched to the
            // account that asked for it.
            string userId = _account.Profile?.id;
            OnlineApiResult<SocialSearchData> result = default;
            yield return _api.Search(_account.AccessToken, query, value => result = value);
            _busy = false;
            // If the account changed while waiting, the results are dropped without touching the
            // status line.
            if (_account.Profile?.id != userId) yield break;
            if (!result.Success) { SetStatus(result.ErrorMessage); yield break; }
            // A missing user array is treated as no results.
            _searchResults = result.Value?.users ?? Array.Empty<SocialUser>();
            // Switches to the search tab only after a successful search.
            _tab = "search";
            SetStatus(_searchResults.Length == 0 ? "NO REGISTERED PLAYERS FOUND" : "SEARCH RESULTS");
            RefreshView();
        }

        /// <summary>
        /// Polling passes redraw as false. It then updates only the cached data and the button
        /// label, and it shows no error on failure.
        /// </summary>
        private IEnumerator RefreshSummaryRoutine(bool redraw)
        {
            if (_busy || _account == null || !_account.IsSignedIn || _account.IsGuest) yield break;
            _busy = true;
            string userId = _account.Profile?.id;
            OnlineApiResult<SocialSummary> result = default;
            // Both this and the other routines receive their result through the callback before
            // the yielded API coroutine completes, then read it afterwards.
            yield return _api.Summary(_account.AccessToken, value => result = value);
            _busy = false;
            // A summary fetched for an account that has changed since then is dropped.
            if (_account.Profile?.id != userId) yield break;
            if (result.Success)
            {
                _summary = result.Value;
                // A negative count from the server is clamped, so -3 is treated as 0.
                _notificationCount = Mathf.Max(0, _summary?.notification_count ?? 0);
                RefreshButton();
                if (redraw && _overlay != null && _overlay.activeSelf) RefreshView();
            }
            else if (redraw) SetStatus(result.ErrorMessage);
        }

        /// <summary>
        /// For example, a count of 3 gives "SOCIAL (3)" and a count of 0 gives plain "SOCIAL".
        /// </summary>
        private void RefreshButton()
        {
            if (_socialButtonText == null) return;
            _socialButtonText.text = _notificationCount > 0 ? "SOCIAL (" + _notificationCount + ")" : "SOCIAL";
            // Reapplies the requested visibility each time the label changes.
            _socialButton.gameObject.SetActive(_buttonRequestedVisible);
        }

        /// <summary>
        /// Clears the list and updates the party line before anything else. The search tab is drawn
        /// even without a summary, while every other tab needs _summary and shows a loading row
        /// until it arrives.
        /// </summary>
        private void RefreshView()
        {
            ClearRows();
            RefreshPartyStatus();
            if (_account == null || !_account.IsSignedIn) { AddMessageRow("SIGN IN TO USE SOCIAL / FRIENDS"); return; }
            if (_account.IsGuest)
            {
                AddMessageRow("GUESTS CAN VIEW PLAYERS, BUT PERMANENT FRIENDS AND RANKED PARTIES REQUIRE A SAVED ACCOUNT.");
                // Guests get the current table's players with only REPORT buttons, because
                // guestMode is true.
                AddCurrentRoomPlayers(true);
                return;
            }
            if (_tab == "search")
            {
                AddHeading("SEARCH RESULTS");
                if (_searchResults.Length == 0) AddMessageRow("NO RESULTS");
                foreach (var user in _searchResults) AddSearchRow(user);
                return;
            }
            if (_summary == null) { AddMessageRow("LOADING SOCIAL..."); return; }

            switch (_tab)
            {
                // Pending game or party invites come first, then incoming requests, then outgoing
                // ones.
                case "requests":
                    AddInvites();
                    AddHeading("FRIEND REQUESTS");
                    foreach (var request in _summary.incoming_requests ?? Array.Empty<SocialFriendRequest>()) AddIncomingRequestRow(request);
                    foreach (var request in _summary.outgoing_requests ?? Array.Empty<SocialFriendRequest>()) AddOutgoingRequestRow(request);
                    // A missing array counts as zero, so "NO FRIEND REQUESTS" shows only when both
                    // lists are empty or absent.
                    if ((_summary.incoming_requests?.Length ?? 0) + (_summary.outgoing_requests?.Length ?? 0) == 0) AddMessageRow("NO FRIEND REQUESTS");
                    break;
                case "recent":
                    AddHeading("CURRENT LOBBY / MATCH");
                    AddCurrentRoomPlayers(false);
                    AddHeading("RECENT REGISTERED PLAYERS");
                    var recent = _summary.recent_players ?? Array.Empty<SocialUser>();
                    if (recent.Length == 0) AddMessageRow("NO RECENT REGISTERED PLAYERS YET");
                    foreach (var user in recent) AddRecentRow(user);
                    break;
                case "blocked":
                    AddHeading("BLOCKED PLAYERS");
                    var blocked = _summary.blocked ?? Array.Empty<SocialUser>();
                    if (blocked.Length == 0) AddMessageRow("NO BLOCKED PLAYERS");
                    foreach (var user in blocked) AddBlockedRow(user);
                    break;
                // Handles "friends" and any unexpected tab value.
                default:
                    AddInvites();
                    AddHeading("FRIENDS");
                    var friends = _summary.friends ?? Array.Empty<SocialUser>();
                    if (friends.Length == 0) AddMessageRow("NO FRIENDS YET — SEARCH FOR A REGISTERED USERNAME ABOVE");
                    foreach (var friend in friends) AddFriendRow(friend);
                    break;
            }
        }

        /// <summary>
        /// The heading and rows appear only when at least one invite exists. They are shown on both
        /// the friends and requests tabs.
        /// </summary>
        private void AddInvites()
        {
            var invites = _summary?.invites ?? Array.Empty<SocialInvite>();
            if (invites.Length == 0) return;
            AddHeading("GAME / PARTY INVITES");
            foreach (var invite in invites) AddInviteRow(invite);
        }

        private void AddFriendRow(SocialUser user)
        {
            // An online friend whose presence is null is shown as "Online".
            var presence = user.online ? (user.presence ?? "Online") : "Offline";
            var location = !string.IsNullOrWhiteSpace(user.room_name) ? " • " + user.room_name : string.Empty;
            // The first button's label comes from PrimaryInviteLabel. Whether a lobby or ranked
            // invite is sent is decided only at click time by InviteFriend.
            AddActionRow(user.username + "\n" + presence + location, PrimaryInviteLabel(), () => InviteFriend(user), "REMOVE", () => StartCoroutine(RemoveFriendRoutine(user.user_id)), "BLOCK", () => StartCoroutine(BlockRoutine(user.user_id)));
        }

        /// <summary>
        /// Existing friends get a disabled FRIEND button, because a null action makes SmallButton
        /// non-interactive, followed by BLOCK.
        /// </summary>
        private void AddSearchRow(SocialUser user)
        {
            var label = user.username + "\n" + (user.online ? user.presence : "Offline");
            if (user.is_friend)
            {
                AddActionRow(label, "FRIEND", null, "BLOCK", () => StartCoroutine(BlockRoutine(user.user_id)));
                return;
            }
            AddActionRow(label, "ADD FRIEND", () => StartCoroutine(RequestFriendRoutine(user.user_id)), "BLOCK", () => StartCoroutine(BlockRoutine(user.user_id)));
        }

        private void AddRecentRow(SocialUser user)
        {
            // Pluralises the count: 1 gives " • 1 MATCH", 4 gives " • 4 MATCHES", and 0 adds
            // nothing.
            var matches = user.matches_together > 0 ? " • " + user.matches_together + " MATCH" + (user.matches_together == 1 ? string.Empty : "ES") : string.Empty;
            // Recent players who are already friends get only the disabled FRIEND button, with no
            // BLOCK.
            if (user.is_friend) AddActionRow(user.username + matches, "FRIEND", null);
            else AddActionRow(user.username + matches, "ADD FRIEND", () => StartCoroutine(RequestFriendRoutine(user.user_id)), "BLOCK", () => StartCoroutine(BlockRoutine(user.user_id)));
        }

        private void AddBlockedRow(SocialUser user)
        {
            AddActionRow(user.username, "UNBLOCK", () => StartCoroutine(UnblockRoutine(user.user_id)));
        }

        private void AddIncomingRequestRow(SocialFriendRequest request)
        {
            // Accept, decline and cancel all go through RespondFriendRoutine with the request id
            // and an action string.
            AddActionRow(request.username + "\nWANTS TO BE FRIENDS", "ACCEPT", () => StartCoroutine(RespondFriendRoutine(request.request_id, "accept")), "DECLINE", () => StartCoroutine(RespondFriendRoutine(request.request_id, "decline")));
        }

        private void AddOutgoingRequestRow(SocialFriendRequest request)
        {
            AddActionRow(request.username + "\nREQUEST SENT", "CANCEL", () => StartCoroutine(RespondFriendRoutine(request.request_id, "cancel")));
        }

        private void AddInviteRow(SocialInvite invite)
        {
            // Any invite type other than "ranked_party" is labelled LOBBY. The room name is
            // appended only for the exact type "lobby".
            var type = invite.invite_type == "ranked_party" ? "RANKED PARTY" : "LOBBY";
            var extra = invite.invite_type == "lobby" && !string.IsNullOrWhiteSpace(invite.room_name) ? " • " + invite.room_name : string.Empty;
            // Passes null for a third button. inviteHighlight gives ACCEPT the accent colour.
            AddActionRow(invite.sender_name + "\n" + type + " INVITE" + extra, "ACCEPT", () => StartCoroutine(RespondInviteRoutine(invite, true)), "DECLINE", () => StartCoroutine(RespondInviteRoutine(invite, false)), null, null, true);
        }

        /// <summary>
        /// Reads the room state from the first ShowdownOnlinePanel found. Players are listed in
        /// seat order, skipping null entries, bots, spectators and the local member.
        /// </summary>
        private void AddCurrentRoomPlayers(bool guestMode)
        {
            var online = FindOnlinePanel();
            var room = online?.CurrentRoomState;
            if (room == null || room.members == null) { AddMessageRow("NOT CURRENTLY IN AN ONLINE TABLE"); return; }
            var humanRows = 0;
            foreach (var member in room.members.OrderBy(item => item.seat_index))
            {
                if (member == null || member.is_bot || member.is_spectator || member.member_id == room.my_member_id) continue;
                humanRows++;
                // A member counts as a guest if it has no user id or its display name starts with
                // "Guest" in any letter case.
                var isGuest = string.IsNullOrWhiteSpace(member.user_id) || (member.display_name ?? string.Empty).StartsWith("Guest", StringComparison.OrdinalIgnoreCase);
                // The seat is shown 1-based, so seat_index 0 appears as "SEAT 1".
                var label = (isGuest ? "GUEST: " : string.Empty) + member.display_name + " • SEAT " + (member.seat_index + 1);
                // Friend requests are offered only to registered players, and only when the viewer
                // is not a guest.
                if (isGuest || guestMode) AddActionRow(label, "REPORT", OpenReports);
                else AddActionRow(label, "ADD FRIEND", () => StartCoroutine(RequestFriendRoutine(member.user_id)), "REPORT", OpenReports);
            }
            // Counts only the rows actually added, so a room holding just bots, spectators and the
            // local member shows this message.
            if (humanRows == 0) AddMessageRow("NO OTHER HUMAN PLAYERS HERE");
        }

        /// <summary>
        /// This overlay is closed before the report overlay opens. If no report overlay exists, it
        /// stays open and shows a status instead.
        /// </summary>
        private void OpenReports()
        {
            var reports = UnityEngine.Object.FindAnyObjectByType<ShowdownPlayerReportOverlay>();
            if (reports == null) { SetStatus("PLAYERS / REPORT IS AVAILABLE FROM THE ONLINE TABLE"); return; }
            Close();
            reports.OpenReport();
        }

        /// <summary>
        /// Label only. It checks HasActiveRoom, whereas InviteFriend chooses the invite type from
        /// CurrentRoomState.
        /// </summary>
        private string PrimaryInviteLabel()
        {
            var online = FindOnlinePanel();
            return online != null && online.HasActiveRoom ? "INVITE LOBBY" : "INVITE RANKED";
        }

        /// <summary>
        /// With a room state present it sends a lobby invite carrying the room code. Otherwise it
        /// sends a ranked party invite with an empty code.
        /// </summary>
        private void InviteFriend(SocialUser user)
        {
            if (_busy || user == null) return;
            var online = FindOnlinePanel();
            var room = online?.CurrentRoomState;
            if (room != null) StartCoroutine(InviteRoutine(user.user_id, "lobby", room.code));
            else StartCoroutine(InviteRoutine(user.user_id, "ranked_party", string.Empty));
        }

        private IEnumerator InviteRoutine(string userId, string type, string roomCode)
        {
            _busy = true;
            SetStatus(type == "lobby" ? "SENDING LOBBY INVITE..." : "SENDING RANKED PARTY INVITE...");
            OnlineApiResult<SocialActionData> result = default;
            yield return _api.Invite(_account.AccessToken, userId, type, roomCode, value => result = value);
            _busy = false;
            if (!result.Success) { SetStatus(result.ErrorMessage); yield break; }
            // A party returned by the server is applied at once, creating an empty summary if
            // needed, so the party line is current before the follow-up fetch.
            if (result.Value?.party != null)
            {
                if (_summary == null) _summary = new SocialSummary();
                _summary.party = result.Value.party;
            }
            SetStatus(type == "lobby" ? "LOBBY INVITE SENT" : "RANKED PARTY INVITE SENT");
            // _busy was already cleared, so the nested summary fetch is not skipped by its own
            // busy check.
            yield return RefreshSummaryRoutine(true);
        }

        private IEnumerator RequestFriendRoutine(string userId)
        {
            _busy = true;
            SetStatus("SENDING FRIEND REQUEST...");
            OnlineApiResult<SocialActionData> result = default;
            yield return _api.RequestFriend(_account.AccessToken, userId, value => result = value);
            _busy = false;
            // Only a successful request triggers a summary refresh. A failure just shows the
            // server's error message.
            SetStatus(result.Success ? "FRIEND REQUEST SENT" : result.ErrorMessage);
            if (result.Success) yield return RefreshSummaryRoutine(true);
        }

        /// <summary>
        /// Used for accept, decline and cancel. The action string is passed through to the API
        /// unchanged.
        /// </summary>
        private IEnumerator RespondFriendRoutine(string requestId, string action)
        {
            _busy = true;
            OnlineApiResult<SocialActionData> result = default;
            yield return _api.RespondFriend(_account.AccessToken, requestId, action, value => result = value);
            _busy = false;
            SetStatus(result.Success ? "FRIEND REQUEST UPDATED" : result.ErrorMessage);
            if (result.Success) yield return RefreshSummaryRoutine(true);
        }

        private IEnumerator RemoveFriendRoutine(string userId)
        {
            _busy = true;
            OnlineApiResult<SocialActionData> result = default;
            yield return _api.RemoveFriend(_account.AccessToken, userId, value => result = value);
            _busy = false;
            SetStatus(result.Success ? "FRIEND REMOVED" : result.ErrorMessage);
            if (result.Success) yield return RefreshSummaryRoutine(true);
        }

        private IEnumerator BlockRoutine(string userId)
        {
            _busy = true;
            OnlineApiResult<SocialActionData> result = default;
            yield return _api.Block(_account.AccessToken, userId, value => result = value);
            _busy = false;
            SetStatus(result.Success ? "PLAYER BLOCKED" : result.ErrorMessage);
            if (result.Success) yield return RefreshSummaryRoutine(true);
        }

        private IEnumerator UnblockRoutine(string userId)
        {
            _busy = true;
            OnlineApiResult<SocialActionData> result = default;
            yield return _api.Unblock(_account.AccessToken, userId, value => result = value);
            _busy = false;
            SetStatus(result.Success ? "PLAYER UNBLOCKED" : result.ErrorMessage);
            if (result.Success) yield return RefreshSummaryRoutine(true);
        }

        /// <summary>
        /// A decline only refreshes the summary. An accepted lobby invite with a room code hands
        /// off to online multiplayer, and any other accepted invite is treated as joining a ranked
        /// party.
        /// </summary>
        private IEnumerator RespondInviteRoutine(SocialInvite invite, bool accept)
        {
            _busy = true;
            SetStatus(accept ? "ACCEPTING INVITE..." : "DECLINING INVITE...");
            OnlineApiResult<SocialInviteResponseData> result = default;
            yield return _api.RespondInvite(_account.AccessToken, invite.invite_id, accept ? "accept" : "decline", value => result = value);
            _busy = false;
            if (!result.Success) { SetStatus(result.ErrorMessage); yield break; }
            if (!accept)
            {
                SetStatus("INVITE DECLINED");
                yield return RefreshSummaryRoutine(true);
                yield break;
            }
            if (result.Value?.invite_type == "lobby" && !string.IsNullOrWhiteSpace(result.Value.room_code))
            {
                var code = result.Value.room_code;
                var token = result.Value.invite_token;
                // Closes before the hand-off. If ShowdownApp returns false, Open resets the panel
                // and starts a refresh, and the failure message is then set over Open's cleared
                // status.
                Close();
                if (!ShowdownApp.OpenOnlineSocialInvite(code, token))
                {
                    Open();
                    SetStatus("COULD NOT OPEN ONLINE MULTIPLAYER FOR THAT INVITE");
                }
                yield break;
            }
            if (result.Value?.party != null)
            {
                if (_summary == null) _summary = new SocialSummary();
                _summary.party = result.Value.party;
            }
            SetStatus("JOINED RANKED PARTY");
            yield return RefreshSummaryRoutine(true);
        }

        /// <summary>
        /// Bound to the LEAVE PARTY button, which RefreshPartyStatus shows only while a party is
        /// listed.
        /// </summary>
        private void LeaveParty()
        {
            if (_busy || _account == null || !_account.IsSignedIn || _account.IsGuest) return;
            StartCoroutine(LeavePartyRoutine());
        }

        private IEnumerator LeavePartyRoutine()
        {
            _busy = true;
            OnlineApiResult<SocialActionData> result = default;
            yield return _api.LeaveParty(_account.AccessToken, value => result = value);
            _busy = false;
            if (result.Success)
            {
                // The party is cleared locally and the party line redrawn immediately, before the
                // confirming refresh returns.
                if (_summary != null) _summary.party = null;
                SetStatus("LEFT RANKED PARTY");
                RefreshPartyStatus();
                yield return RefreshSummaryRoutine(true);
            }
            else SetStatus(result.ErrorMessage);
        }

        /// <summary>
        /// With no party or an empty member list it shows SOLO and hides the leave button.
        /// Otherwise members A and B give "RANKED PARTY: A, B".
        /// </summary>
        private void RefreshPartyStatus()
        {
            if (_partyText == null) return;
            var party = _summary?.party;
            if (party == null || party.members == null || party.members.Length == 0)
            {
                _partyText.text = "RANKED PARTY: SOLO";
                if (_leavePartyButton != null) _leavePartyButton.gameObject.SetActive(false);
                return;
            }
            var names = string.Join(", ", party.members.Select(item => item.username));
            _partyText.text = "RANKED PARTY: " + names;
            if (_leavePartyButton != null) _leavePartyButton.gameObject.SetActive(true);
        }

        /// <summary>
        /// Headings have a fixed 34-unit height, and message rows below have 62, so the content
        /// size fitter sums predictable heights.
        /// </summary>
        private void AddHeading(string text)
        {
            var label = UIFactory.CreateText(_listContent, "Heading", text, 17, UIFactory.Gold, TextAnchor.MiddleLeft, FontStyle.Bold);
            var layout = label.gameObject.AddComponent<LayoutElement>();
            layout.preferredHeight = 34f;
            layout.minHeight = 34f;
        }

        private void AddMessageRow(string text)
        {
            var label = UIFactory.CreateText(_listContent, "Message", text, 16, UIFactory.Muted, TextAnchor.MiddleCenter, FontStyle.Bold);
            var layout = label.gameObject.AddComponent<LayoutElement>();
            layout.preferredHeight = 62f;
            layout.minHeight = 62f;
        }

        /// <summary>
        /// Each row is 64 units high, with its width set by the list's layout group. A button is
        /// drawn only for a non-blank label. DECLINE or REMOVE in the second slot and BLOCK in the
        /// third get the danger colour.
        /// </summary>
        private void AddActionRow(string label, string action1, Action click1, string action2 = null, Action click2 = null, string action3 = null, Action click3 = null, bool inviteHighlight = false)
        {
            var row = UIFactory.CreatePanel(_listContent, "Social Row", new Color(1f, 1f, 1f, .045f), Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            var rowLayout = row.gameObject.AddComponent<LayoutElement>();
            rowLayout.preferredHeight = 64f;
            rowLayout.minHeight = 64f;
            var text = UIFactory.CreateText(row.transform, "Player", label, 16, Color.white, TextAnchor.MiddleLeft, FontStyle.Bold);
            text.rectTransform.offsetMin = new Vector2(18f, 4f);
            text.rectTransform.offsetMax = new Vector2(-500f, -4f);
            float x = 135f;
            // Buttons are laid out from the row centre at x = 135, stepping 155 (145 wide plus a
            // 10 gap): 135, 290, then 445. The label's right offset of -500 keeps the text clear
            // of all three.
            if (!string.IsNullOrWhiteSpace(action1)) { var button = SmallButton(row.transform, action1, click1, inviteHighlight ? UIFactory.Accent : UIFactory.PanelSoft); UIFactory.SetCenteredRect(button.GetComponent<RectTransform>(), new Vector2(x, 0f), new Vector2(145f, 42f)); x += 155f; }
            if (!string.IsNullOrWhiteSpace(action2)) { var button = SmallButton(row.transform, action2, click2, action2 == "DECLINE" || action2 == "REMOVE" ? UIFactory.Danger : UIFactory.PanelSoft); UIFactory.SetCenteredRect(button.GetComponent<RectTransform>(), new Vector2(x, 0f), new Vector2(145f, 42f)); x += 155f; }
            if (!string.IsNullOrWhiteSpace(action3)) { var button = SmallButton(row.transform, action3, click3, action3 == "BLOCK" ? UIFactory.Danger : UIFactory.PanelSoft); UIFactory.SetCenteredRect(button.GetComponent<RectTransform>(), new Vector2(x, 0f), new Vector2(145f, 42f)); }
        }

        /// <summary>
        /// A null action leaves the button visible but non-interactive. Rows use this to show
        /// status labels such as FRIEND.
        /// </summary>
        private Button SmallButton(Transform parent, string label, Action action, Color color)
        {
            var button = UIFactory.CreateButton(parent, label, action, color, new Vector2(145f, 42f));
            var text = button.GetComponentInChildren<Text>();
            if (text != null) text.fontSize = 13;
            if (action == null) button.interactable = false;
            return button;
        }

        private void ClearRows()
        {
            if (_listContent == null) return;
            // Destroy is deferred until the end of the frame, so the old rows remain children for
            // the rest of this frame while new rows are added after them.
            for (int i = _listContent.childCount - 1; i >= 0; i--) UnityEngine.Object.Destroy(_listContent.GetChild(i).gameObject);
        }

        private void SetStatus(string message)
        {
            // Null or whitespace clears the line. Any other message, including server error text,
            // is shown in upper case.
            if (_status != null) _status.text = string.IsNullOrWhiteSpace(message) ? string.Empty : message.ToUpperInvariant();
        }

        /// <summary>
        /// Includes inactive panels. The search is unsorted, so if several panels exist, which one
        /// is used is not defined.
        /// </summary>
        private ShowdownOnlinePanel FindOnlinePanel()
        {
            return UnityEngine.Object
                .FindObjectsByType<ShowdownOnlinePanel>(FindObjectsInactive.Include, FindObjectsSortMode.None)
                .FirstOrDefault();
        }
    }
}
