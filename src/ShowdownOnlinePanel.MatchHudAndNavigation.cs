/*
 * Builds and drives the online lobby and match UI. Builder methods create each panel once, store
 * the pieces in fields, and leave most of them hidden so later code only toggles and fills them.
 * ShowCorrectInitialScreen picks a screen from the account and room state. When signed out, it
 * starts a server health-check coroutine that retries until the server answers or the sign-in
 * state changes. The ranked, quick-play and escape handlers use the shared _busy and
 * _quickPlayCancelRequested flags so a running quick-play search and user input stay in step.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace Showdown31
{
    public sealed partial class ShowdownOnlinePanel : MonoBehaviour
    {
        /// <summary>
        /// Builds the team-exchange bar, which sits below centre. The arrow buttons call
        /// CycleTeamPlayTarget with -1 or +1 to step through teammates. GIVE and SWAP pass a mode
        /// string to SetTeamPlayMode, and CANCEL calls CancelTeamPlay.
        /// </summary>
        private void BuildTeamPlayPanel(Transform parent)
        {
            // The panel is created with zero offsets and then placed by SetCenteredRect, at 185
            // units below centre with an 820 by 128 size.
            Image panel = UIFactory.CreatePanel(parent, "Team Play Panel",
                new Color32(10, 24, 31, 250), new Vector2(0.5f, 0.5f),
                new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
            _teamPlayPanel = panel.gameObject;
            UIFactory.SetCenteredRect(panel.rectTransform,
                new Vector2(0f, -185f), new Vector2(820f, 128f));

            // The blue outline matches the teammate glow on the opponent seats, which ties the bar
            // visually to the highlighted teammate.
            Outline outline = panel.gameObject.AddComponent<Outline>();
            outline.effectColor = new Color32(70, 190, 255, 220);
            outline.effectDistance = new Vector2(3f, -3f);
            outline.useGraphicAlpha = false;

            Text title = UIFactory.CreateText(panel.transform, "Title",
                "TEAM PLAY", 18, new Color32(93, 183, 255, 255),
                TextAnchor.UpperLeft, FontStyle.Bold);
            title.rectTransform.offsetMin = new Vector2(18f, 82f);
            title.rectTransform.offsetMax = new Vector2(-650f, -8f);

            _teamPlayPrevTargetButton = UIFactory.CreateButton(panel.transform,
                "◀", () => CycleTeamPlayTarget(-1),
                UIFactory.PanelSoft, new Vector2(46f, 38f));
            UIFactory.SetCenteredRect(_teamPlayPrevTargetButton.GetComponent<RectTransform>(),
                new Vector2(-238f, 18f), new Vector2(46f, 38f));

            _teamPlayTargetText = UIFactory.CreateText(panel.transform, "Target",
                "CHOOSE TEAMMATE", 17, Color.white, TextAnchor.MiddleCenter,
                FontStyle.Bold);
            UIFactory.SetCenteredRect(_teamPlayTargetText.rectTransform,
                new Vector2(-105f, 18f), new Vector2(210f, 38f));

            _teamPlayNextTargetButton = UIFactory.CreateButton(panel.transform,
                "▶", () => CycleTeamPlayTarget(1),
                UIFactory.PanelSoft, new Vector2(46f, 38f));
            UIFactory.SetCenteredRect(_teamPlayNextTargetButton.GetComponent<RectTransform>(),
                new Vector2(28f, 18f), new Vector2(46f, 38f));

            _teamPlayGiveButton = UIFactory.CreateButton(panel.transform,
                "GIVE", () => SetTeamPlayMode("give"),
                UIFactory.PanelSoft, new Vector2(116f, 40f));
            UIFactory.SetCenteredRect(_teamPlayGiveButton.GetComponent<RectTransform>(),
                new Vector2(132f, 18f), new Vector2(116f, 40f));
            // GIVE and SWAP start hidden, so at first only target cycling and cancel are visible
            // until other code turns them on.
            _teamPlayGiveButton.gameObject.SetActive(false);

            _teamPlaySwapButton = UIFactory.CreateButton(panel.transform,
                "SWAP", () => SetTeamPlayMode("swap"),
                UIFactory.PanelSoft, new Vector2(116f, 40f));
            UIFactory.SetCenteredRect(_teamPlaySwapButton.GetComponent<RectTransform>(),
                new Vector2(258f, 18f), new Vector2(116f, 40f));
            _teamPlaySwapButton.gameObject.SetActive(false);

            Button cancel = UIFactory.CreateButton(panel.transform, "CANCEL",
                CancelTeamPlay, UIFactory.Danger, new Vector2(112f, 40f));
            UIFactory.SetCenteredRect(cancel.GetComponent<RectTransform>(),
                new Vector2(300f, 18f), new Vector2(112f, 40f));

            _teamPlayInstructionText = UIFactory.CreateText(panel.transform,
                "Instruction", "Choose one of your teammate's cards, then choose one of yours to give them.",
                14, UIFactory.Muted, TextAnchor.LowerCenter, FontStyle.Bold);
            _teamPlayInstructionText.rectTransform.offsetMin = new Vector2(18f, 8f);
            _teamPlayInstructionText.rectTransform.offsetMax = new Vector2(-18f, -78f);

            // The whole bar is hidden once built; the stored field references are how it gets
            // shown and updated later.
            _teamPlayPanel.SetActive(false);
        }

        // --------------------------------------------------------------
        // Online Match table
        // --------------------------------------------------------------

        private void BuildOnlineMatchSeats(Transform parent)
        {
            // Seat 0 is the local player and is built by BuildOnlineOwnHud
            // below.
            //
            // Each card is anchored to the bottom edge (anchor 0.5, 0)
            // and its pivot is also at the bottom-centre, so its
            // anchoredPosition X is the horizontal centre of the card
            // and Y is the distance from the panel's bottom edge.
            for (int seat = 1; seat < 10; seat++)
            {
                // Seats 1 to 9 are passed to GetMatchSeatPosition as zero-based indexes 0 to 8 out
                // of 9, so the layout sees only the opponents.
                Image panel = UIFactory.CreatePanel(parent, "Online Opponent Seat " + seat,
                    new Color32(18, 27, 37, 247), new Vector2(0.5f, 0.5f),
                    new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
                UIFactory.SetCenteredRect(panel.rectTransform, GetMatchSeatPosition(seat - 1, 9),
                    new Vector2(278f, 166f));
                // Every per-seat array is indexed by seat number, so slot 0 in these arrays is
                // never filled here.
                _matchSeatPanels[seat] = panel;

                // Two outlines are stacked on the same panel: a 4-unit gold turn glow and a 7-unit
                // blue teammate glow. Because their distances differ, both can show at once. Both
                // start disabled.
                Outline glow = panel.gameObject.AddComponent<Outline>();
                glow.effectColor = new Color32(255, 193, 67, 245);
                glow.effectDistance = new Vector2(4f, -4f);
                glow.useGraphicAlpha = false;
                glow.enabled = false;
                _matchSeatTurnGlows[seat] = glow;

                Outline teammateGlow = panel.gameObject.AddComponent<Outline>();
                teammateGlow.effectColor = new Color32(70, 190, 255, 235);
                teammateGlow.effectDistance = new Vector2(7f, -7f);
                teammateGlow.useGraphicAlpha = false;
                teammateGlow.enabled = false;
                _matchSeatTeammateGlows[seat] = teammateGlow;

                // Each opponent seat gets its own turn-timer frame, stored by seat so the active
                // seat's timer can be shown on its own.
                _matchSeatTurnTimerBars[seat] = CreateTurnTimerFrame(panel.transform);

                _matchSeatNames[seat] = UIFactory.CreateText(panel.transform, "Name",
                    "EMPTY", 19, Color.white, TextAnchor.UpperCenter, FontStyle.Bold);
                _matchSeatNames[seat].rectTransform.offsetMin = new Vector2(10f, 123f);
                _matchSeatNames[seat].rectTransform.offsetMax = new Vector2(-10f, -8f);

                _matchSeatLives[seat] = UIFactory.CreateText(panel.transform, "Lives",
                    string.Empty, 17, Color.white, TextAnchor.UpperCenter, FontStyle.Bold);
                _matchSeatLives[seat].rectTransform.offsetMin = new Vector2(10f, 93f);
                _matchSeatLives[seat].rectTransform.offsetMax = new Vector2(-10f, -38f);

                _matchSeatStatus[seat] = UIFactory.CreateText(panel.transform, "Status",
                    string.Empty, 13, UIFactory.Muted, TextAnchor.UpperCenter, FontStyle.Bold);
                _matchSeatStatus[seat].rectTransform.offsetMin = new Vector2(10f, 69f);
                _matchSeatStatus[seat].rectTransform.offsetMax = new Vector2(-10f, -69f);

                for (int card = 0; card < 4; card++)
                {
                    CardView view = CardView.Create(panel.transform,
                        new Vector2(60f, 84f), "Back " + (card + 1));
                    RectTransform cardRect = view.RectTransform;
                    cardRect.anchorMin = new Vector2(0.5f, 0f);
                    cardRect.anchorMax = new Vector2(0.5f, 0f);
                    cardRect.pivot = new Vector2(0.5f, 0f);
                    // The centres step by 62 for 60-wide cards, which leaves a 2-unit gap. For
                    // card 0 to 3 this gives x = -93, -31, 31 and 93, so the row spans -123 to 123
                    // inside the 278-wide seat. The cards sit 8 units above the bottom edge and
                    // are 84 tall, so their tops reach 92.
                    cardRect.anchoredPosition = new Vector2(-93f + card * 62f, 8f);
                    _matchSeatCards[seat, card] = view;
                }

                // Seats are hidden until match data fills them, so empty seats never show their
                // "EMPTY" placeholder.
                panel.gameObject.SetActive(false);
            }
        }

        // --------------------------------------------------------------
        // Online Match HUD
        // --------------------------------------------------------------

        private void BuildOnlineOwnHud(Transform parent)
        {
            // The local player's panel is pinned to the bottom-left corner with both anchors at
            // (0,0). The corner vectors (28,24) and (345,215) make a 317 by 191 box set in from
            // the screen corner.
            Image panel = UIFactory.CreatePanel(parent, "Online Your Info",
                new Color32(13, 21, 29, 250), new Vector2(0f, 0f),
                new Vector2(0f, 0f), new Vector2(28f, 24f), new Vector2(345f, 215f));
            _matchOwnHud = panel;

            // The own turn glow uses the same gold and 4-unit distance as the opponent seats, but
            // it is kept in its own field rather than in slot 0 of the seat arrays.
            _matchOwnTurnGlow = panel.gameObject.AddComponent<Outline>();
            _matchOwnTurnGlow.effectColor = new Color32(255, 193, 67, 245);
            _matchOwnTurnGlow.effectDistance = new Vector2(4f, -4f);
            _matchOwnTurnGlow.useGraphicAlpha = false;
            _matchOwnTurnGlow.enabled = false;
            _matchOwnTurnTimerBars = CreateTurnTimerFrame(panel.transform);

            _matchOwnName = UIFactory.CreateText(panel.transform, "Name", "YOU", 23,
                Color.white, TextAnchor.UpperLeft, FontStyle.Bold);
            _matchOwnName.rectTransform.offsetMin = new Vector2(22f, 122f);
            _matchOwnName.rectTransform.offsetMax = new Vector2(-22f, -18f);

            _matchOwnLives = UIFactory.CreateText(panel.transform, "Lives", string.Empty, 21,
                Color.white, TextAnchor.MiddleLeft, FontStyle.Bold);
            _matchOwnLives.rectTransform.offsetMin = new Vector2(22f, 72f);
            _matchOwnLives.rectTransform.offsetMax = new Vector2(-22f, -67f);

            _matchOwnScore = UIFactory.CreateText(panel.transform, "Score", string.Empty, 18,
                UIFactory.Accent, TextAnchor.MiddleLeft, FontStyle.Bold);
            _matchOwnScore.rectTransform.offsetMin = new Vector2(22f, 40f);
            _matchOwnScore.rectTransform.offsetMax = new Vector2(-22f, -100f);

            // Anchored to the avatar's bottom strip.
            _matchOwnStatus = UIFactory.CreateText(panel.transform, "Status", string.Empty,
                15, UIFactory.Muted, TextAnchor.LowerLeft, FontStyle.Bold);
            // The text is 15 units inside a box inset 14 from the bottom and 142 from the top, so
            // it forms a single line along the bottom of the HUD.
            _matchOwnStatus.rectTransform.offsetMin = new Vector2(22f, 14f);
            _matchOwnStatus.rectTransform.offsetMax = new Vector2(-22f, -142f);
        }

        /// <summary>
        /// Builds a fixed-size pile column of 155 by 220 for a layout parent. It holds a header
        /// label and a footer label, and hands the footer back through the out parameter so the
        /// caller can update it.
        /// </summary>
        private RectTransform CreatePileColumn(Transform parent, string label,
            out Text footer)
        {
            RectTransform column = UIFactory.CreateRect(parent, label + " Column",
                Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            LayoutElement element = column.gameObject.AddComponent<LayoutElement>();
            element.preferredWidth = 155f;
            element.preferredHeight = 220f;

            // Child sizes are not controlled by the group, so each child keeps its own rect. Only
            // the header and footer get a 22-unit preferred height.
            VerticalLayoutGroup group = column.gameObject.AddComponent<VerticalLayoutGroup>();
            group.spacing = 5f;
            group.childAlignment = TextAnchor.MiddleCenter;
            group.childControlWidth = false;
            group.childControlHeight = false;

            Text header = UIFactory.CreateText(column, "Header", label, 16,
                UIFactory.Muted, TextAnchor.MiddleCenter, FontStyle.Bold);
            header.gameObject.AddComponent<LayoutElement>().preferredHeight = 22f;

            // The header is created first and the footer second. The vertical group stacks by
            // sibling order, so anything added to the column later goes below the footer unless
            // its sibling index is changed.
            footer = UIFactory.CreateText(column, "Footer", string.Empty, 15,
                UIFactory.Muted, TextAnchor.MiddleCenter, FontStyle.Bold);
            footer.gameObject.AddComponent<LayoutElement>().preferredHeight = 22f;

            return column;
        }

        /// <summary>
        /// Builds a modal notice with a full-screen backdrop and a centred 650 by 285 box. It
        /// returns the backdrop, so showing or hiding that one object controls the whole popup.
        /// </summary>
        private GameObject BuildRankedGuestPopup()
        {
            Image backdrop = UIFactory.CreatePanel(_root, "Ranked Guest Popup Backdrop", new Color(0f, 0f, 0f, 0.68f),
                Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            // The backdrop stretches across all of _root and takes raycasts, so clicks on controls
            // behind the popup are absorbed while it is open.
            backdrop.raycastTarget = true;

            Image popup = UIFactory.CreatePanel(backdrop.transform, "Ranked Guest Popup", UIFactory.Panel,
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
            UIFactory.SetCenteredRect(popup.rectTransform, Vector2.zero, new Vector2(650f, 285f));

            Text title = UIFactory.CreateText(popup.transform, "Title", "RANKED REQUIRES AN ACCOUNT",
                31, UIFactory.Gold, TextAnchor.MiddleCenter, FontStyle.Bold);
            UIFactory.SetCenteredRect(title.rectTransform, new Vector2(0f, 78f), new Vector2(590f, 48f));

            Text message = UIFactory.CreateText(popup.transform, "Message",
                "Guests can't play Ranked.\nCreate or sign into a registered account, then try again.\nUse ACCOUNT / SIGN IN at the top of the screen.",
                20, Color.white, TextAnchor.MiddleCenter);
            UIFactory.SetCenteredRect(message.rectTransform, new Vector2(0f, 8f), new Vector2(570f, 100f));

            Button ok = UIFactory.CreateButton(popup.transform, "OK", HideRankedGuestPopup,
                UIFactory.Accent, new Vector2(210f, 52f));
            UIFactory.SetCenteredRect(ok.GetComponent<RectTransform>(), new Vector2(0f, -92f), new Vector2(210f, 52f));

            backdrop.gameObject.SetActive(false);
            return backdrop.gameObject;
        }

        /// <summary>
        /// Does nothing if the popup was never built. Otherwise it moves the popup to the end of
        /// its parent's children so it draws above, and catches clicks before, every other screen
        /// under _root.
        /// </summary>
        private void ShowRankedGuestPopup()
        {
            if (_rankedGuestPopup == null)
            {
                return;
            }
            _rankedGuestPopup.SetActive(true);
            _rankedGuestPopup.transform.SetAsLastSibling();
        }

        private void HideRankedGuestPopup()
        {
            if (_rankedGuestPopup != null)
            {
                _rankedGuestPopup.SetActive(false);
            }
        }

        /// <summary>
        /// Panels from this helper are centred on _root but sit 10 units below centre.
        /// </summary>
        private Image CreateCentredPanel(string name, Vector2 size)
        {
            Image panel = UIFactory.CreatePanel(_root, name, UIFactory.Panel,
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
            UIFactory.SetCenteredRect(panel.rectTransform, new Vector2(0f, -10f), size);
            return panel;
        }

        /// <summary>
        /// Builds a 650 by 58 single-line field. The dark background object itself hosts the
        /// InputField, and the text and placeholder children are each inset 18 units from both
        /// sides. The placeholder shows at 34% white until the user types.
        /// </summary>
        private InputField CreateInput(Transform parent, string name, string placeholderText, Vector2 position, bool password)
        {
            Image background = UIFactory.CreatePanel(parent, name + " Input",
                new Color32(5, 12, 17, 255), new Vector2(0.5f, 0.5f),
                new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
            UIFactory.SetCenteredRect(background.rectTransform, position, new Vector2(650f, 58f));

            Text text = UIFactory.CreateText(background.transform, "Text", string.Empty, 21,
                Color.white, TextAnchor.MiddleLeft);
            text.rectTransform.offsetMin = new Vector2(18f, 0f);
            text.rectTransform.offsetMax = new Vector2(-18f, 0f);
            Text placeholder = UIFactory.CreateText(background.transform, "Placeholder", placeholderText,
                21, new Color(1f, 1f, 1f, 0.34f), TextAnchor.MiddleLeft);
            placeholder.rectTransform.offsetMin = new Vector2(18f, 0f);
            placeholder.rectTransform.offsetMax = new Vector2(-18f, 0f);

            InputField field = background.gameObject.AddComponent<InputField>();
            field.textComponent = text;
            field.placeholder = placeholder;
            field.lineType = InputField.LineType.SingleLine;
            // With password set, the Password content type masks the typed characters; otherwise
            // input is shown as typed.
            field.contentType = password ? InputField.ContentType.Password : InputField.ContentType.Standard;
            return field;
        }

        /// <summary>
        /// Chooses between three screens. When signed out, it shows the sign-in screen and a status
        /// message. When signed in with a room, it shows the room and resumes polling. When signed
        /// in without a room, it shows the browser and decides whether its list must be reloaded.
        /// </summary>
        private void ShowCorrectInitialScreen()
        {
            if (!_account.IsSignedIn)
            {
                // Polling is stopped and the room cleared first, so no room update can redraw over
                // the signed-out screen.
                StopPolling();
                _room = null;
                SetScreen(_signedOutRoot);
                if (_account.IsBusy)
                {
                    SetGlobalStatus("CREATING TEMPORARY GUEST...");
                }
                else if (!string.IsNullOrWhiteSpace(_account.LastMessage)
                    && !_account.LastMessage.Equals("Signed out.", StringComparison.OrdinalIgnoreCase))
                {
                    // A leftover account message is shown in capitals, except a plain "Signed
                    // out." notice. A health check starts only if the message looks
                    // network-related, so a message such as a wrong-password error does not start
                    // polling the server.
                    SetGlobalStatus(_account.LastMessage.ToUpperInvariant());
                    if (IsNetworkStatusMessage(_account.LastMessage))
                    {
                        StartHealthCheck();
                    }
                }
                else
                {
                    SetGlobalStatus("CHECKING ONLINE SERVER...");
                    StartHealthCheck();
                }
                return;
            }

            if (_room != null)
            {
                ShowRoomState();
                StartPolling();
            }
            else
            {
                // Visibility is read before ShowBrowserScreen, because ShowBrowserScreen switches
                // to the browser and would always make it active.
                bool browserVisible = _browserRoot != null && _browserRoot.activeSelf;
                ShowBrowserScreen();
                // A null token is compared as empty. For example, if the same token is still in
                // use, the browser was already open and a browse has succeeded, the result is
                // QueueBrowserRefresh(false).
                bool accountChanged = !string.Equals(
                    _account.AccessToken ?? string.Empty,
                    _lastBrowseAccessToken,
                    StringComparison.Ordinal);
                QueueBrowserRefresh(!browserVisible || accountChanged || !_hasSuccessfulBrowse);
            }
        }


/// <summary>
/// Matches case-insensitively by upper-casing the message and looking for network keywords. For
/// example, "Request timed out" matches on both REQUEST and TIMED OUT, while an empty or blank
/// message returns false.
/// </summary>
private static bool IsNetworkStatusMessage(string message)
{
    if (string.IsNullOrWhiteSpace(message))
    {
        return false;
    }

    string value = message.ToUpperInvariant();
    return value.Contains("SERVER") || value.Contains("NETWORK")
        || value.Contains("CONNECTION") || value.Contains("REACH")
        || value.Contains("TIMED OUT") || value.Contains("REQUEST");
}
        private void StartHealthCheck()
        {
            // The stored coroutine handle means only one check runs at a time. It never starts
            // once signed in or while this component is inactive, since an inactive object cannot
            // run coroutines.
            if (_healthRoutine == null && !_account.IsSignedIn && isActiveAndEnabled)
            {
                _healthRoutine = StartCoroutine(HealthCheckRoutine());
            }
        }

        private IEnumerator HealthCheckRoutine()
        {
            // Keeps retrying while signed out and idle. A sign-in or guest creation in progress
            // ends the loop at the next check.
            while (isActiveAndEnabled && !_account.IsSignedIn && !_account.IsBusy)
            {
                float started = Time.realtimeSinceStartup;
                OnlineApiResult<bool> result = default;
                yield return _api.Health(value => result = value);
                // The ping is the real time from the request until the coroutine resumes, which
                // does not depend on time scale, and is clamped to at least 1. For example, 0.0424
                // s gives 42 ms, and 0.0003 s rounds to 0 and becomes 1.
                int measuredPingMs = Mathf.Max(1,
                    Mathf.RoundToInt((Time.realtimeSinceStartup - started) * 1000f));

                // The account state is checked again after the wait, because the user may have
                // signed in during the request. In that case the server-ready text must not
                // replace the signed-in status.
                if (_account.IsSignedIn || _account.IsBusy)
                {
                    break;
                }
                if (result.Success)
                {
                    _lastServerPingMs = measuredPingMs;
                    SetGlobalStatus("SERVER READY  •  " + measuredPingMs.ToString()
                        + " MS  •  SIGN IN OR PLAY AS GUEST");
                    break;
                }

                SetGlobalStatus(result.ErrorMessage + "  RETRYING...");
                // Retries every 4 real seconds after a failed check. The error text stays on
                // screen meanwhile.
                yield return new WaitForSecondsRealtime(4f);
            }
            // Clearing the handle on every exit path lets StartHealthCheck start a new check
            // later.
            _healthRoutine = null;
        }

        /// <summary>
        /// Escape works in priority order. It first closes the table settings if they are open,
        /// then opens settings while in a room, and otherwise acts as the back button.
        /// </summary>
        public void HandleEscape()
        {
            if (_tableSettingsRoot != null && _tableSettingsRoot.activeSelf)
            {
                CloseTableSettings();
            }
            else if (_room != null)
            {
                OpenSettings();
            }
            else
            {
                BackPressed();
            }
        }

        private void OpenSettings()
        {
            // The deal animation is stopped before settings open, so it does not keep running
            // under the settings screen. The callback may be unset, in which case nothing opens.
            StopDealAnimation();
            _openSettings?.Invoke();
        }

        /// <summary>
        /// Resets all per-match tracking before showing the browser, so the next match starts
        /// clean. Round markers go back to -1 so the first round of a new match is not treated as
        /// already animated or already played as a sound. Sequence, deadline and timer values
        /// return to zero or -1.
        /// </summary>
        private void ShowBrowserScreen()
        {
            _room = null;
            _hasMatchSnapshot = false;
            _snapshotRoomCode = null;
            _lastKnockSoundRound = -1;
            _lastDealAnimationRound = -1;
            _lastRoundResultSoundRound = -1;
            _lastMatchResultSoundRound = -1;
            _previousRoundNumber = 0;
            _previousGameMessage = string.Empty;
            _lastOwnHandRenderSignature = string.Empty;
            _actionSequenceRoomCode = null;
            _lastAnimatedActionSequence = 0;
            _turnDeadlineUnix = 0L;
            _turnTimeoutSeconds = 0;
            _turnTimerSeat = -1;
            _turnLocalDeadlineRealtime = 0f;
            _capturedTurnDeadlineUnix = 0L;
            _capturedTurnTimeoutSeconds = 0;
            // Timer frames, the outcome pulse and polling are all stopped before the screen
            // switch, so no leftover update can reach the browser.
            HideAllTurnTimerFrames();
            StopOutcomePulse();
            StopPolling();
            SetScreen(_browserRoot);
            SetGlobalStatus(_account.IsSignedIn ? "SIGNED IN AS " + _account.DisplayName : "SIGN IN REQUIRED");
        }

        private void OpenRanked()
        {
            if (_busy)
            {
                return;
            }
            // Signed-out users and guests get both a status line and a blocking popup, and the
            // ranked callback is never invoked for them.
            if (!_account.IsSignedIn || _account.IsGuest)
            {
                SetGlobalStatus("GUESTS CAN'T PLAY RANKED");
                ShowRankedGuestPopup();
                return;
            }

            _openRanked?.Invoke();
        }

        private void QuickPlay()
        {
            if (_busy)
            {
                return;
            }
            // A signed-out player is sent to the account overlay instead of matchmaking. If the
            // overlay instance does not exist, nothing happens.
            if (!_account.IsSignedIn)
            {
                ShowdownAccountOverlay.Instance?.OpenAccount();
                return;
            }
            StartCoroutine(QuickPlayRoutine());
        }

        /// <summary>
        /// Acts only while the search overlay is visible. It sets the flag the running search
        /// checks and clears _busy right away, so the lobby buttons work again before the coroutine
        /// notices the cancel.
        /// </summary>
        private void CancelQuickPlaySearch()
        {
            if (_quickPlaySearchOverlay == null || !_quickPlaySearchOverlay.IsVisible)
            {
                return;
            }
            _quickPlayCancelRequested = true;
            _busy = false;
            _quickPlaySearchOverlay.Hide();
            SetGlobalStatus("QUICK PLAY CANCELLED");
            if (_browserSummary != null)
            {
                _browserSummary.text = "QUICK PLAY CANCELLED";
            }
        }

        /// <summary>
        /// Checkpoint for the quick-play routine: returns true and hides the overlay once a cancel
        /// was requested. It leaves _quickPlayCancelRequested set rather than clearing it.
        /// </summary>
        private bool QuickPlayWasCancelled()
        {
            if (!_quickPlayCancelRequested)
            {
                return false;
            }
            _busy = false;
            _quickPlaySearchOverlay?.Hide();
            return true;
        }

        /// <summary>
        /// Keeps the search overlay up for at least minimumSeconds of real time, measured from
        /// startedAt, and animates its trailing dots. It returns early on cancel without changing
        /// any state, so the caller still has to call QuickPlayWasCancelled.
        /// </summary>
        private IEnumerator WaitForQuickPlayMinimum(float startedAt, float minimumSeconds)
        {
            int dotFrame = 0;
            while (Time.realtimeSinceStartup - startedAt < minimumSeconds)
            {
                if (_quickPlayCancelRequested)
                {
                    yield break;
                }
                // The dot count cycles 1, 2, 3, 0 every 0.12 s. For example, a 1.5 s minimum gives
                // about 13 status updates.
                dotFrame = (dotFrame + 1) % 4;
                string dots = new string('.', dotFrame);
                _quickPlaySearchOverlay?.SetStatus("SEARCHING FOR A CASUAL TABLE" + dots);
                yield return new WaitForSecondsRealtime(0.12f);
            }
        }
    }
}
