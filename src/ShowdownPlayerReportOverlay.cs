/*
 * Builds and runs an in-game player-report window over the table UI. Build must run first: it
 * stores the canvas and panel, creates an API client from the account manager's config, creates
 * the corner toggle button and builds the hidden modal. Each frame Update shows that button only
 * while the panel reports an active room, toggles the window on P, closes it when the room ends,
 * and rebuilds the roster once a second while it is open. Picking a player or a reason only
 * records state and restyles buttons; Submit validates that state and SubmitRoutine sends the
 * report with the account's access token, then shows the outcome.
 */
using System;
using System.Collections;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Showdown31
{
    /// <summary>
    /// Lightweight in-game player reporting.
    /// </summary>
    public sealed class ShowdownPlayerReportOverlay : MonoBehaviour
    {
        /// <summary>
        /// Serves both as button labels and as the reason value: the chosen label is stored in
        /// _reason and sent after NormalizeReason, so editing a label also changes the value sent.
        /// The six entries fill a two-column, three-row grid.
        /// </summary>
        private static readonly string[] Reasons =
        {
            "CHEATING / BOOSTING",
            "HARASSMENT",
            "OFFENSIVE CHAT",
            "AFK / GRIEFING",
            "EXPLOIT ABUSE",
            "OTHER"
        };

        private RectTransform _rootCanvas;
        private ShowdownOnlinePanel _panel;
        private ShowdownAccountManager _account;
        private ShowdownOnlineApi _api;
        private Button _openButton;
        private GameObject _overlay;
        private RectTransform _playerList;
        private Text _selectedName;
        private Text _status;
        private InputField _details;
        private Button[] _reasonButtons;
        /// <summary>
        /// Player chosen for the report; compared by member_id rather than by reference, because
        /// each roster rebuild makes rows from the room's current member objects.
        /// </summary>
        private OnlineRoomMember _selected;
        /// <summary>
        /// Chosen reason label; an empty string means none is chosen, and Submit refuses to send.
        /// </summary>
        private string _reason = string.Empty;
        /// <summary>
        /// Unscaled time at which the open window next rebuilds the roster.
        /// </summary>
        private float _nextRefresh;
        /// <summary>
        /// Set while a report request is in flight, so further clicks on submit do nothing.
        /// </summary>
        private bool _busy;

        public void Build(RectTransform root, ShowdownOnlinePanel panel)
        {
            _rootCanvas = root;
            _panel = panel;
            // The API client is created once here from the account config; SubmitRoutine later
            // pairs it with the account's current access token.
            _account = ShowdownAccountManager.EnsureExists();
            _api = new ShowdownOnlineApi(_account.Config);

            _openButton = UIFactory.CreateButton(root, "PLAYERS / REPORT", Toggle, UIFactory.PanelSoft, new Vector2(190f, 42f));
            RectTransform buttonRect = _openButton.GetComponent<RectTransform>();
            // Anchors and pivot sit at the bottom-right corner, so the offset places the button 28
            // units in from the right edge and 78 up from the bottom at any canvas size.
            buttonRect.anchorMin = new Vector2(1f, 0f);
            buttonRect.anchorMax = new Vector2(1f, 0f);
            buttonRect.pivot = new Vector2(1f, 0f);
            buttonRect.anchoredPosition = new Vector2(-28f, 78f);
            _openButton.interactable = true;
            Text buttonText = _openButton.GetComponentInChildren<Text>();
            if (buttonText != null)
            {
                buttonText.fontSize = 14;
            }

            BuildOverlay();
            // Starts hidden; Update shows it once the panel reports an active room.
            _openButton.gameObject.SetActive(false);
        }

        private void BuildOverlay()
        {
            // Zero-to-one anchors with zero offsets stretch the dark backdrop over the whole
            // canvas behind the modal.
            Image backdrop = UIFactory.CreatePanel(_rootCanvas, "Player Report Backdrop", new Color(0f, 0f, 0f, 0.78f), Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            _overlay = backdrop.gameObject;

            Image modal = UIFactory.CreatePanel(backdrop.transform, "Player Report Modal", new Color32(12, 25, 29, 252), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
            UIFactory.SetCenteredRect(modal.rectTransform, Vector2.zero, new Vector2(980f, 690f));

            Text title = UIFactory.CreateText(modal.transform, "Title", "PLAYERS & REPORT", 32, UIFactory.Gold, TextAnchor.UpperCenter, FontStyle.Bold);
            title.rectTransform.offsetMin = new Vector2(26f, 620f);
            title.rectTransform.offsetMax = new Vector2(-26f, -20f);
            Text help = UIFactory.CreateText(modal.transform, "Help", "Select a player, choose a reason, add details if needed, then submit.", 15, UIFactory.Muted, TextAnchor.UpperCenter);
            help.rectTransform.offsetMin = new Vector2(26f, 580f);
            help.rectTransform.offsetMax = new Vector2(-26f, -65f);

            Image listPanel = UIFactory.CreatePanel(modal.transform, "Player List Panel", new Color(1f, 1f, 1f, 0.04f), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
            UIFactory.SetCenteredRect(listPanel.rectTransform, new Vector2(-290f, -5f), new Vector2(330f, 490f));
            Text listTitle = UIFactory.CreateText(listPanel.transform, "List Title", "PLAYERS", 20, Color.white, TextAnchor.UpperCenter, FontStyle.Bold);
            listTitle.rectTransform.offsetMin = new Vector2(12f, 438f);
            listTitle.rectTransform.offsetMax = new Vector2(-12f, -14f);
            _playerList = UIFactory.CreateRect(listPanel.transform, "Player Buttons", Vector2.zero, Vector2.one, new Vector2(14f, 18f), new Vector2(-14f, -60f));
            // The layout group sets each row's width but not its height, so rows keep the height
            // they were created with and stack 8 units apart from the top.
            VerticalLayoutGroup layout = _playerList.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.spacing = 8f;
            layout.padding = new RectOffset(4, 4, 4, 4);
            layout.childAlignment = TextAnchor.UpperCenter;
            layout.childControlWidth = true;
            layout.childForceExpandWidth = true;
            layout.childControlHeight = false;
            layout.childForceExpandHeight = false;

            Image reportPanel = UIFactory.CreatePanel(modal.transform, "Report Details Panel", new Color(1f, 1f, 1f, 0.04f), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
            UIFactory.SetCenteredRect(reportPanel.rectTransform, new Vector2(205f, -5f), new Vector2(600f, 490f));
            _selectedName = UIFactory.CreateText(reportPanel.transform, "Selected Player", "SELECT A PLAYER", 23, UIFactory.Accent, TextAnchor.UpperCenter, FontStyle.Bold);
            _selectedName.rectTransform.offsetMin = new Vector2(18f, 432f);
            _selectedName.rectTransform.offsetMax = new Vector2(-18f, -15f);

            _reasonButtons = new Button[Reasons.Length];
            Text reasonLabel = UIFactory.CreateText(reportPanel.transform, "Reason Label", "REPORT REASON", 15, UIFactory.Muted, TextAnchor.UpperLeft, FontStyle.Bold);
            reasonLabel.rectTransform.offsetMin = new Vector2(24f, 386f);
            reasonLabel.rectTransform.offsetMax = new Vector2(-24f, -58f);

            for (int i = 0; i < Reasons.Length; i++)
            {
                // Copied on each pass so every button's callback passes its own index instead of
                // the loop's final value.
                int captured = i;
                Button button = UIFactory.CreateButton(reportPanel.transform, Reasons[i], () => SelectReason(captured), UIFactory.PanelSoft, new Vector2(250f, 42f));
                // Even indices go in the left column and odd ones in the right, and each pair
                // steps 52 units down. For example, i = 0 sits at (-135, 135), i = 3 at (135, 83)
                // and i = 5 at (135, 31).
                float x = i % 2 == 0 ? -135f : 135f;
                float y = 135f - ((i / 2) * 52f);
                UIFactory.SetCenteredRect(button.GetComponent<RectTransform>(), new Vector2(x, y), new Vector2(250f, 42f));
                Text label = button.GetComponentInChildren<Text>();
                if (label != null)
                {
                    label.fontSize = 13;
                }
                button.name = "Report Reason " + i;
                _reasonButtons[i] = button;
            }

            _details = CreateMultilineInput(reportPanel.transform, "Report Details", "Optional details. What happened?", new Vector2(0f, -92f), new Vector2(540f, 120f));
            // Caps the optional details at 500 characters; SubmitRoutine trims surrounding
            // whitespace before sending.
            _details.characterLimit = 500;

            _status = UIFactory.CreateText(reportPanel.transform, "Status", string.Empty, 14, UIFactory.Muted, TextAnchor.MiddleCenter, FontStyle.Bold);
            UIFactory.SetCenteredRect(_status.rectTransform, new Vector2(0f, -174f), new Vector2(540f, 40f));
            Button submitButton = UIFactory.CreateButton(reportPanel.transform, "SUBMIT REPORT", Submit, UIFactory.Accent, new Vector2(230f, 48f));
            UIFactory.SetCenteredRect(submitButton.GetComponent<RectTransform>(), new Vector2(0f, -216f), new Vector2(230f, 48f));

            Button closeButton = UIFactory.CreateButton(modal.transform, "CLOSE", Close, UIFactory.PanelSoft, new Vector2(220f, 48f));
            UIFactory.SetCenteredRect(closeButton.GetComponent<RectTransform>(), new Vector2(0f, -306f), new Vector2(220f, 48f));

            // The modal is fully built but hidden; Toggle resets its fields before each showing.
            _overlay.SetActive(false);
        }

        private void Update()
        {
            // Nothing happens until Build has supplied the panel and the button.
            if (_panel == null || _openButton == null)
            {
                return;
            }

            bool inRoom = _panel.HasActiveRoom;
            // Changes the active state only when it differs, so SetActive is not called every
            // frame.
            if (_openButton.gameObject.activeSelf != inRoom)
            {
                _openButton.gameObject.SetActive(inRoom);
            }
            if (inRoom)
            {
                _openButton.interactable = true;
                // Moving the button to the last sibling each frame keeps it drawn above canvas
                // children added later.
                _openButton.transform.SetAsLastSibling();
            }

            // Leaving the room closes an open window, so it does not stay up over a table the
            // player has left.
            if (!inRoom && _overlay != null && _overlay.activeSelf)
            {
                Close();
            }

            // Ignored while an input field has focus, so typing the letter P into the details box
            // does not close the window.
            if (Input.GetKeyDown(KeyCode.P) && inRoom && !IsTypingIntoInputField())
            {
                Toggle();
            }

            // A local roster refresh is cheap and keeps joins/leaves visible
            // without adding server polling pressure.
            if (_overlay != null && _overlay.activeSelf && Time.unscaledTime >= _nextRefresh)
            {
                // Unscaled time keeps the one-second cadence even when the game's time scale is
                // zero.
                _nextRefresh = Time.unscaledTime + 1.0f;
                RefreshPlayers();
            }
        }

        private static bool IsTypingIntoInputField()
{
    // Returns true only when the current UI selection carries an InputField; no event system or no
    // selection counts as not typing.
    if (EventSystem.current == null ||
        EventSystem.current.currentSelectedGameObject == null)
    {
        return false;
    }

    return EventSystem.current
        .currentSelectedGameObject
        .GetComponent<InputField>() != null;
}

        /// <summary>
        /// Public entry that only opens: unlike Toggle, it never closes a window that is already
        /// showing.
        /// </summary>
        public void OpenReport()
        {
            if (_overlay != null && !_overlay.activeSelf)
            {
                Toggle();
            }
        }

        private void Toggle()
        {
            if (_overlay == null)
            {
                return;
            }

            // Closes the window if it is open; otherwise it clears the previous player, reason,
            // details and status before showing, so each opening starts a fresh report. A report
            // still in flight keeps its status line until it finishes.
            if (_overlay.activeSelf)
            {
                Close();
                return;
            }

            _selected = null;
            _reason = string.Empty;
            if (_selectedName != null)
            {
                _selectedName.text = "SELECT A PLAYER";
            }
            if (_details != null)
            {
                _details.text = string.Empty;
            }
            if (_status != null)
            {
                _status.text = _busy ? "SUBMITTING REPORT..." : string.Empty;
            }
            RefreshReasonButtons();
            RefreshPlayers();

            _overlay.SetActive(true);
            _overlay.transform.SetAsLastSibling();
        }

        private void Close()
        {
            if (_overlay != null)
            {
                _overlay.SetActive(false);
            }
        }

        /// <summary>
        /// Disabling the object stops a running SubmitRoutine, so its busy flag is cleared here;
        /// closing the window leaves it set until the request in flight has finished.
        /// </summary>
        private void OnDisable()
        {
            _busy = false;
        }

        private void RefreshPlayers()
        {
            if (_playerList == null)
            {
                return;
            }

            // Removes every row from the previous build, because the list is always rebuilt whole
            // rather than updated in place.
            for (int i = _playerList.childCount - 1; i >= 0; i--)
            {
                Destroy(_playerList.GetChild(i).gameObject);
            }

            OnlineRoomState room = _panel.CurrentRoomState;
            // A missing room or member array becomes an empty array, which leads to the
            // placeholder row below.
            OnlineRoomMember[] members = (room == null ? null : room.members) ?? Array.Empty<OnlineRoomMember>();
            // Drops null entries, bots and spectators, then orders the remaining players by seat.
            OnlineRoomMember[] visible = members
                .Where(member => member != null && !member.is_bot && !member.is_spectator)
                .OrderBy(member => member.seat_index)
                .ToArray();

            if (visible.Length == 0)
            {
                // Placeholder shown when no human players remain, including when the room itself
                // is gone.
                Text empty = UIFactory.CreateText(_playerList, "No Players", "No human players at this table.", 15, UIFactory.Muted, TextAnchor.UpperCenter);
                empty.gameObject.AddComponent<LayoutElement>().preferredHeight = 58f;
                return;
            }

            foreach (OnlineRoomMember member in visible)
            {
                OnlineRoomMember captured = member;
                // An ordinal match against the room's my_member_id marks the local player's own
                // row.
                bool isSelf = string.Equals(member.member_id, room?.my_member_id, StringComparison.Ordinal);
                bool isGuest = IsGuestMember(member);
                bool selected = _selected != null && _selected.member_id == member.member_id;
                string displayName = isGuest
                    ? "GUEST: " + member.display_name
                    : member.display_name;
                // seat_index is zero-based, so index 2 shows as SEAT 3. A selected row gets a
                // check-mark prefix, and the local player's row gets a (YOU) suffix.
                string label = (selected ? "✓ SELECTED  •  " : string.Empty) + "SEAT " + (member.seat_index + 1) + "  •  " + displayName +
                    (isSelf ? "  (YOU)" : string.Empty);
                Button button = UIFactory.CreateButton(
                    _playerList,
                    label,
                    isSelf ? null : new Action(() => SelectPlayer(captured)),
                    selected ? new Color32(36, 112, 91, 255) :
                    (isSelf ? new Color32(26, 34, 44, 245) : (Color32)UIFactory.PanelSoft),
                    new Vector2(280f, 50f));
                // Pins the row to 50 units tall, matching the size passed to CreateButton.
                LayoutElement layout = button.GetComponent<LayoutElement>();
                layout.preferredHeight = 50f;
                layout.minHeight = 50f;
                Text text = button.GetComponentInChildren<Text>();
                if (text != null)
                {
                    text.fontSize = 13;
                    text.color = isSelf ? UIFactory.Muted : Color.white;
                }
                if (isSelf)
                {
                    button.interactable = false;
                }
                else if (selected)
                {
                    // Keep a clear, static visual state instead of mixing hover glow with final selection.
                    ButtonHoverEffect hoverEffect = button.GetComponent<ButtonHoverEffect>();
                    if (hoverEffect != null)
                    {
                        hoverEffect.enabled = false;
                    }
                    if (button.GetComponent<ShowdownSelectionGlow>() == null)
                    {
                        button.gameObject.AddComponent<ShowdownSelectionGlow>();
                    }
                }
            }
        }

        private static bool IsGuestMember(OnlineRoomMember member)
        {
            if (member == null)
            {
                return false;
            }
            // Never rely only on the Guest- name prefix. Some hosted snapshots may
            // omit/rename prefixes; a missing account identity is the guest invariant.
            if (string.IsNullOrWhiteSpace(member.user_id))
            {
                return true;
            }
            // Even with an account id present, a display name that starts with Guest in any letter
            // case, such as guest42, still marks a guest; a null name never matches.
            string name = member.display_name ?? string.Empty;
            return name.StartsWith("Guest", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Records the choice, sets the header to REPORT: and the name, with a GUEST: prefix for
        /// guests, and rebuilds the roster so the highlight moves to the new row.
        /// </summary>
        private void SelectPlayer(OnlineRoomMember member)
        {
            _selected = member;
            if (_selectedName != null)
            {
                string name = member == null ? "PLAYER" : member.display_name;
                if (IsGuestMember(member))
                {
                    name = "GUEST: " + name;
                }
                _selectedName.text = "REPORT: " + name;
            }
            RefreshPlayers();
        }

        private void SelectReason(int index)
        {
            // Out-of-range indices are ignored and leave the current reason unchanged.
            if (index < 0 || index >= Reasons.Length)
            {
                return;
            }

            _reason = Reasons[index];
            RefreshReasonButtons();
        }

        private void RefreshReasonButtons()
        {
            if (_reasonButtons == null)
            {
                return;
            }

            for (int i = 0; i < _reasonButtons.Length; i++)
            {
                Button button = _reasonButtons[i];
                if (button == null)
                {
                    continue;
                }

                // Matched by exact label text, so no button is marked while _reason is empty.
                bool selected = !string.IsNullOrWhiteSpace(_reason) && Reasons[i] == _reason;

                // Make the selected state unmistakably bright even if a
                // previous generic hover script recorded the dim button as
                // its normal color.
                Color selectedOnlyColor = new Color32(36, 112, 91, 255);

                Text label = button.GetComponentInChildren<Text>(true);
                if (label != null)
                {
                    // Every label is rewritten on each call, so the check mark appears only on the
                    // chosen reason and is removed from the rest.
                    label.text = selected ? "✓ " + Reasons[i] : Reasons[i];
                    label.color = Color.white;
                }

                Image background = button.GetComponent<Image>();
                if (background != null)
                {
                    background.color = selected
                        ? selectedOnlyColor
                        : UIFactory.PanelSoft;
                }

                ButtonHoverEffect hoverEffect =
                    button.GetComponent<ButtonHoverEffect>();

                ShowdownSelectionGlow selectionGlow =
                    button.GetComponent<ShowdownSelectionGlow>();

                if (selected)
                {
                    // A selected choice must remain selected while the
                    // mouse is merely resting over it.
                    if (hoverEffect != null)
                    {
                        hoverEffect.enabled = false;
                    }

                    if (selectionGlow == null)
                    {
                        button.gameObject.AddComponent<ShowdownSelectionGlow>();
                    }
                }
                else
                {
                    // Unselected buttons lose any glow and get hover back, configured with
                    // PanelSoft and a color 30% of the way from PanelSoft toward Accent.
                    if (selectionGlow != null)
                    {
                        Destroy(selectionGlow);
                    }

                    if (hoverEffect != null)
                    {
                        hoverEffect.enabled = true;
                        hoverEffect.Configure(
                            UIFactory.PanelSoft,
                            Color.Lerp(
                                UIFactory.PanelSoft,
                                UIFactory.Accent,
                                0.30f));
                    }
                }
            }
        }

        /// <summary>
        /// Checks run in order: a request already in flight, then a player, then a reason, then a
        /// live room. The first check that fails writes a status message, except for the in-flight
        /// case, and stops without sending.
        /// </summary>
        private void Submit()
        {
            if (_busy)
            {
                return;
            }

            if (_selected == null)
            {
                if (_status != null)
                {
                    _status.color = UIFactory.Danger;
                    _status.text = "SELECT A PLAYER FIRST";
                }
                return;
            }
            if (string.IsNullOrWhiteSpace(_reason))
            {
                if (_status != null)
                {
                    _status.color = UIFactory.Danger;
                    _status.text = "SELECT A REASON";
                }
                return;
            }

            // The room is read fresh at submit time, and its code goes into the request.
            OnlineRoomState room = _panel.CurrentRoomState;
            if (room == null)
            {
                if (_status != null)
                {
                    _status.text = "YOU ARE NO LONGER IN A TABLE";
                }
                return;
            }

            // The room snapshot is passed to the coroutine, so the request uses the table code
            // seen here.
            StartCoroutine(SubmitRoutine(room));
        }

        private IEnumerator SubmitRoutine(OnlineRoomState room)
        {
            _busy = true;
            if (_status != null)
            {
                _status.color = UIFactory.Muted;
                _status.text = "SUBMITTING REPORT...";
            }

            // For example, the reason OFFENSIVE CHAT is sent as offensive_chat with trimmed
            // details, and the target is the selected member's id.
            OnlinePlayerReportRequest request = new OnlinePlayerReportRequest
            {
                code = room.code,
                target_member_id = _selected.member_id,
                reason = NormalizeReason(_reason),
                details = _details != null ? _details.text.Trim() : string.Empty
            };
            OnlineApiResult<bool> result = default;
            // Waits until the API coroutine finishes; its callback assigns the outcome to result.
            yield return _api.ReportPlayer(_account.AccessToken, request, value => result = value);
            // Busy clears whether the request succeeded or failed, so the player can retry after
            // an error.
            _busy = false;

            if (_status != null)
            {
                _status.color = result.Success ? UIFactory.Accent : UIFactory.Danger;
                // A failure shows the API's error message, or REPORT FAILED when none is given.
                _status.text = result.Success ? "REPORT SUBMITTED. THANK YOU." : (result.ErrorMessage ?? "REPORT FAILED");
            }
            if (result.Success)
            {
                _details.text = string.Empty;
                // A real-time wait keeps the success message up for about a second before closing,
                // whatever the time scale.
                yield return new WaitForSecondsRealtime(1.10f);
                Close();
            }
        }

        /// <summary>
        /// Lowercases the text and turns separators into underscores. The " / " replacement must
        /// run before single spaces, or CHEATING / BOOSTING would become cheating_/_boosting
        /// instead of cheating_boosting. A null reason yields an empty string.
        /// </summary>
        private static string NormalizeReason(string reason)
        {
            return (reason ?? string.Empty).ToLowerInvariant()
                .Replace(" / ", "_")
                .Replace(" ", "_");
        }

        /// <summary>
        /// Builds an InputField on a dark panel with a text child and a grey placeholder child,
        /// both inset 14 by 10 units; pressing Enter inserts a new line instead of ending the edit.
        /// </summary>
        private static InputField CreateMultilineInput(Transform parent, string name, string placeholderText, Vector2 position, Vector2 size)
        {
            Image image = UIFactory.CreatePanel(parent, name + " Background", new Color32(4, 13, 18, 255), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
            UIFactory.SetCenteredRect(image.rectTransform, position, size);
            InputField input = image.gameObject.AddComponent<InputField>();
            input.lineType = InputField.LineType.MultiLineNewline;

            Text text = UIFactory.CreateText(image.transform, "Text", string.Empty, 15, Color.white, TextAnchor.UpperLeft);
            text.rectTransform.offsetMin = new Vector2(14f, 10f);
            text.rectTransform.offsetMax = new Vector2(-14f, -10f);
            Text placeholder = UIFactory.CreateText(image.transform, "Placeholder", placeholderText, 15, new Color32(120, 134, 147, 255), TextAnchor.UpperLeft);
            placeholder.rectTransform.offsetMin = new Vector2(14f, 10f);
            placeholder.rectTransform.offsetMax = new Vector2(-14f, -10f);
            input.textComponent = text;
            input.placeholder = placeholder;
            input.targetGraphic = image;
            return input;
        }
    }
}
