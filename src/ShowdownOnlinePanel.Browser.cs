/*
 * Runs the online room browser and quick play as coroutines that share panel fields: _room holds
 * the current table, _busy and _browseRoutine block overlapping loads, and _browseRefreshQueued
 * with _nextBrowseAllowedRealtime carry deferred or throttled refreshes. QueueBrowserRefresh
 * starts BrowseRoutine, which fetches rooms, renews an expired session once, measures ping,
 * renders sorted rows and sets the next allowed time. FinishBrowseRoutine then hands any queued
 * request to DelayedBrowserRefresh. QuickPlayRoutine browses the same way, then joins or creates a
 * table. Every entry into a room sets _room, calls ShowRoomState, then StartPolling, and SetScreen
 * keeps one screen active.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Showdown31
{
    public sealed partial class ShowdownOnlinePanel
    {
        private IEnumerator QuickPlayRoutine()
        {
            // Recorded before any request, so the value later handed to WaitForQuickPlayMinimum
            // with 3 seconds counts the browse time too.
            float searchStartedAt = Time.realtimeSinceStartup;
            // Reset at the start so a cancel left over from an earlier search does not end this
            // one.
            _quickPlayCancelRequested = false;
            SetBusy(true, "QUICK PLAY • SEARCHING...");
            _quickPlaySearchOverlay?.Show("SEARCHING FOR A CASUAL TABLE...");

            OnlineApiResult<OnlineRoomSummary[]> browse = null;
            float browseStarted = Time.realtimeSinceStartup;
            yield return _api.Browse(_account.AccessToken, result => browse = result);
            // This check follows every yield in the routine, and when it reports a cancel the
            // routine exits before any further request, wait or screen change.
            if (QuickPlayWasCancelled()) yield break;
            // A 401 for a non-guest account triggers one session renewal and, only if that
            // succeeds, one repeat of the browse. Guests and other failures go straight to the
            // error branch.
            if (!browse.Success && browse.StatusCode == 401 && !_account.IsGuest)
            {
                bool renewed = false;
                _quickPlaySearchOverlay?.SetStatus("RECONNECTING YOUR ACCOUNT...");
                yield return _account.RenewSessionRoutine(value => renewed = value);
                if (QuickPlayWasCancelled()) yield break;
                if (renewed)
                    yield return _api.Browse(_account.AccessToken, result => browse = result);
            }
            // Measured from browseStarted, so after a renewal the ping also includes the renewal
            // and the second browse. Example: 0.2134 s elapsed gives 213 ms. Mathf.Max keeps it at
            // least 1, so a measured ping never looks like the 0 that the display treats as not
            // measured.
            _lastServerPingMs = Mathf.Max(1, Mathf.RoundToInt((Time.realtimeSinceStartup - browseStarted) * 1000f));

            if (!browse.Success)
            {
                // The server message is upper-cased to match the rest of the UI text, and a blank
                // message falls back to a fixed text.
                string message = string.IsNullOrWhiteSpace(browse.ErrorMessage)
                    ? "QUICK PLAY COULD NOT REACH THE SERVER"
                    : browse.ErrorMessage.ToUpperInvariant();
                _quickPlaySearchOverlay?.SetStatus(message);
                SetBusy(false, message);
                if (_browserSummary != null) _browserSummary.text = message;
                // Keeps the error on the overlay for 1.25 seconds of real time, unaffected by
                // Time.timeScale, before hiding it.
                yield return new WaitForSecondsRealtime(1.25f);
                _quickPlaySearchOverlay?.Hide();
                yield break;
            }

            // A null array counts as empty. The list is rendered right away, so the browser behind
            // the overlay shows the same rooms quick play chooses from.
            OnlineRoomSummary[] rooms = browse.Value ?? Array.Empty<OnlineRoomSummary>();
            RenderRoomList(rooms);
            // Takes the first match in server order, not the browser's sort order. A match is a
            // non-null, unranked, casual, public, password-free room with a free seat whose status
            // is blank or waiting.
            OnlineRoomSummary target = rooms.FirstOrDefault(room =>
                room != null
                && !room.is_ranked
                && string.Equals(room.game_mode, "casual", StringComparison.OrdinalIgnoreCase)
                && string.Equals(room.visibility, "public", StringComparison.OrdinalIgnoreCase)
                && !room.password_required
                && room.player_count < room.max_players
                && (string.IsNullOrWhiteSpace(room.status) || string.Equals(room.status, "waiting", StringComparison.OrdinalIgnoreCase)));

            yield return WaitForQuickPlayMinimum(searchStartedAt, 3f);
            if (QuickPlayWasCancelled()) yield break;

            // A failed join does not return here; it falls out of this branch into table creation
            // below, the same path as when no table matched.
            if (target != null)
            {
                _quickPlaySearchOverlay?.SetStatus("MATCH FOUND!\nJOINING TABLE...");
                SetGlobalStatus("QUICK PLAY • MATCH FOUND");
                yield return new WaitForSecondsRealtime(0.8f);
                if (QuickPlayWasCancelled()) yield break;
                OnlineApiResult<OnlineRoomState> join = null;
                // Password rooms were already filtered out, so the join sends an empty password
                // together with the player's selected card back.
                var request = new OnlineJoinRoomRequest { code = target.code, password = string.Empty, card_back_key = ShowdownVisuals.SelectedCardBackKey };
                yield return _api.JoinRoom(_account.AccessToken, request, result => join = result);
                if (QuickPlayWasCancelled()) yield break;
                if (join.Success)
                {
                    // _room must be set before ShowRoomState, which reads it to choose between
                    // lobby and match, and before polling starts.
                    _room = join.Value;
                    _quickPlaySearchOverlay?.Hide();
                    SetBusy(false, "MATCH FOUND");
                    ShowRoomState();
                    StartPolling();
                    yield break;
                }
                _quickPlaySearchOverlay?.SetStatus("THAT TABLE FILLED UP.\nCREATING A NEW TABLE...");
                yield return new WaitForSecondsRealtime(0.8f);
            }
            else
            {
                _quickPlaySearchOverlay?.SetStatus("NO OPEN LOBBIES FOUND.\nCREATING YOUR TABLE...");
                SetGlobalStatus("QUICK PLAY • CREATING A TABLE");
                yield return new WaitForSecondsRealtime(0.9f);
            }

            if (QuickPlayWasCancelled()) yield break;
            // The new table uses fixed casual settings: public, no password, up to 8 players in
            // random teams of 2, 5 starting lives, normal bots, spectators allowed, and a name
            // built from the player's display name.
            var create = new OnlineCreateRoomRequest
            {
                name = _account.DisplayName + "'s Quick Play",
                visibility = "public",
                password = string.Empty,
                max_players = 8,
                starting_lives = 5,
                bot_difficulty = "normal",
                game_mode = "casual",
                team_size = 2,
                team_assignment = "random",
                allow_spectators = true,
                show_teammate_cards = false,
                card_back_key = ShowdownVisuals.SelectedCardBackKey
            };
            OnlineApiResult<OnlineRoomState> created = null;
            yield return _api.CreateRoom(_account.AccessToken, create, result => created = result);
            if (QuickPlayWasCancelled()) yield break;
            if (created.Success)
            {
                _quickPlaySearchOverlay?.SetStatus("TABLE READY!\nJOINING...");
                yield return new WaitForSecondsRealtime(0.5f);
                if (QuickPlayWasCancelled()) yield break;
                _room = created.Value;
                _quickPlaySearchOverlay?.Hide();
                SetBusy(false, "QUICK PLAY TABLE CREATED");
                ShowRoomState();
                StartPolling();
            }
            else
            {
                // Unlike the browse error, the raw message goes to SetBusy and only the overlay
                // copy is upper-cased.
                string message = string.IsNullOrWhiteSpace(created.ErrorMessage) ? "COULD NOT CREATE A QUICK PLAY TABLE" : created.ErrorMessage;
                _quickPlaySearchOverlay?.SetStatus(message.ToUpperInvariant());
                SetBusy(false, message);
                yield return new WaitForSecondsRealtime(1.2f);
                _quickPlaySearchOverlay?.Hide();
            }
        }

        /// <summary>
        /// Entry point for a room that was matched elsewhere. A null room is ignored and the
        /// current screen stays. Otherwise it follows the same steps as a quick play join.
        /// </summary>
        public void EnterMatchedRoom(OnlineRoomState room)
        {
            if (room == null)
                return;
            _room = room;
            SetBusy(false, "RANKED MATCH FOUND");
            ShowRoomState();
            StartPolling();
        }

        private void ShowCreateScreen()
        {
            // Without a signed-in account the create form is skipped, and ShowCorrectInitialScreen
            // picks the screen instead.
            if (!_account.IsSignedIn)
            {
                ShowCorrectInitialScreen();
                return;
            }

            _createName.text = _account.DisplayName + "'s Room";
            SetScreen(_createRoot);
            SetGlobalStatus("CREATE A PUBLIC OR PRIVATE ROOM");
        }

        private void ShowRoomState()
        {
            if (_room == null)
            {
                ShowBrowserScreen();
                return;
            }

            // Only a status of waiting, in any letter case, opens the lobby. Any other status,
            // blank included, opens the match screen, and a null room returns to the browser.
            if (string.Equals(_room.status, "waiting", StringComparison.OrdinalIgnoreCase))
            {
                SetScreen(_lobbyRoot);
                RefreshLobby();
            }
            else
            {
                SetScreen(_matchRoot);
                RefreshMatch();
            }

            // The header status shows the room name, or ROOM when the name is blank.
            SetGlobalStatus(string.IsNullOrWhiteSpace(_room.name) ? "ROOM" : _room.name);
        }

        private void SetScreen(GameObject screen)
        {
            // The ranked guest popup is closed on every screen change.
            if (_rankedGuestPopup != null && _rankedGuestPopup.activeSelf)
                _rankedGuestPopup.SetActive(false);

            GameObject[] screens = { _signedOutRoot, _browserRoot, _createRoot, _lobbyRoot, _matchRoot };
            // Computed before any screen is toggled. It is true when some other screen is still
            // active, and only then is a deal animation stopped and the new screen raised in draw
            // order. Showing the screen that is already active leaves both alone.
            bool switchingScreen = screens.Any(item => item != null && item.activeSelf && item != screen);
            if (switchingScreen)
                StopDealAnimation();

            // The target becomes active and every other non-null screen inactive, with SetActive
            // called only when the state differs. A null target hides them all.
            foreach (GameObject item in screens)
            {
                if (item == null)
                    continue;
                bool shouldShow = item == screen;
                if (item.activeSelf != shouldShow)
                    item.SetActive(shouldShow);
            }

            // When the target is the browser the header root is turned off, and for every other
            // screen it is turned on. activeSelf == isBrowser is true exactly when the
            // current state is the opposite of that.
            bool isBrowser = screen == _browserRoot;
            if (_headerRoot != null && _headerRoot.activeSelf == isBrowser)
                _headerRoot.SetActive(!isBrowser);

            if (_headerSettingsButton != null)
            {
                // Settings appears only in lobby and match. In the match it sits at -208 instead
                // of -170, the same 38 units by which the back button widens there, from 140 to
                // 178.
                bool showSettings = screen == _lobbyRoot || screen == _matchRoot;
                if (_headerSettingsButton.gameObject.activeSelf != showSettings)
                    _headerSettingsButton.gameObject.SetActive(showSettings);
                _headerSettingsButton.interactable = showSettings;
                RectTransform rect = _headerSettingsButton.GetComponent<RectTransform>();
                if (rect != null)
                    rect.anchoredPosition = screen == _matchRoot ? new Vector2(-208f, 0f) : new Vector2(-170f, 0f);
            }

            if (_headerBackButton != null)
            {
                // In the match the back button becomes a wider LEAVE TABLE button with a smaller
                // font and the danger color. Elsewhere it reads BACK in the soft panel color.
                bool isMatch = screen == _matchRoot;
                RectTransform backRect = _headerBackButton.GetComponent<RectTransform>();
                if (backRect != null)
                {
                    backRect.sizeDelta = isMatch ? new Vector2(178f, 48f) : new Vector2(140f, 48f);
                    backRect.anchoredPosition = new Vector2(-18f, 0f);
                }
                if (_headerBackButtonText != null)
                {
                    _headerBackButtonText.text = isMatch ? "LEAVE TABLE" : "BACK";
                    _headerBackButtonText.fontSize = isMatch ? 17 : 20;
                }
                Image backImage = _headerBackButton.GetComponent<Image>();
                if (backImage != null)
                    backImage.color = isMatch ? UIFactory.Danger : UIFactory.PanelSoft;
            }

            // The account button is shown only for a signed-in account, and never on the
            // signed-out or match screens.
            bool showOnlineAccount = _account != null && _account.IsSignedIn && screen != _signedOutRoot && screen != _matchRoot;
            ShowdownAccountOverlay.Instance?.SetButtonVisible(showOnlineAccount);

            // After a real switch the new screen moves to the end of its parent's children so it
            // draws on top. The header is moved after it so it stays above the screen.
            if (switchingScreen && screen != null)
                screen.transform.SetAsLastSibling();
            if (switchingScreen && _headerRoot != null && _headerRoot.activeSelf)
                _headerRoot.transform.SetAsLastSibling();
        }

        private void RefreshBrowser()
        {
            QueueBrowserRefresh(true);
        }

        /// <summary>
        /// Nothing happens while signed out or disabled. A running browse or a busy panel always
        /// defers the request, and with force false a request inside the throttle window is
        /// deferred too. Deferred requests only set _browseRefreshQueued, which FinishBrowseRoutine
        /// reads when a browse ends.
        /// </summary>
        private void QueueBrowserRefresh(bool force)
        {
            if (!_account.IsSignedIn || !isActiveAndEnabled)
                return;

            if (_browseRoutine != null || _busy)
            {
                _browseRefreshQueued = true;
                return;
            }

            if (!force && Time.realtimeSinceStartup < _nextBrowseAllowedRealtime)
            {
                _browseRefreshQueued = true;
                return;
            }

            _browseRoutine = StartCoroutine(BrowseRoutine());
        }

        private IEnumerator BrowseRoutine()
        {
            // Cleared first, so a request that arrives while this browse runs is treated as new
            // and is scheduled afterward.
            _browseRefreshQueued = false;

            // Waits at most 5 seconds of real time, one frame at a time, for the account to stop
            // being busy. After the deadline it continues regardless.
            float accountWaitDeadline = Time.realtimeSinceStartup + 5f;
            while (_account.IsBusy && _account.IsSignedIn && Time.realtimeSinceStartup < accountWaitDeadline)
                yield return null;

            // No request is sent without a signed-in account and a non-blank token.
            // FinishBrowseRoutine still runs, so the routine handle and busy flag are cleared.
            if (!_account.IsSignedIn || string.IsNullOrWhiteSpace(_account.AccessToken))
            {
                FinishBrowseRoutine(false);
                yield break;
            }

            if (_browserSummary != null)
                _browserSummary.text = "CONNECTING TO ONLINE SERVER...";

            SetBusy(true, "LOADING PUBLIC ROOMS...");
            // The clock starts before the one-frame yield, so the reported ping includes that
            // frame and any renewal below.
            float requestStarted = Time.realtimeSinceStartup;
            yield return null;

            OnlineApiResult<OnlineRoomSummary[]> result = null;
            yield return _api.Browse(_account.AccessToken, value => result = value);

            // The same one-shot renewal as quick play, with the status shown in the header instead
            // of an overlay.
            if (!result.Success && result.StatusCode == 401 && !_account.IsGuest)
            {
                bool renewed = false;
                SetGlobalStatus("RECONNECTING ACCOUNT SESSION...");
                yield return _account.RenewSessionRoutine(value => renewed = value);
                if (renewed)
                    yield return _api.Browse(_account.AccessToken, value => result = value);
            }
            _lastServerPingMs = Mathf.Max(1, Mathf.RoundToInt((Time.realtimeSinceStartup - requestStarted) * 1000f));

            if (result.Success)
            {
                OnlineRoomSummary[] rooms = result.Value ?? Array.Empty<OnlineRoomSummary>();
                // Success resets the backoff, remembers the token that was used, and allows the
                // next browse after 0.75 seconds.
                _hasSuccessfulBrowse = true;
                _browseFailureCount = 0;
                _lastBrowseAccessToken = _account.AccessToken ?? string.Empty;
                _nextBrowseAllowedRealtime = Time.realtimeSinceStartup + 0.75f;
                RenderRoomList(rooms);
                // Example: 3 rooms at 120 ms gives "3 PUBLIC ROOM(S) • 120 MS", and no rooms gives
                // "NO PUBLIC ROOMS • 120 MS".
                SetBusy(false, rooms.Length == 0 ? "NO PUBLIC ROOMS  •  " + string.Format("{0} MS", _lastServerPingMs) : string.Format("{0} PUBLIC ROOM(S)  •  ", rooms.Length) + string.Format("{0} MS", _lastServerPingMs));
            }
            else
            {
                _hasSuccessfulBrowse = false;
                // The failure count is capped at 6 and drives an exponential delay capped at 15
                // seconds. Counts 1 to 5 give about 1.5, 2.63, 4.59, 8.04 and 14.07 seconds, shown
                // rounded up as 2, 3, 5, 9 and 15. Count 6 would give 24.6 and is clamped to 15.
                _browseFailureCount = Mathf.Min(_browseFailureCount + 1, 6);
                float retryDelay = Mathf.Min(15f, 1.5f * Mathf.Pow(1.75f, _browseFailureCount - 1));
                _nextBrowseAllowedRealtime = Time.realtimeSinceStartup + retryDelay;
                // The empty list is rendered before the retry text is written, because
                // RenderRoomList overwrites the summary.
                RenderRoomList(Array.Empty<OnlineRoomSummary>());
                string message = string.IsNullOrWhiteSpace(result.ErrorMessage) ? "COULD NOT LOAD ONLINE ROOMS." : result.ErrorMessage.ToUpperInvariant();
                if (_browserSummary != null)
                    _browserSummary.text = message + "  RETRYING IN " + Mathf.CeilToInt(retryDelay) + "S";
                SetBusy(false, message);
                // Queuing here makes FinishBrowseRoutine start DelayedBrowserRefresh, which waits
                // out retryDelay and browses again. Failures therefore keep retrying while the
                // panel is enabled and signed in.
                _browseRefreshQueued = true;
            }

            FinishBrowseRoutine(result.Success);
        }

        private void FinishBrowseRoutine(bool successful)
        {
            // Both gates are cleared before the queue check. Otherwise the forced refresh that
            // follows would see a running browse and only queue again.
            _busy = false;
            _browseRoutine = null;

            // A disabled panel or a signed-out account drops any queued refresh instead of
            // scheduling it.
            if (!isActiveAndEnabled || !_account.IsSignedIn)
            {
                _browseRefreshQueued = false;
                return;
            }

            if (_browseRefreshQueued)
                StartCoroutine(DelayedBrowserRefresh());
        }


        private IEnumerator DelayedBrowserRefresh()
        {
            // Polls every frame until the throttle or backoff time passes. It stops early if the
            // panel is disabled or the account signs out.
            while (isActiveAndEnabled && _account.IsSignedIn && Time.realtimeSinceStartup < _nextBrowseAllowedRealtime)
                yield return null;

            if (!isActiveAndEnabled || !_account.IsSignedIn)
                yield break;

            // Forced because the wait is already done. If another browse started in the meantime,
            // QueueBrowserRefresh queues the request again.
            _browseRefreshQueued = false;
            QueueBrowserRefresh(true);
        }

        private void RenderRoomList(OnlineRoomSummary[] rooms)
        {
            // Old rows are destroyed and the full array is kept in _lastBrowserRooms, but only the
            // first 6 rooms after sorting get rows.
            ClearChildren(_roomListRoot);
            _lastBrowserRooms = rooms ?? Array.Empty<OnlineRoomSummary>();
            if (_browserSummary != null)
            {
                // A ping of 0 or less shows as -- MS.
                string pingText = _lastServerPingMs > 0 ? _lastServerPingMs + " MS" : "-- MS";
                _browserSummary.text = string.Format("{0} PUBLIC LOBBY/LOBBIES  •  ", _lastBrowserRooms.Length)
                    + "SERVER PING " + pingText
                    + "  •  SORT: " + GetBrowserSortLabel()
                    + "  •  PRIVATE ROOMS: JOIN BY CODE";
            }
            UpdateBrowserSortIndicators();

            OnlineRoomSummary[] sortedRooms = SortBrowserRooms(_lastBrowserRooms).Take(6).ToArray();
            if (sortedRooms.Length == 0)
            {
                var empty = UIFactory.CreateText(_roomListRoot, "Empty", "NO PUBLIC LOBBIES ARE WAITING\n<size=17>Create one, or use a private room code on the right.</size>", 21, UIFactory.Muted, TextAnchor.MiddleCenter, FontStyle.Bold);
                // When there is nothing to show, placeholder text with a fixed 150 preferred
                // height stands in for the rows.
                empty.gameObject.AddComponent<LayoutElement>().preferredHeight = 150f;
                return;
            }

            foreach (OnlineRoomSummary room in sortedRooms)
                BuildBrowserRoomRow(room);
            // Canvases and the list layout are rebuilt at once, so the new rows get their sizes in
            // this frame rather than the next.
            Canvas.ForceUpdateCanvases();
            LayoutRebuilder.ForceRebuildLayoutImmediate(_roomListRoot);
        }

        /// <summary>
        /// Returns a lazy ordering of the input, with a null input counting as empty. Remaining
        /// ties always break by room name, ascending and case-insensitive, with blank names
        /// compared as UNNAMED LOBBY.
        /// </summary>
        private IEnumerable<OnlineRoomSummary> SortBrowserRooms(IEnumerable<OnlineRoomSummary> rooms)
        {
            IEnumerable<OnlineRoomSummary> source = rooms ?? Array.Empty<OnlineRoomSummary>();
            switch (_browserSortField)
            {
                // Sorts by fill ratio first. Example: 3/4 and 6/8 both give 0.75. Ascending then
                // puts the 4-seat room first by max players, and descending puts the 6-player room
                // first by player count.
                case BrowserSortField.Players:
                    return _browserSortAscending
                        ? source.OrderBy(GetRoomFillRatio).ThenBy(room => room.max_players).ThenBy(room => SafeRoomText(room.name, "UNNAMED LOBBY"), StringComparer.OrdinalIgnoreCase)
                        : source.OrderByDescending(GetRoomFillRatio).ThenByDescending(room => room.player_count).ThenBy(room => SafeRoomText(room.name, "UNNAMED LOBBY"), StringComparer.OrdinalIgnoreCase);
                case BrowserSortField.GameMode:
                    return _browserSortAscending
                        ? source.OrderBy(GetRoomGameModeSortKey, StringComparer.OrdinalIgnoreCase).ThenBy(room => SafeRoomText(room.name, "UNNAMED LOBBY"), StringComparer.OrdinalIgnoreCase)
                        : source.OrderByDescending(GetRoomGameModeSortKey, StringComparer.OrdinalIgnoreCase).ThenBy(room => SafeRoomText(room.name, "UNNAMED LOBBY"), StringComparer.OrdinalIgnoreCase);
                case BrowserSortField.Privacy:
                    return _browserSortAscending
                        ? source.OrderBy(GetRoomPrivacyKey, StringComparer.OrdinalIgnoreCase).ThenBy(room => SafeRoomText(room.name, "UNNAMED LOBBY"), StringComparer.OrdinalIgnoreCase)
                        : source.OrderByDescending(GetRoomPrivacyKey, StringComparer.OrdinalIgnoreCase).ThenBy(room => SafeRoomText(room.name, "UNNAMED LOBBY"), StringComparer.OrdinalIgnoreCase);
                // A room without its own ping uses the server ping. With neither measured it gets
                // int.MaxValue, so it sorts last ascending and first descending.
                case BrowserSortField.Ping:
                    return _browserSortAscending
                        ? source.OrderBy(room => GetRoomPing(room)).ThenBy(room => SafeRoomText(room.name, "UNNAMED LOBBY"), StringComparer.OrdinalIgnoreCase)
                        : source.OrderByDescending(room => GetRoomPing(room)).ThenBy(room => SafeRoomText(room.name, "UNNAMED LOBBY"), StringComparer.OrdinalIgnoreCase);
                case BrowserSortField.RoomName:
                // Unknown sort fields fall back to room name, which matches the ROOM NAME label.
                default:
                    return _browserSortAscending
                        ? source.OrderBy(room => SafeRoomText(room.name, "UNNAMED LOBBY"), StringComparer.OrdinalIgnoreCase)
                        : source.OrderByDescending(room => SafeRoomText(room.name, "UNNAMED LOBBY"), StringComparer.OrdinalIgnoreCase);
            }
        }

        private void BuildBrowserRoomRow(OnlineRoomSummary room)
        {
            Image card = UIFactory.CreatePanel(_roomListRoot, "Room " + room.code, new Color(1f, 1f, 1f, 0.045f), Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            RectTransform cardRect = card.rectTransform;
            cardRect.anchorMin = new Vector2(0f, 1f);
            cardRect.anchorMax = new Vector2(1f, 1f);
            cardRect.pivot = new Vector2(0.5f, 1f);
            cardRect.sizeDelta = new Vector2(0f, 76f);

            var rowLayout = card.gameObject.AddComponent<LayoutElement>();
            rowLayout.minHeight = 76f;
            rowLayout.preferredHeight = 76f;
            rowLayout.flexibleHeight = 0f;

            // A row is disabled only when the room is at or over capacity and allows neither
            // joining in progress nor spectators. A max_players of 0 or less never counts as full.
            bool full = room.max_players > 0
                && room.player_count >= room.max_players
                && !room.joinable_in_progress
                && !room.allow_spectators;

            Button button = card.gameObject.AddComponent<Button>();
            // The button has no transition of its own and no keyboard navigation. Its hover and
            // press visuals come from the hotspot feedback component configured below.
            button.transition = Selectable.Transition.None;
            button.navigation = new Navigation { mode = Navigation.Mode.None };
            button.interactable = !full;

            card.gameObject.AddComponent<ShowdownArtworkHotspotFeedback>().Configure(
                new Color(1f, 1f, 1f, 0.045f),
                new Color(0.10f, 0.95f, 0.62f, 0.16f),
                new Color(0.01f, 0.08f, 0.05f, 0.42f),
                1.008f,
                0.992f,
                new Vector2(0f, -2f));

            // The closure captures this row's room, so each row joins its own code, always with an
            // empty password.
            button.onClick.AddListener(() =>
            {
                ShowdownAudioManager.Instance?.PlayClick();
                JoinRoom(room.code, string.Empty);
            });

            string visibility = string.IsNullOrWhiteSpace(room.visibility) ? "PUBLIC" : room.visibility.ToUpperInvariant();
            string ping = GetRoomPing(room) > 0 ? GetRoomPing(room) + " MS" : "-- MS";

            // The five column anchor ranges, 0–.355, .355–.522, .522–.69, .69–.89 and .89–1, cover
            // the row width without gaps.
            CreateRoomColumn(card.transform, "Room Name", "<b>" + SafeRoomText(room.name, "UNNAMED LOBBY") + "</b>\n<size=14><color=#96A8B8>HOST: " + SafeRoomText(room.host_name, "Guest") + "</color></size>", 0f, .355f, TextAnchor.MiddleLeft, 18);
            CreateRoomColumn(card.transform, "Players", "<b>" + room.player_count + " / " + room.max_players + "</b>  <size=13><color=#96A8B8>◉ " + room.spectator_count + "</color></size>\n<size=13><color=#96A8B8>" + BuildShortPlayerPreview(room) + "</color></size>", .355f, .522f, TextAnchor.MiddleCenter, 17);
            CreateRoomColumn(card.transform, "Game Mode", GetRoomGameMode(room), .522f, .69f, TextAnchor.MiddleCenter, 16);
            CreateRoomColumn(card.transform, "Privacy", visibility + (room.password_required ? "\n<size=13>LOCKED</size>" : "\n<size=13>OPEN</size>"), .69f, .89f, TextAnchor.MiddleCenter, 16);
            // Shows FULL when the row is disabled, and CLICK TO WATCH when the seats are taken but
            // spectators are allowed. Otherwise it shows CLICK TO JOIN, which includes a full room
            // that only allows joining in progress.
            CreateRoomColumn(card.transform, "Ping", ping + "\n<size=13>" + (full ? "FULL" : room.player_count >= room.max_players && room.allow_spectators ? "CLICK TO WATCH" : "CLICK TO JOIN") + "</size>", .89f, 1f, TextAnchor.MiddleCenter, 15);
        }

        private static void CreateRoomColumn(Transform parent, string name, string value, float minimumX, float maximumX, TextAnchor alignment, int fontSize)
        {
            Text text = UIFactory.CreateText(parent, name, value, fontSize, Color.white, alignment, FontStyle.Bold);
            // The text ignores raycasts so clicks reach the card's button underneath.
            text.raycastTarget = false;
            text.rectTransform.anchorMin = new Vector2(minimumX, 0f);
            text.rectTransform.anchorMax = new Vector2(maximumX, 1f);
            // Each column is inset 9 units left and right and 4 units top and bottom inside its
            // anchor range.
            text.rectTransform.offsetMin = new Vector2(9f, 4f);
            text.rectTransform.offsetMax = new Vector2(-9f, -4f);
        }

        private string GetBrowserSortLabel()
        {
            switch (_browserSortField)
            {
                case BrowserSortField.Players: return "PLAYERS";
                case BrowserSortField.GameMode: return "GAME MODE";
                case BrowserSortField.Privacy: return "PRIVACY";
                case BrowserSortField.Ping: return "PING";
                default: return "ROOM NAME";
            }
        }

        private static float GetRoomFillRatio(OnlineRoomSummary room)
        {
            // Null rooms and rooms without a positive seat limit rank as empty, which also avoids
            // dividing by zero.
            if (room == null || room.max_players <= 0)
                return 0f;
            return (float)room.player_count / Mathf.Max(1, room.max_players);
        }

        private static string GetRoomGameModeSortKey(OnlineRoomSummary room)
        {
            if (room == null)
                return string.Empty;
            string mode = string.IsNullOrWhiteSpace(room.game_mode) ? "casual" : room.game_mode;
            string difficulty = string.IsNullOrWhiteSpace(room.bot_difficulty) ? "normal" : room.bot_difficulty;
            // Blank mode and difficulty default to casual and normal. Lives are padded to two
            // digits so they compare correctly as text: casual|normal|05|waiting sorts before
            // casual|normal|10|waiting, where an unpadded 5 would sort after 10.
            return mode + "|" + difficulty + "|" + room.starting_lives.ToString("D2") + "|" + (room.status ?? string.Empty);
        }

        /// <summary>
        /// Uses the room's own positive ping first, then the last measured server ping, and returns
        /// int.MaxValue when neither exists.
        /// </summary>
        private int GetRoomPing(OnlineRoomSummary room)
        {
            if (room != null && room.ping_ms > 0)
                return room.ping_ms;
            return _lastServerPingMs > 0 ? _lastServerPingMs : int.MaxValue;
        }
    }
}
