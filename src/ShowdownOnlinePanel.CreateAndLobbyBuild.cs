/*
 * Builds the uGUI object trees for three parts of the online screen: the room browser's sort
 * headers and clickable artwork, the scrollable create-room form, and the table lobby with its
 * seats and action buttons. Every builder creates plain GameObjects, wires button clicks straight
 * to handlers in this partial class, and stores the pieces it needs later in shared fields. Sort
 * hotspots register an arrow image per field in `_browserSortIndicators`. `SetBrowserSort` and
 * `UpdateBrowserSortIndicators` then keep exactly one arrow visible and redraw the cached
 * `_lastBrowserRooms`. `BuildCreateRoom` and `BuildLobby` return their panels inactive, so the
 * caller decides when each screen is shown.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Showdown31
{
    public sealed partial class ShowdownOnlinePanel : MonoBehaviour
    {
        /// <summary>
        /// Restyles an input field that already exists so it sits on dark artwork. A null input
        /// returns at once, and each component is checked on its own, so a missing rect, image,
        /// text or placeholder is simply skipped.
        /// </summary>
        private static void ConfigureBrowserArtworkInput(InputField input, Vector2 position, Vector2 size)
        {
            if (input == null)
            {
                return;
            }

            RectTransform rect = input.GetComponent<RectTransform>();
            if (rect != null)
            {
                UIFactory.SetCenteredRect(rect, position, size);
            }

            Image back = input.GetComponent<Image>();
            if (back != null)
            {
                back.color = new Color32(2, 12, 11, 238);
            }

            if (input.textComponent != null)
            {
                input.textComponent.fontSize = 22;
                input.textComponent.color = new Color32(235, 231, 220, 255);
                input.textComponent.alignment = TextAnchor.MiddleLeft;
                // The typed text and the placeholder get the same 74 px left and 62 px right
                // insets, so the hint and the entered text start at the same spot.
                input.textComponent.rectTransform.offsetMin = new Vector2(74f, 0f);
                input.textComponent.rectTransform.offsetMax = new Vector2(-62f, 0f);
            }

            Text placeholder = input.placeholder as Text;
            if (placeholder != null)
            {
                placeholder.fontSize = 21;
                placeholder.color = new Color32(166, 158, 153, 205);
                placeholder.alignment = TextAnchor.MiddleLeft;
                placeholder.rectTransform.offsetMin = new Vector2(74f, 0f);
                placeholder.rectTransform.offsetMax = new Vector2(-62f, 0f);
            }
        }

        /// <summary>
        /// The GameObject is named from the label, so "Ping" gives "Ping Header".
        /// </summary>
        private static void CreateBrowserHeaderLabel(Transform parent, string label, Vector2 position, Vector2 size)
        {
            Text text = UIFactory.CreateText(
                parent,
                label + " Header",
                label,
                17,
                new Color32(231, 206, 148, 255),
                TextAnchor.MiddleCenter,
                FontStyle.Bold);
            UIFactory.SetCenteredRect(text.rectTransform, position, size);
            // Not a raycast target, so clicks fall through to the hotspot laid over the same
            // artwork.
            text.raycastTarget = false;
        }

        /// <summary>
        /// Makes an invisible clickable area over artwork and returns its Button. Hover and press
        /// visuals come from `ShowdownArtworkHotspotFeedback`, not from the Button's own
        /// transition.
        /// </summary>
        private Button CreateBrowserHotspot(Transform parent, string name, Vector2 position, Vector2 size, System.Action action)
        {
            GameObject hotspotObject = new GameObject(
                name,
                typeof(RectTransform),
                typeof(Image),
                typeof(Button),
                typeof(ShowdownArtworkHotspotFeedback));
            RectTransform rect = hotspotObject.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            UIFactory.SetCenteredRect(rect, position, size);
            Image image = hotspotObject.GetComponent<Image>();
            // An alpha of 0.001 keeps the area effectively invisible. Because `raycastTarget`
            // stays on, it still receives clicks.
            image.color = new Color(0.10f, 0.95f, 0.62f, 0.001f);
            image.raycastTarget = true;
            Button button = hotspotObject.GetComponent<Button>();
            button.transition = Selectable.Transition.None;
            // With navigation off, keyboard or gamepad movement never lands on the hotspot.
            button.navigation = new Navigation { mode = Navigation.Mode.None };
            hotspotObject.GetComponent<ShowdownArtworkHotspotFeedback>().Configure(
                new Color(1f, 0.83f, 0.35f, 0.001f),
                new Color(1f, 0.83f, 0.35f, 0.055f),
                new Color(0.01f, 0.08f, 0.05f, 0.3f),
                1.01f,
                0.975f,
                new Vector2(0f, -2f));
            // The click sound plays only when an audio manager instance exists, and a null action
            // is allowed because it is invoked with `?.`.
            button.onClick.AddListener(() =>
            {
                ShowdownAudioManager.Instance?.PlayClick();
                action?.Invoke();
            });
            // Moving the hotspot to the last sibling draws it over everything created earlier
            // under the same parent, so it gets raycasts before that artwork does.
            button.transform.SetAsLastSibling();
            return button;
        }

        /// <summary>
        /// Makes a clickable button whose whole look is the sprite loaded from `artPath`.
        /// `preserveAspect` fits the art inside `size` without stretching it.
        /// </summary>
        private Button CreateBrowserArtworkButton(Transform parent, string name, string artPath, Vector2 position, Vector2 size, System.Action action)
        {
            GameObject buttonObject = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button));
            RectTransform rect = buttonObject.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            UIFactory.SetCenteredRect(rect, position, size);
            Image image = buttonObject.GetComponent<Image>();
            image.sprite = ShowdownRankedArt.Load(artPath);
            image.color = Color.white;
            image.preserveAspect = true;
            image.raycastTarget = true;
            Button button = buttonObject.GetComponent<Button>();
            button.targetGraphic = image;
            // The colour transition is turned off because hover feedback comes from the added
            // `ShowdownArtworkButtonHover` component.
            button.transition = Selectable.Transition.None;
            buttonObject.AddComponent<ShowdownArtworkButtonHover>();
            button.onClick.AddListener(() =>
            {
                ShowdownAudioManager.Instance?.PlayClick();
                action?.Invoke();
            });
            button.transform.SetAsLastSibling();
            return button;
        }

        /// <summary>
        /// Adds a sort hotspot over a header's artwork. A click calls `SetBrowserSort(field)`, and
        /// the linked artwork is handed to the hotspot's feedback component.
        /// </summary>
        private void CreateBrowserSortHotspot(Transform parent, string name, BrowserSortField field, Vector2 position, Vector2 size, Image artwork)
        {
            Button hotspot = CreateBrowserHotspot(parent, name, position, size, () => SetBrowserSort(field));
            hotspot.GetComponent<ShowdownArtworkHotspotFeedback>()?.ConfigureLinkedVisual(artwork);
            Image indicator = UIFactory.CreateSpriteImage(
                hotspot.transform, "Sort Direction", null, Color.white,
                new Vector2(1f, 0.5f), new Vector2(1f, 0.5f),
                Vector2.zero, Vector2.zero, true);
            indicator.raycastTarget = false;
            // Places the arrow right of the hotspot's centre by a third of its width, so a 300 px
            // header puts it 100.5 px right. `UpdateBrowserSortIndicators` later overwrites this
            // position and size.
            UIFactory.SetCenteredRect(indicator.rectTransform, new Vector2(size.x * 0.335f, 0f), new Vector2(58f, 42f));
            Outline outline = indicator.gameObject.AddComponent<Outline>();
            outline.effectColor = new Color(0f, 0f, 0f, 0.9f);
            outline.effectDistance = new Vector2(2f, -2f);
            // Every arrow starts hidden. The dictionary keeps one arrow per field, so registering
            // the same field twice replaces the earlier arrow.
            indicator.gameObject.SetActive(false);
            _browserSortIndicators[field] = indicator;
        }

        /// <summary>
        /// Clicking the active column flips its direction. Clicking a new column selects it with a
        /// default direction: room name, privacy and game mode start ascending, and every other
        /// field starts descending. For example, clicking Ping twice gives Ping descending, then
        /// Ping ascending.
        /// </summary>
        private void SetBrowserSort(BrowserSortField field)
        {
            if (_browserSortField == field)
            {
                _browserSortAscending = !_browserSortAscending;
            }
            else
            {
                _browserSortField = field;
                _browserSortAscending = field == BrowserSortField.RoomName ||
                    field == BrowserSortField.Privacy ||
                    field == BrowserSortField.GameMode;
            }

            UpdateBrowserSortIndicators();
            // Re-renders from the cached `_lastBrowserRooms`, so changing the sort redraws the
            // list without fetching rooms again.
            RenderRoomList(_lastBrowserRooms);
        }

        /// <summary>
        /// Shows only the selected field's arrow and hides the rest. Null entries are skipped, so
        /// an arrow that was never built or has been destroyed does not stop the loop.
        /// </summary>
        private void UpdateBrowserSortIndicators()
        {
            foreach (var pair in _browserSortIndicators)
            {
                if (pair.Value == null)
                {
                    continue;
                }

                bool selected = pair.Key == _browserSortField;
                pair.Value.gameObject.SetActive(selected);
                if (!selected)
                {
                    continue;
                }

                // An up arrow means ascending and a down arrow means descending.
                pair.Value.sprite = ShowdownRankedArt.Load(
                    _browserSortAscending ? "Buttons/Up Arrow" : "Buttons/Down arrow");
                pair.Value.preserveAspect = true;
                pair.Value.color = Color.white;
                RectTransform rect = pair.Value.rectTransform;
                if (rect != null)
                {
                    // The arrow's x offset is 62 px for Ping and 71 px for the other fields, plus
                    // 8 for the room name, giving 79.
                    float right = pair.Key == BrowserSortField.Ping ? 62f : 71f;
                    if (pair.Key == BrowserSortField.RoomName)
                    {
                        right += 8f;
                    }

                    rect.anchoredPosition = new Vector2(right, 0f);
                    // The two arrow sprites get different boxes: 34×22 for up and 56×40 for down.
                    rect.sizeDelta = _browserSortAscending
                        ? new Vector2(34f, 22f)
                        : new Vector2(56f, 40f);
                }
            }
        }

        /// <summary>
        /// Builds the 900×840 create-room dialog. Its option rows live inside a scroll area whose
        /// content is 980 px tall, shown through a 650 px window.
        /// </summary>
        private GameObject BuildCreateRoom()
        {
            Image panel = CreateCentredPanel("Create Online Room", new Vector2(900f, 840f));
            UIFactory.SetCenteredRect(
                UIFactory.CreateText(panel.transform, "Title", "CREATE ONLINE ROOM", 36, Color.white, TextAnchor.MiddleCenter, FontStyle.Bold).rectTransform,
                new Vector2(0f, 372f), new Vector2(780f, 54f));
            // Rows sit relative to the content's centre. The lowest row's bottom is at -432 - 32 =
            // -464, which stays inside the content's half-height of 490, so every row can be
            // scrolled into view.
            RectTransform createSettingsContent = CreateSettingsScrollContent(
                panel.transform,
                "Create Room Settings",
                new Vector2(-6f, -2f),
                new Vector2(790f, 650f),
                980f);
            _createName = CreateInput(createSettingsContent, "Room Name", "Room name", new Vector2(0f, 335f), false);
            _createName.characterLimit = 40;
            _createPassword = CreateInput(createSettingsContent, "Password", "Optional room password", new Vector2(0f, 265f), true);
            // Rows are 68 px apart, from 180 down to -432. Every row assigns its value Text to an
            // out field, and `RefreshCreateValues` fills those fields in below.
            BuildCreateOptionRow(createSettingsContent, "VISIBILITY", 180f, out _createVisibilityText, DecreaseVisibility, IncreaseVisibility, true);
            BuildCreateOptionRow(createSettingsContent, "GAME MODE", 112f, out _createGameModeText, DecreaseGameMode, IncreaseGameMode, true);
            BuildCreateOptionRow(createSettingsContent, "TEAM SIZE", 44f, out _createTeamSizeText, DecreaseTeamSize, IncreaseTeamSize, true);
            BuildCreateOptionRow(createSettingsContent, "TEAM SETUP", -24f, out _createTeamAssignmentText, DecreaseTeamAssignment, IncreaseTeamAssignment, true);
            // Toggle rows pass the same handler to both buttons, so either arrow flips the
            // setting.
            BuildCreateOptionRow(createSettingsContent, "TEAMMATE CARDS", -92f, out _createTeammateCardsText, ToggleCreateTeammateCards, ToggleCreateTeammateCards, true);
            BuildCreateOptionRow(createSettingsContent, "SPECTATORS", -160f, out _createSpectatorsText, ToggleCreateSpectators, ToggleCreateSpectators, true);
            // Rows built with `useArrows` false are the numeric settings. They get − and + buttons
            // instead of ◀ and ▶.
            BuildCreateOptionRow(createSettingsContent, "MAX PLAYERS", -228f, out _createMaxPlayersText, DecreaseMaxPlayers, IncreaseMaxPlayers, false);
            BuildCreateOptionRow(createSettingsContent, "LIVES", -296f, out _createLivesText, DecreaseLives, IncreaseLives, false);
            BuildCreateOptionRow(createSettingsContent, "BOT DIFFICULTY", -364f, out _createDifficultyText, DecreaseDifficulty, IncreaseDifficulty, false);
            BuildCreateOptionRow(createSettingsContent, "STARTING BOTS", -432f, out _createBotCountText, DecreaseBots, IncreaseBots, false);
            // Keep the buttons below the 650px settings viewport; they must never cover settings rows.
            Button cancelButton = UIFactory.CreateButton(panel.transform, "CANCEL", ShowBrowserScreen, UIFactory.PanelSoft, new Vector2(250f, 56f));
            // The viewport's bottom is at -2 - 325 = -327, and a 56 px button centred at -374
            // spans -346 to -402. That keeps the buttons clear of the viewport while staying
            // inside the panel's half-height of 420.
            UIFactory.SetCenteredRect(cancelButton.GetComponent<RectTransform>(), new Vector2(-155f, -374f), new Vector2(250f, 56f));
            Button createButton = UIFactory.CreateButton(panel.transform, "CREATE", CreateRoom, UIFactory.Accent, new Vector2(280f, 56f));
            UIFactory.SetCenteredRect(createButton.GetComponent<RectTransform>(), new Vector2(155f, -374f), new Vector2(280f, 56f));
            // This runs only after every row's out field has been assigned, so all the value texts
            // exist when they are filled.
            RefreshCreateValues();
            // The dialog is returned hidden.
            panel.gameObject.SetActive(false);
            return panel.gameObject;
        }

        /// <summary>
        /// Creates a vertical scroll area and returns the RectTransform that callers fill with
        /// rows. The returned content is `contentHeight` tall and anchored to the viewport's top
        /// edge.
        /// </summary>
        private RectTransform CreateSettingsScrollContent(
            Transform parent,
            string name,
            Vector2 viewportPosition,
            Vector2 viewportSize,
            float contentHeight)
        {
            Image viewport = UIFactory.CreatePanel(
                parent,
                name + " Viewport",
                new Color(0f, 0f, 0f, 0.012f),
                new Vector2(0.5f, 0.5f),
                new Vector2(0.5f, 0.5f),
                Vector2.zero,
                Vector2.zero);
            UIFactory.SetCenteredRect(viewport.rectTransform, viewportPosition, viewportSize);
            // The nearly transparent viewport is still a raycast target, so dragging or using the
            // wheel over the gaps between rows scrolls the area. `RectMask2D` clips rows outside
            // the window.
            viewport.raycastTarget = true;
            viewport.gameObject.AddComponent<RectMask2D>();

            ScrollRect scrollRect = viewport.gameObject.AddComponent<ScrollRect>();
            scrollRect.horizontal = false;
            scrollRect.vertical = true;
            // Clamped movement stops the content from being dragged past its top or bottom edge.
            scrollRect.movementType = ScrollRect.MovementType.Clamped;
            scrollRect.inertia = true;
            scrollRect.decelerationRate = 0.12f;
            scrollRect.scrollSensitivity = 38f;

            RectTransform content = UIFactory.CreateRect(
                viewport.transform,
                name + " Content",
                new Vector2(0f, 1f),
                new Vector2(1f, 1f),
                Vector2.zero,
                Vector2.zero);
            // With the pivot and anchors at the top, the content hangs down from the viewport's
            // top edge and starts at the top. The -18 width makes it 18 px narrower than the
            // viewport.
            content.pivot = new Vector2(0.5f, 1f);
            content.anchoredPosition = Vector2.zero;
            content.sizeDelta = new Vector2(-18f, contentHeight);
            scrollRect.content = content;
            scrollRect.viewport = viewport.rectTransform;

            // The track is parented outside the viewport so the mask does not clip it. It sits 12
            // px beyond the viewport's right edge: for the create form, x = -6 + 395 + 12 = 401.
            Image scrollbarTrack = UIFactory.CreatePanel(
                parent,
                name + " Scrollbar",
                new Color32(21, 31, 42, 235),
                new Vector2(0.5f, 0.5f),
                new Vector2(0.5f, 0.5f),
                Vector2.zero,
                Vector2.zero);
            UIFactory.SetCenteredRect(
                scrollbarTrack.rectTransform,
                viewportPosition + new Vector2(viewportSize.x * 0.5f + 12f, 0f),
                new Vector2(12f, viewportSize.y));
            Scrollbar scrollbar = scrollbarTrack.gameObject.AddComponent<Scrollbar>();
            scrollbar.direction = Scrollbar.Direction.BottomToTop;
            // The handle fills a sliding area inset 2 px inside the 12 px track.
            Image handle = UIFactory.CreatePanel(
                UIFactory.CreateRect(
                    scrollbarTrack.transform,
                    "Sliding Area",
                    Vector2.zero,
                    Vector2.one,
                    new Vector2(2f, 2f),
                    new Vector2(-2f, -2f)),
                "Handle",
                new Color32(64, 168, 135, 255),
                Vector2.zero,
                Vector2.one,
                Vector2.zero,
                Vector2.zero);
            handle.raycastTarget = true;
            scrollbar.handleRect = handle.rectTransform;
            scrollbar.targetGraphic = handle;
            // The handle's size is the visible fraction of the content, so 650 / 980 ≈ 0.66. `Max`
            // caps it at 1 when the content is shorter than the viewport.
            scrollbar.size = Mathf.Clamp01(viewportSize.y / Mathf.Max(viewportSize.y, contentHeight));
            // With a bottom-to-top direction, a value of 1 and a normalized position of 1 both
            // mean the top, so the form opens scrolled to its first row.
            scrollbar.value = 1f;
            scrollRect.verticalScrollbar = scrollbar;
            scrollRect.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
            scrollRect.verticalNormalizedPosition = 1f;
            return content;
        }

        /// <summary>
        /// Builds one 780×64 row centred at `y`, which leaves a 4 px gap between rows that are 68
        /// px apart. The centred value text is handed back through `value` for the caller to fill.
        /// </summary>
        private void BuildCreateOptionRow(Transform parent, string label, float y, out Text value, System.Action decrease, System.Action increase, bool useArrows)
        {
            Image row = UIFactory.CreatePanel(
                parent,
                label + " Row",
                new Color(1f, 1f, 1f, 0.050f),
                new Vector2(0.5f, 0.5f),
                new Vector2(0.5f, 0.5f),
                new Vector2(-390f, y - 32f),
                new Vector2(390f, y + 32f));

            Text labelText = UIFactory.CreateText(row.transform, "Label", label, 20, UIFactory.Muted, TextAnchor.MiddleLeft, FontStyle.Bold);
            labelText.rectTransform.offsetMin = new Vector2(22f, 0f);
            // The label starts 22 px in and stops 470 px short of the right edge, leaving that
            // right part of the row for the value and the buttons.
            labelText.rectTransform.offsetMax = new Vector2(-470f, 0f);
            value = UIFactory.CreateText(row.transform, "Value", string.Empty, 22, Color.white, TextAnchor.MiddleCenter, FontStyle.Bold);
            value.rectTransform.offsetMin = new Vector2(305f, 0f);
            // The value occupies x 305 to 620 of the 780 px row. Overflow is allowed, so a long
            // value spills sideways instead of wrapping.
            value.rectTransform.offsetMax = new Vector2(-160f, 0f);
            value.horizontalOverflow = HorizontalWrapMode.Overflow;

            Button minus = UIFactory.CreateButton(row.transform, useArrows ? "◀" : "−", decrease, UIFactory.PanelSoft, new Vector2(54f, 44f));
            RectTransform minusRect = minus.GetComponent<RectTransform>();
            minusRect.anchorMin = new Vector2(1f, 0.5f);
            minusRect.anchorMax = new Vector2(1f, 0.5f);
            minusRect.pivot = new Vector2(1f, 0.5f);
            // Both buttons are anchored to the row's right edge. The plus button spans -66 to -12
            // and the minus button spans -128 to -74, leaving an 8 px gap.
            minusRect.anchoredPosition = new Vector2(-74f, 0f);
            minus.GetComponentInChildren<Text>().fontSize = useArrows ? 24 : 28;

            // Only numeric rows colour the plus button with the accent colour. Arrow rows keep
            // both buttons the same.
            Button plus = UIFactory.CreateButton(row.transform, useArrows ? "▶" : "+", increase, useArrows ? UIFactory.PanelSoft : UIFactory.Accent, new Vector2(54f, 44f));
            RectTransform plusRect = plus.GetComponent<RectTransform>();
            plusRect.anchorMin = new Vector2(1f, 0.5f);
            plusRect.anchorMax = new Vector2(1f, 0.5f);
            plusRect.pivot = new Vector2(1f, 0.5f);
            plusRect.anchoredPosition = new Vector2(-12f, 0f);
            plus.GetComponentInChildren<Text>().fontSize = useArrows ? 24 : 25;
        }

        /// <summary>
        /// Builds the full-screen lobby: a table image with ten seats, header texts, table and team
        /// buttons, and a row of action buttons. It stores these in fields for later updates and
        /// returns the panel hidden.
        /// </summary>
        private GameObject BuildLobby()
        {
            Image panel = UIFactory.CreatePanel(_root, "Online Lobby", new Color(0f, 0f, 0f, 0f), Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            Sprite table = ShowdownVisuals.TableBackground;
            // When `TableBackground` is null, a solid green image of the same size stands in for
            // the table art.
            Image tableImage = UIFactory.CreateSpriteImage(
                panel.transform, "Lobby Table", table,
                table != null ? Color.white : (Color)new Color32(5, 46, 34, 255),
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                Vector2.zero, Vector2.zero, false);
            UIFactory.SetCenteredRect(tableImage.rectTransform, new Vector2(0f, -25f), new Vector2(1690f, 845f));
            // The table and its tint do not catch raycasts, so clicks reach the seats and buttons.
            tableImage.raycastTarget = false;

            Image tableTint = UIFactory.CreatePanel(
                tableImage.transform, "Lobby Tint", new Color(0.01f, 0.12f, 0.09f, 0.24f),
                Vector2.zero, Vector2.one, new Vector2(12f, 12f), new Vector2(-12f, -12f));
            tableTint.raycastTarget = false;

            _lobbyTitle = UIFactory.CreateText(panel.transform, "Title", "ROOM", 31, Color.white, TextAnchor.UpperLeft, FontStyle.Bold);
            _lobbyTitle.rectTransform.offsetMin = new Vector2(115f, 905f);
            _lobbyTitle.rectTransform.offsetMax = new Vector2(-850f, -95f);
            _lobbyDetails = UIFactory.CreateText(panel.transform, "Details", string.Empty, 18, UIFactory.Muted, TextAnchor.UpperLeft, FontStyle.Bold);
            _lobbyDetails.rectTransform.offsetMin = new Vector2(115f, 860f);
            _lobbyDetails.rectTransform.offsetMax = new Vector2(-650f, -138f);
            _lobbyStatus = UIFactory.CreateText(panel.transform, "Status", string.Empty, 21, UIFactory.Accent, TextAnchor.UpperCenter, FontStyle.Bold);
            _lobbyStatus.rectTransform.offsetMin = new Vector2(620f, 905f);
            _lobbyStatus.rectTransform.offsetMax = new Vector2(-620f, -95f);

            // The TABLE button is anchored to the top-right corner. Its label is pushed 42 px
            // right to make room for the drawn table icon.
            _tableSettingsButton = UIFactory.CreateButton(panel.transform, "TABLE", OpenTableSettings, new Color32(25, 92, 72, 255), new Vector2(190f, 52f));
            RectTransform tableButtonRect = _tableSettingsButton.GetComponent<RectTransform>();
            tableButtonRect.anchorMin = new Vector2(1f, 1f);
            tableButtonRect.anchorMax = new Vector2(1f, 1f);
            tableButtonRect.pivot = new Vector2(1f, 1f);
            tableButtonRect.anchoredPosition = new Vector2(-175f, -105f);
            Text tableText = _tableSettingsButton.GetComponentInChildren<Text>();
            tableText.fontSize = 20;
            tableText.rectTransform.offsetMin = new Vector2(42f, 0f);
            CreateTableIcon(_tableSettingsButton.transform);

            _teamButton = UIFactory.CreateButton(panel.transform, "PICK TEAM  ▶", CycleMyTeam, new Color32(48, 84, 130, 255), new Vector2(230f, 46f));
            RectTransform teamButtonRect = _teamButton.GetComponent<RectTransform>();
            teamButtonRect.anchorMin = new Vector2(1f, 1f);
            teamButtonRect.anchorMax = new Vector2(1f, 1f);
            teamButtonRect.pivot = new Vector2(1f, 1f);
            teamButtonRect.anchoredPosition = new Vector2(-175f, -163f);
            // The team button starts hidden and is shown elsewhere.
            _teamButton.gameObject.SetActive(false);
            _lobbySpectatorText = UIFactory.CreateText(panel.transform, "Spectator Count", "◉ 0 WATCHING", 15, UIFactory.Muted, TextAnchor.UpperRight, FontStyle.Bold);
            _lobbySpectatorText.rectTransform.offsetMin = new Vector2(1360f, 850f);
            _lobbySpectatorText.rectTransform.offsetMax = new Vector2(-185f, -140f);

            // The seat map is a child of the table image, so seats move with the table. All ten
            // seats, indices 0 to 9, are built once up front.
            _memberListRoot = UIFactory.CreateRect(tableImage.transform, "Seat Map", Vector2.zero, Vector2.one, new Vector2(25f, 40f), new Vector2(-25f, -25f));
            for (int i = 0; i < 10; i++)
            {
                BuildLobbySeat(_memberListRoot, i);
            }

            _readyButton = UIFactory.CreateButton(panel.transform, "READY UP", ToggleReady, new Color32(52, 111, 187, 255), new Vector2(205f, 56f));
            // The four action buttons share y = -455 and are centred at -390, -145, 100 and 355,
            // which leaves clear gaps between their widths.
            UIFactory.SetCenteredRect(_readyButton.GetComponent<RectTransform>(), new Vector2(-390f, -455f), new Vector2(205f, 56f));
            _readyButtonText = _readyButton.GetComponentInChildren<Text>();
            _startButton = UIFactory.CreateButton(panel.transform, "START", StartMatch, UIFactory.Accent, new Vector2(200f, 56f));
            UIFactory.SetCenteredRect(_startButton.GetComponent<RectTransform>(), new Vector2(-145f, -455f), new Vector2(200f, 56f));
            _forceStartButton = UIFactory.CreateButton(panel.transform, "FORCE START", ForceStartMatch, UIFactory.Gold, new Vector2(225f, 56f));
            UIFactory.SetCenteredRect(_forceStartButton.GetComponent<RectTransform>(), new Vector2(100f, -455f), new Vector2(225f, 56f));
            Button leaveButton = UIFactory.CreateButton(panel.transform, "LEAVE TABLE", LeaveRoom, UIFactory.Danger, new Vector2(220f, 56f));
            UIFactory.SetCenteredRect(leaveButton.GetComponent<RectTransform>(), new Vector2(355f, -455f), new Vector2(220f, 56f));
            // Table settings are built last, after every other lobby element, so they draw over
            // the rest of the lobby.
            BuildTableSettings(panel.transform);
            panel.gameObject.SetActive(false);
            return panel.gameObject;
        }

        /// <summary>
        /// Draws a small white table icon from three flat images: a 30×6 top at (-62, 5) and two
        /// 4×15 legs at x -72 and -52. The loop runs with `side` set to -1 and then 1. None of the
        /// images catch raycasts, so clicks still reach the button.
        /// </summary>
        private void CreateTableIcon(Transform parent)
        {
            Image top = UIFactory.CreateFlatImage(parent, "Table Icon Top", Color.white, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
            UIFactory.SetCenteredRect(top.rectTransform, new Vector2(-62f, 5f), new Vector2(30f, 6f));
            top.raycastTarget = false;
            for (int side = -1; side <= 1; side += 2)
            {
                Image leg = UIFactory.CreateFlatImage(parent, side < 0 ? "Table Icon Left Leg" : "Table Icon Right Leg", Color.white, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
                UIFactory.SetCenteredRect(leg.rectTransform, new Vector2(-62f + side * 10f, -5f), new Vector2(4f, 15f));
                leg.raycastTarget = false;
            }
        }
    }
}
