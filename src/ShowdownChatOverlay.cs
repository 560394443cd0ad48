/*
 * Shows the chat of the current online room in a box at the bottom left of the online panel. The
 * owner must call Build once; it creates the controls and records the panel, and until then
 * LateUpdate does nothing. Each frame after that, LateUpdate follows the panel's room state. It
 * shows or hides the chat, resets when the room code changes, redraws only when the newest message
 * id, notice or member id changes, and fades the log after inactivity. Send posts through the
 * online API with the account's access token. The room state that comes back is shown until the
 * polled state holds a newer message. The look settings are read from PlayerPrefs on every use,
 * and the live instance is restyled whenever one changes.
 */
using System;
using System.Collections;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace Showdown31
{
    /// <summary>
    /// The in-room chat of the online panel. Messages are sent to the server and read back from
    /// the room state's recent messages. Its look (fade, size, opacity) is a global setting cycled
    /// from the settings screen and kept in PlayerPrefs.
    /// </summary>
    public sealed class ShowdownChatOverlay : MonoBehaviour
    {
        private const string FadeKey = "Showdown31.ChatFade";
        private const string SizeKey = "Showdown31.ChatSize";
        private const string OpacityKey = "Showdown31.ChatOpacity";
        /// <summary>
        /// Seconds without activity before the log fades out. Index 0 holds 0, which turns fading
        /// off.
        /// </summary>
        private static readonly int[] FadeSeconds = { 0, 5, 10, 30 };
        private static readonly string[] SizeNames = { "SMALL", "MEDIUM", "LARGE" };
        /// <summary>
        /// These parallel arrays are indexed by the size setting. For example, SMALL is a 400 by
        /// 230 box with 15-point text and 6 message lines.
        /// </summary>
        private static readonly Vector2[] SizeBoxes = { new Vector2(400f, 230f), new Vector2(500f, 300f), new Vector2(620f, 390f) };
        private static readonly int[] SizeFonts = { 15, 17, 20 };
        private static readonly int[] SizeLines = { 6, 8, 10 };
        /// <summary>
        /// Alpha percentages for the log background, indexed by the opacity setting.
        /// </summary>
        private static readonly int[] OpacityPercents = { 35, 60, 85, 100 };
        /// <summary>
        /// Height of the input row. The log panel ends 6 units above it.
        /// </summary>
        private const float InputHeight = 46f;

        /// <summary>
        /// The most recently built chat, so the static setting methods can restyle it.
        /// </summary>
        private static ShowdownChatOverlay _instance;

        private ShowdownOnlinePanel _panel;
        private ShowdownAccountManager _account;
        private ShowdownOnlineApi _api;
        private GameObject _root;
        private RectTransform _box;
        private Image _background;
        private CanvasGroup _logGroup;
        private Text _title;
        private Text _log;
        private InputField _input;
        private Text _inputText;
        private Text _placeholder;
        private Button _expandButton;

        private bool _sending;
        private string _roomCode;
        /// <summary>
        /// The text the last render was based on. Setting it to null forces the next LateUpdate to
        /// render again.
        /// </summary>
        private string _renderKey;
        /// <summary>
        /// The highest message id already seen. A higher id counts as new activity for the fade
        /// timer.
        /// </summary>
        private int _lastSeenId;
        /// <summary>
        /// The message list from the last successful send reply. It is shown while its newest id is
        /// ahead of the polled room state.
        /// </summary>
        private OnlineChatMessage[] _sent;
        /// <summary>
        /// An error line drawn in red below the messages. It is cleared by a successful send or a
        /// room change.
        /// </summary>
        private string _notice;
        /// <summary>
        /// Unscaled time of the last message, send, typing or settings change. The fade countdown
        /// starts from it.
        /// </summary>
        private float _lastActivity;

        public static string FadeSettingLabel => FadeIndex == 0 ? "CHAT FADE: OFF" : "CHAT FADE: " + FadeSeconds[FadeIndex] + " SEC";
        public static string SizeSettingLabel => "CHAT SIZE: " + SizeNames[SizeIndex];
        public static string OpacitySettingLabel => "CHAT OPACITY: " + OpacityPercents[OpacityIndex] + "%";

        /// <summary>
        /// Stored values outside the range are clamped to the nearest end. The defaults are fade
        /// OFF, MEDIUM size and 85% opacity.
        /// </summary>
        private static int FadeIndex => Mathf.Clamp(PlayerPrefs.GetInt(FadeKey, 0), 0, FadeSeconds.Length - 1);
        private static int SizeIndex => Mathf.Clamp(PlayerPrefs.GetInt(SizeKey, 1), 0, SizeNames.Length - 1);
        private static int OpacityIndex => Mathf.Clamp(PlayerPrefs.GetInt(OpacityKey, 2), 0, OpacityPercents.Length - 1);

        public static void CycleFadeSetting()
        {
            Cycle(FadeKey, FadeIndex, FadeSeconds.Length);
        }

        public static void CycleSizeSetting()
        {
            Cycle(SizeKey, SizeIndex, SizeNames.Length);
        }

        public static void CycleOpacitySetting()
        {
            Cycle(OpacityKey, OpacityIndex, OpacityPercents.Length);
        }

        /// <summary>
        /// Expands a collapsed chat and brings a faded one back.
        /// </summary>
        public static void ShowChatFromSettings()
        {
            if (_instance != null)
            {
                _instance.Expand();
            }
        }

        private static void Cycle(string key, int current, int count)
        {
            // Steps to the next option and wraps around. For example, fade index 3 of 4 becomes (3
            // + 1) % 4 = 0, which is OFF.
            PlayerPrefs.SetInt(key, (current + 1) % count);
            PlayerPrefs.Save();
            if (_instance != null)
            {
                _instance.ApplySettings();
            }
        }

        public void Build(RectTransform root, ShowdownOnlinePanel panel)
        {
            // Registers this chat for the static settings, and builds its own API client from the
            // account manager's config.
            _instance = this;
            _panel = panel;
            _account = ShowdownAccountManager.EnsureExists();
            _api = new ShowdownOnlineApi(_account.Config);

            _root = UIFactory.CreateRect(root, "Room Chat", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero).gameObject;

            _box = UIFactory.CreateRect(_root.transform, "Chat Box", Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
            // The log panel fills the box except for the bottom InputHeight + 6 = 52 units, which
            // hold the input row.
            _background = UIFactory.CreatePanel(_box, "Chat Log", Color.black, Vector2.zero, Vector2.one, new Vector2(0f, InputHeight + 6f), Vector2.zero);
            // The CanvasGroup fades only the log panel; the input field and SEND button stay fully
            // visible.
            _logGroup = _background.gameObject.AddComponent<CanvasGroup>();
            _title = UIFactory.CreateText(_background.transform, "Chat Title", "ROOM CHAT", 15, UIFactory.Gold, TextAnchor.UpperLeft, FontStyle.Bold);
            _title.rectTransform.offsetMin = new Vector2(12f, 0f);
            // The right-hand 90 units are left free for the HIDE CHAT button.
            _title.rectTransform.offsetMax = new Vector2(-90f, -8f);
            Button hide = UIFactory.CreateButton(_background.transform, "HIDE CHAT", Collapse, UIFactory.PanelSoft, new Vector2(100f, 28f));
            RectTransform hideRect = hide.GetComponent<RectTransform>();
            hideRect.anchorMin = new Vector2(1f, 1f);
            hideRect.anchorMax = new Vector2(1f, 1f);
            hideRect.pivot = new Vector2(1f, 1f);
            hideRect.anchoredPosition = new Vector2(-6f, -6f);
            hide.GetComponentInChildren<Text>().fontSize = 12;
            _log = UIFactory.CreateText(_background.transform, "Chat Messages", string.Empty, 17, Color.white, TextAnchor.LowerLeft);
            _log.rectTransform.offsetMin = new Vector2(12f, 8f);
            // The top 40 units are kept for the title and the hide button.
            _log.rectTransform.offsetMax = new Vector2(-12f, -40f);
            _log.horizontalOverflow = HorizontalWrapMode.Wrap;
            // The text is anchored to the bottom and overflows upward, so the newest line always
            // sits at the bottom. Render limits how many lines there are.
            _log.verticalOverflow = VerticalWrapMode.Overflow;
            _log.raycastTarget = false;

            // The input stretches along the bottom edge and stops 96 units from the right, leaving
            // room for the 90-unit SEND button.
            Image inputBackground = UIFactory.CreatePanel(_box, "Chat Message Input", new Color32(5, 12, 17, 250), Vector2.zero, new Vector2(1f, 0f), Vector2.zero, new Vector2(-96f, InputHeight));
            _inputText = UIFactory.CreateText(inputBackground.transform, "Text", string.Empty, 17, Color.white, TextAnchor.MiddleLeft);
            _inputText.rectTransform.offsetMin = new Vector2(12f, 0f);
            _inputText.rectTransform.offsetMax = new Vector2(-12f, 0f);
            _placeholder = UIFactory.CreateText(inputBackground.transform, "Placeholder", "Type a message...", 17, new Color(1f, 1f, 1f, 0.34f), TextAnchor.MiddleLeft);
            _placeholder.rectTransform.offsetMin = new Vector2(12f, 0f);
            _placeholder.rectTransform.offsetMax = new Vector2(-12f, 0f);
            _input = inputBackground.gameObject.AddComponent<InputField>();
            _input.textComponent = _inputText;
            _input.placeholder = _placeholder;
            _input.lineType = InputField.LineType.SingleLine;
            _input.characterLimit = 200;

            Button send = UIFactory.CreateButton(_box, "SEND", Send, UIFactory.Accent, new Vector2(90f, InputHeight));
            RectTransform sendRect = send.GetComponent<RectTransform>();
            sendRect.anchorMin = new Vector2(1f, 0f);
            sendRect.anchorMax = new Vector2(1f, 0f);
            sendRect.pivot = new Vector2(1f, 0f);
            sendRect.anchoredPosition = Vector2.zero;

            // This button is a child of the root rather than the box, so it stays visible while
            // the box is hidden.
            _expandButton = UIFactory.CreateButton(_root.transform, "SHOW CHAT", Expand, UIFactory.PanelSoft, new Vector2(150f, 40f));
            RectTransform expandRect = _expandButton.GetComponent<RectTransform>();
            expandRect.anchorMin = Vector2.zero;
            expandRect.anchorMax = Vector2.zero;
            expandRect.pivot = Vector2.zero;
            expandRect.anchoredPosition = new Vector2(24f, 24f);

            ApplySettings();
            SetCollapsed(false);
            // The chat starts hidden; LateUpdate shows it once the panel has an active room.
            _root.SetActive(false);
        }

        private void OnDestroy()
        {
            if (_instance == this)
            {
                _instance = null;
            }
        }

        // After the panel's own frame work, so a screen it raised this frame is covered again at once.
        private void LateUpdate()
        {
            if (_panel == null || _root == null)
            {
                return;
            }

            OnlineRoomState room = _panel.CurrentRoomState;
            bool inRoom = _panel.HasActiveRoom && room != null;
            if (_root.activeSelf != inRoom)
            {
                _root.SetActive(inRoom);
            }
            if (!inRoom)
            {
                // Clearing the code means that rejoining the same room later also counts as
                // entering a new room.
                _roomCode = null;
                return;
            }

            if (!string.Equals(_roomCode, room.code, StringComparison.Ordinal))
            {
                // Entering a new room drops the previous room's sent list, notice, render key and
                // seen id, and restarts the fade timer.
                _roomCode = room.code;
                _sent = null;
                _notice = null;
                _renderKey = null;
                _lastSeenId = 0;
                _lastActivity = Time.unscaledTime;
            }

            // The panel raises the lobby or table when it switches to it; the chat goes back above
            // that screen whenever it is raised, and stays below overlays opened later.
            Transform layer = _root.transform;
            // Only siblings after the chat are checked. If an active lobby or match screen is
            // above it, the chat moves to the end once and stops looking.
            for (int i = layer.GetSiblingIndex() + 1; i < layer.parent.childCount; i++)
            {
                GameObject above = layer.parent.GetChild(i).gameObject;
                if (above.activeSelf && (above.name == "Online Lobby" || above.name == "Online Match"))
                {
                    layer.SetAsLastSibling();
                    break;
                }
            }

            // Uses whichever list has the higher newest id. The send reply shows the new message
            // at once, and the polled room state takes over when it catches up or when both are
            // equal.
            OnlineChatMessage[] messages = LastId(_sent) > LastId(room.chat_messages) ? _sent : room.chat_messages;
            int lastId = LastId(messages);
            // Example: newest id 42, no notice and member id "A" give "42||A". Any change to one
            // of the three parts triggers a redraw.
            string renderKey = lastId + "|" + _notice + "|" + room.my_member_id;
            if (!string.Equals(_renderKey, renderKey, StringComparison.Ordinal))
            {
                _renderKey = renderKey;
                Render(messages, room.my_member_id);
            }
            if (lastId > _lastSeenId)
            {
                _lastSeenId = lastId;
                _lastActivity = Time.unscaledTime;
            }
            // Text waiting in the input keeps the log from fading.
            if (!string.IsNullOrEmpty(_input.text))
            {
                _lastActivity = Time.unscaledTime;
            }

            int fade = FadeSeconds[FadeIndex];
            // Example: with a 10-second fade and last activity at t = 100, the target becomes 0
            // from just after t = 110. Alpha moves 2 per second toward the target, so a full fade
            // takes half a second.
            float target = fade > 0 && Time.unscaledTime - _lastActivity > fade ? 0f : 1f;
            float step = Time.unscaledDeltaTime * 2f;
            _logGroup.alpha = target > _logGroup.alpha ? Mathf.Min(target, _logGroup.alpha + step) : Mathf.Max(target, _logGroup.alpha - step);
        }

        private void Render(OnlineChatMessage[] messages, string myMemberId)
        {
            StringBuilder text = new StringBuilder();
            int count = messages != null ? messages.Length : 0;
            int lines = SizeLines[SizeIndex];
            // Only the last SizeLines entries are shown. For example, MEDIUM with 20 messages
            // shows indices 12 to 19. Null entries inside that window take up slots but print
            // nothing.
            for (int i = Mathf.Max(0, count - lines); i < count; i++)
            {
                OnlineChatMessage message = messages[i];
                if (message == null)
                {
                    continue;
                }
                // Your own messages are green and others are gold. The colour needs a non-empty
                // member id to match.
                bool mine = !string.IsNullOrEmpty(myMemberId) && message.member_id == myMemberId;
                text.Append(mine ? "<color=#43E0A4><b>" : "<color=#FFC143><b>")
                    .Append(message.display_name)
                    .Append(":</b></color> ")
                    .Append(message.text)
                    .Append('\n');
            }
            // Only a null or empty list prints "No messages yet."; a list holding only null
            // entries prints nothing.
            if (count == 0)
            {
                text.Append("<color=#8EA4B9>No messages yet.</color>\n");
            }
            if (!string.IsNullOrEmpty(_notice))
            {
                text.Append("<color=#EF4C5C>").Append(_notice).Append("</color>\n");
            }
            // The trailing newline is trimmed so the last line sits flush with the bottom of the
            // text area.
            _log.text = text.ToString().TrimEnd('\n');
        }

        private void Send()
        {
            string text = _input.text == null ? string.Empty : _input.text.Trim();
            // Ignored when the trimmed text is empty, a send is already in progress, or there is
            // no current room.
            if (text.Length == 0 || _sending || !_panel.HasActiveRoom || _panel.CurrentRoomState == null)
            {
                return;
            }
            // The room code is captured now, so the request goes to the room that was open when
            // SEND was pressed.
            StartCoroutine(SendRoutine(_panel.CurrentRoomState.code, text));
        }

        private IEnumerator SendRoutine(string code, string text)
        {
            _sending = true;
            // The input is cleared right away and the text is put back if the send fails, so
            // nothing typed is lost.
            _input.text = string.Empty;
            _lastActivity = Time.unscaledTime;
            OnlineApiResult<OnlineRoomState> result = null;
            yield return _api.SendChat(_account.AccessToken, code, text, value => result = value);
            _sending = false;
            _lastActivity = Time.unscaledTime;
            if (result.Success)
            {
                _notice = null;
                // The reply's messages are kept only if the chat is still showing the same room.
                if (result.Value != null && string.Equals(result.Value.code, _roomCode, StringComparison.Ordinal))
                {
                    _sent = result.Value.chat_messages;
                }
            }
            else
            {
                // The notice is uppercased. Because it is part of the render key, the next frame
                // draws it.
                _notice = "MESSAGE NOT SENT: " + (string.IsNullOrWhiteSpace(result.ErrorMessage) ? "CHAT FAILED" : result.ErrorMessage.ToUpperInvariant());
                _input.text = text;
            }
        }

        private void Collapse()
        {
            SetCollapsed(true);
        }

        private void Expand()
        {
            // Expanding also resets the fade timer and alpha, so a faded log comes back fully at
            // once.
            SetCollapsed(false);
            _lastActivity = Time.unscaledTime;
            if (_logGroup != null)
            {
                _logGroup.alpha = 1f;
            }
        }

        private void SetCollapsed(bool collapsed)
        {
            if (_box != null)
            {
                _box.gameObject.SetActive(!collapsed);
            }
            if (_expandButton != null)
            {
                _expandButton.gameObject.SetActive(collapsed);
            }
        }

        /// <summary>
        /// Sizes the box and text from the size setting, tints the background from the opacity
        /// setting and restarts the fade countdown.
        /// </summary>
        private void ApplySettings()
        {
            // Returns early before Build has run, so a setting cycled without a chat on screen
            // only changes PlayerPrefs.
            if (_box == null)
            {
                return;
            }
            Vector2 size = SizeBoxes[SizeIndex];
            _box.anchorMin = Vector2.zero;
            _box.anchorMax = Vector2.zero;
            _box.offsetMin = new Vector2(24f, 24f);
            // The box is anchored at the bottom-left corner with a 24-unit margin. For MEDIUM,
            // offsetMin is (24, 24) and offsetMax is (524, 324).
            _box.offsetMax = new Vector2(24f + size.x, 24f + size.y);
            _log.fontSize = SizeFonts[SizeIndex];
            _inputText.fontSize = SizeFonts[SizeIndex];
            _placeholder.fontSize = SizeFonts[SizeIndex];
            // The colour stays fixed and only the alpha comes from the opacity setting, for
            // example 0.85 at 85%.
            _background.color = new Color(0.03f, 0.07f, 0.09f, OpacityPercents[OpacityIndex] / 100f);
            // Clearing the render key makes LateUpdate redraw with the new line count.
            _renderKey = null;
            _lastActivity = Time.unscaledTime;
            if (_logGroup != null)
            {
                _logGroup.alpha = 1f;
            }
        }

        /// <summary>
        /// Returns the highest id in the list, not the id of the last element. Null entries are
        /// skipped, and a null or empty list gives 0.
        /// </summary>
        private static int LastId(OnlineChatMessage[] messages)
        {
            int last = 0;
            if (messages != null)
            {
                foreach (OnlineChatMessage message in messages)
                {
                    if (message != null && message.id > last)
                    {
                        last = message.id;
                    }
                }
            }
            return last;
        }
    }
}
