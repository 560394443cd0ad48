/*
 * Builds and runs the online multiplayer screen as one MonoBehaviour whose state is held in the
 * fields below. Build must run first: it stores the navigation callbacks, gets the account
 * manager, creates the two API clients from its config, builds every sub-screen and overlay under
 * the given root, and only then sets _built and picks the first screen. Until _built is true,
 * OnEnable, Update and account-change events do nothing. After that, Update drives the turn timer
 * every frame, and OnDisable stops all coroutines and resets the busy, browse and quick-play flags
 * so that the next OnEnable starts clean.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Showdown31
{
    public sealed partial class ShowdownOnlinePanel : MonoBehaviour
    {
        private RectTransform _root;
        private Action _backToMain;
        private Action _openSettings;
        private Action _openRanked;
        private ShowdownAccountManager _account;
        private ShowdownOnlineApi _api;
        private ShowdownRankedApi _rankedApi;
        /// <summary>
        /// Set as the last step of Build. It gates the Unity callbacks, which can fire before the
        /// UI exists, for example OnEnable when the component is first added.
        /// </summary>
        private bool _built;
        /// <summary>
        /// Cleared by OnDisable. An operation whose coroutine was stopped by disabling therefore
        /// cannot leave the panel stuck as busy.
        /// </summary>
        private bool _busy;
        private Coroutine _pollRoutine;
        private Coroutine _healthRoutine;
        private OnlineRoomState _room;

        private ShowdownOnlinePanel.BrowserSortField _browserSortField;
        private GameObject _headerRoot;
        private Button _headerSettingsButton;
        private Button _headerBackButton;
        private Text _headerBackButtonText;
        private GameObject _signedOutRoot;
        private GameObject _browserRoot;
        private GameObject _createRoot;
        private GameObject _lobbyRoot;
        private GameObject _matchRoot;
        private Text _globalStatus;
        private Text _browserSummary;
        private RectTransform _roomListRoot;
        private InputField _joinCode;
        private InputField _joinPassword;
        private GameObject _rankedGuestPopup;

        private ShowdownQuickPlaySearchOverlay _quickPlaySearchOverlay;
        /// <summary>
        /// OnDisable sets this to true and hides the search overlay in the same step, so a pending
        /// quick-play search is marked as cancelled when the panel goes away.
        /// </summary>
        private bool _quickPlayCancelRequested;

        private InputField _createName;
        private InputField _createPassword;
        private Text _createVisibilityText;
        private Text _createMaxPlayersText;
        private Text _createLivesText;
        private Text _createDifficultyText;
        private Text _createGameModeText;
        private Text _createTeamSizeText;
        private Text _createTeamAssignmentText;
        private Text _createSpectatorsText;
        private Text _createTeammateCardsText;
        private int _createBotCount;
        private Text _createBotCountText;

        private Text _lobbyTitle;
        private Text _lobbyDetails;
        private Text _lobbyStatus;
        private RectTransform _memberListRoot;
        private Button _readyButton;
        private Text _readyButtonText;
        private Button _addBotButton;
        private Button _removeBotButton;
        private Button _startButton;
        private Button _forceStartButton;
        private Button _tableSettingsButton;
        private Button _teamButton;
        private Text _lobbySpectatorText;
        private Text _matchSpectatorText;
        private GameObject _tableSettingsRoot;
        private InputField _tableRoomNameInput;
        private Text _tableGameModeText;
        private Text _tableTeamSizeText;
        private Text _tableTeamAssignmentText;
        private Text _tableSpectatorsText;
        private Text _tableTeammateCardsText;
        private Text _tableVisibilityText;
        private Text _tableMaxPlayersText;
        private Text _tableLivesText;
        private Text _tableDifficultyText;
        private Text _tableBotCountText;
        private bool _tableShowTeammateCards;

        private Text _matchTitle;
        private Text _matchTurn;
        private Text _matchMessage;
        private RectTransform _matchPlayersRoot;
        private Image _matchOwnHud;
        private Outline _matchOwnTurnGlow;
        private Image[] _matchOwnTurnTimerBars;
        private Image[] _activeTurnTimerBars;
        private Text _matchTimerText;

        private long _turnDeadlineUnix;
        private int _turnTimeoutSeconds;
        private double _serverUnixAtReceipt;
        private float _timerReceiptRealtime;
        private float _turnLocalDeadlineRealtime;
        private long _capturedTurnDeadlineUnix;
        private int _capturedTurnTimeoutSeconds;
        private Text _matchOwnName;
        private Text _matchOwnLives;
        private Text _matchOwnScore;
        private Text _matchOwnStatus;
        private RectTransform _matchHandRoot;
        private Outline _matchHandResultGlow;
        private RectTransform _confettiLayer;
        private Coroutine _confettiRoutine;
        private string _lastConfettiKey;
        private Coroutine _outcomePulseRoutine;
        private string _lastOutcomePulseKey;
        private CardView _matchDeck;
        private CardView _matchDiscard;
        private Text _deckCount;
        private Button _drawButton;
        private Button _takeButton;
        private Button _knockButton;
        private Button _teamTradeButton;
        private GameObject _teamPlayPanel;
        private Text _teamPlayTargetText;
        private Text _teamPlayInstructionText;
        private Button _teamPlayGiveButton;
        private Button _teamPlaySwapButton;
        private Button _teamPlayPrevTargetButton;
        private Button _teamPlayNextTargetButton;
        private bool _teamPlayArmed;
        private Button _nextRoundButton;
        private Button _newGameButton;
        private Button _searchAgainButton;
        private Button _mainMenuButton;
        private GameObject _postMatchActionsRoot;
        private Button _inspectButton;
        private Text _inspectButtonText;
        private Button _leaveTableButton;
        private GameObject _resultPanel;
        private Image _resultPanelImage;
        private Text _resultText;

        private bool _matchActionAnimating;
        private bool _remoteTransitionAnimating;
        private Coroutine _remoteTransitionRoutine;
        private bool _hasMatchSnapshot;
        private string _snapshotRoomCode;
        private int _previousStockCount;
        private string _previousFaceUpCard;
        private int _previousCurrentSeat;
        private string _previousPhase;
        private int _previousRoundNumber;
        private Coroutine _dealAnimationRoutine;
        private bool _dealVisualMaskActive;
        private string _actionSequenceRoomCode;
        private int _lastAnimatedActionSequence;
        /// <summary>
        /// Browse bookkeeping. OnDisable stops _browseRoutine and drops any queued refresh.
        /// HandleAccountChanged clears the success flag, the stored access token and the queue on
        /// sign-out, so a later sign-in does not reuse the previous token's state.
        /// </summary>
        private Coroutine _browseRoutine;
        private bool _browseRefreshQueued;
        private bool _hasSuccessfulBrowse;
        private int _browseFailureCount;
        private float _nextBrowseAllowedRealtime;

        /// <summary>
        /// Returns an empty string rather than null when no room is active, so callers can compare
        /// or display it without a null check.
        /// </summary>
        public string CurrentRoomCode => _room == null ? string.Empty : _room.code;
        public bool HasActiveRoom => _room != null;
        public OnlineRoomState CurrentRoomState => _room;
        /// <summary>
        /// False until the table settings panel has been created, as well as whenever it is hidden.
        /// </summary>
        public bool IsTableSettingsOpen => _tableSettingsRoot != null && _tableSettingsRoot.activeSelf;

        /// <summary>
        /// Does nothing when no room is active, so the settings screen can call it without checking
        /// the room state first.
        /// </summary>
        public void LeaveActiveRoomFromSettings()
        {
            if (_room != null)
            {
                LeaveRoom();
            }
        }

        /// <summary>
        /// Order matters here. The account and API clients are set up before any screen is built,
        /// so the controls created below find them ready. _built is set only after every screen and
        /// overlay exists. ShowCorrectInitialScreen runs last because it switches between the roots
        /// assigned here.
        /// </summary>
        public void Build(RectTransform root, Action backToMain, Action openSettings, Action openRanked)
        {
            _root = root;
            _backToMain = backToMain;
            _openSettings = openSettings;
            _openRanked = openRanked;

            // The config from this shared manager feeds both API clients, so online and ranked
            // requests use the same account settings.
            _account = ShowdownAccountManager.EnsureExists();
            _api = new ShowdownOnlineApi(_account.Config);
            _rankedApi = new ShowdownRankedApi(_account.Config);
            // OnDestroy removes this subscription again, so the manager's event stops referencing
            // a destroyed panel.
            _account.StateChanged += HandleAccountChanged;

            BuildHeader();
            _signedOutRoot = BuildSignedOut();
            _browserRoot = BuildBrowser();
            _createRoot = BuildCreateRoom();
            _lobbyRoot = BuildLobby();
            _matchRoot = BuildMatch();
            _rankedGuestPopup = BuildRankedGuestPopup();
            // Only the quick-play overlay is kept in a field, because OnDisable must hide it and
            // it reports cancellation through CancelQuickPlaySearch. The other overlays are given
            // this panel and are not referenced again here.
            _quickPlaySearchOverlay = gameObject.AddComponent<ShowdownQuickPlaySearchOverlay>();
            _quickPlaySearchOverlay.Build(_root, CancelQuickPlaySearch);
            gameObject.AddComponent<ShowdownRoomCodeOverlay>().Build(_root, this);
            gameObject.AddComponent<ShowdownPlayerReportOverlay>().Build(_root, this);
            gameObject.AddComponent<ShowdownChatOverlay>().Build(_root, this);
            gameObject.AddComponent<ShowdownPostMatchResultsOverlay>().Build(_root, this);
            _built = true;
            ShowCorrectInitialScreen();
        }

        /// <summary>
        /// Picks the screen again on every re-enable, because OnDisable stopped polling and reset
        /// flags, and the account state may have changed while the panel was hidden.
        /// </summary>
        private void OnEnable()
        {
            if (!_built) return;
            ShowCorrectInitialScreen();
        }

        /// <summary>
        /// Runs every frame once built, so the turn timer visuals follow real time rather than
        /// waiting for server updates.
        /// </summary>
        private void Update()
        {
            if (!_built) return;
            UpdateTurnTimerVisuals();
        }

        /// <summary>
        /// Disabling only the component does not stop its coroutines in Unity, so each one is
        /// stopped explicitly. The handles are then set to null so that later null checks do not
        /// see stale routines.
        /// </summary>
        private void OnDisable()
        {
            StopPolling();
            StopDealAnimation();
            StopMatchConfetti();
            StopOutcomePulse();
            if (_browseRoutine != null)
            {
                StopCoroutine(_browseRoutine);
                _browseRoutine = null;
            }
            _browseRefreshQueued = false;
            _busy = false;
            _quickPlayCancelRequested = true;
            _quickPlaySearchOverlay?.Hide();
            if (_healthRoutine != null)
            {
                StopCoroutine(_healthRoutine);
                _healthRoutine = null;
            }
        }

        private void OnDestroy()
        {
            // Guarded because OnDestroy can run without Build ever having been called, in which
            // case _account is still null.
            if (_account != null) _account.StateChanged -= HandleAccountChanged;
        }

        /// <summary>
        /// Events that arrive while the panel is inactive or unbuilt are ignored. OnEnable picks
        /// the screen again when the panel returns, so nothing is lost.
        /// </summary>
        private void HandleAccountChanged()
        {
            if (!isActiveAndEnabled || !_built) return;
            // On sign-out the cached browse state is discarded. The next signed-in session then
            // browses from scratch instead of treating the old results as successful.
            if (!_account.IsSignedIn)
            {
                _hasSuccessfulBrowse = false;
                _lastBrowseAccessToken = string.Empty;
                _browseRefreshQueued = false;
            }
            ShowCorrectInitialScreen();
        }

        /// <summary>
        /// Lays out the header strip from its right and left edges. The title ends 1250 px before
        /// the right edge, and the status text keeps 450 px clear on both sides so it stays centred
        /// between the title and the buttons.
        /// </summary>
        private void BuildHeader()
        {
            Image header = UIFactory.CreatePanel(_root, "Online Header", new Color32(13, 20, 29, 250), new Vector2(0f, 1f), new Vector2(1f, 1f),
                new Vector2(22f, -88f), new Vector2(-22f, -16f));
            _headerRoot = header.gameObject;
            Text title = UIFactory.CreateText(header.transform, "Title", "ONLINE MULTIPLAYER", 31, Color.white,
                TextAnchor.MiddleLeft, FontStyle.Bold);
            title.rectTransform.offsetMin = new Vector2(24f, 0f);
            title.rectTransform.offsetMax = new Vector2(-1250f, 0f);
            _globalStatus = UIFactory.CreateText(header.transform, "Status", string.Empty, 18, UIFactory.Muted,
                TextAnchor.MiddleCenter, FontStyle.Bold);
            _globalStatus.rectTransform.offsetMin = new Vector2(450f, 0f);
            _globalStatus.rectTransform.offsetMax = new Vector2(-450f, 0f);


            // Both buttons are anchored to the header's right edge with the pivot on the right.
            // The back button spans from 158 to 18 px from the edge (140 wide at -18). The
            // settings button, placed at -170 and 54 wide, spans from 224 to 170 px, leaving a 12
            // px gap.
            _headerSettingsButton = UIFactory.CreateButton(header.transform, "⚙", OpenSettings, UIFactory.PanelSoft, new Vector2(54f, 48f));
            RectTransform settingsRect = _headerSettingsButton.GetComponent<RectTransform>();
            settingsRect.anchorMin = new Vector2(1f, 0.5f);
            settingsRect.anchorMax = new Vector2(1f, 0.5f);
            settingsRect.pivot = new Vector2(1f, 0.5f);
            settingsRect.anchoredPosition = new Vector2(-170f, 0f);
            Text settingsText = _headerSettingsButton.GetComponentInChildren<Text>();
            // Only the gear glyph is enlarged, and only if the factory gave the button a child
            // Text.
            if (settingsText != null) settingsText.fontSize = 27;

            _headerBackButton = UIFactory.CreateButton(header.transform, "BACK", BackPressed, UIFactory.PanelSoft, new Vector2(140f, 48f));
            _headerBackButtonText = _headerBackButton.GetComponentInChildren<Text>();
            RectTransform backRect = _headerBackButton.GetComponent<RectTransform>();
            backRect.anchorMin = new Vector2(1f, 0.5f);
            backRect.anchorMax = new Vector2(1f, 0.5f);
            backRect.pivot = new Vector2(1f, 0.5f);
            backRect.anchoredPosition = new Vector2(-18f, 0f);
        }

        /// <summary>
        /// Each text rect is placed by insetting it from the 860 x 500 panel edges. For example,
        /// the title's bottom inset of 375 and top inset of 34 leave a 91 px band at the top (500 -
        /// 375 - 34).
        /// </summary>
        private GameObject BuildSignedOut()
        {
            RectTransform panel = CreateCentredPanel("Online Sign In Required", new Vector2(860f, 500f)).rectTransform;

            Text title = UIFactory.CreateText(panel, "Title", "PLAY ONLINE", 46, Color.white,
                TextAnchor.UpperCenter, FontStyle.Bold);
            title.rectTransform.offsetMin = new Vector2(30f, 375f);
            title.rectTransform.offsetMax = new Vector2(-30f, -34f);

            Text body = UIFactory.CreateText(panel, "Body",
                "Sign in for saved stats and rewards, or create a temporary guest name to test public and private rooms immediately.", 23,
                new Color32(220, 229, 235, 255), TextAnchor.MiddleCenter);
            body.rectTransform.offsetMin = new Vector2(70f, 205f);
            body.rectTransform.offsetMax = new Vector2(-70f, -110f);

            // The null-conditional means this button silently does nothing if no account overlay
            // instance exists.
            Button signIn = UIFactory.CreateButton(panel, "OPEN ACCOUNT", () => ShowdownAccountOverlay.Instance?.OpenAccount(), UIFactory.Accent, new Vector2(330f, 58f));
            UIFactory.SetCenteredRect(signIn.GetComponent<RectTransform>(), new Vector2(0f, -75f), new Vector2(330f, 58f));

            // Only shows a status line and asks the account manager for a guest. This method
            // itself never changes screens.
            Button guest = UIFactory.CreateButton(panel, "PLAY AS GUEST", () => {
                SetGlobalStatus("CREATING TEMPORARY GUEST...");
                _account.PlayAsGuest();
            }, UIFactory.PanelSoft, new Vector2(330f, 54f));
            UIFactory.SetCenteredRect(guest.GetComponent<RectTransform>(), new Vector2(0f, -145f), new Vector2(330f, 54f));

            Text note = UIFactory.CreateText(panel, "Guest Note", "Guest progress, challenges and rewards are not saved.", 16,
                UIFactory.Muted, TextAnchor.LowerCenter);
            note.rectTransform.offsetMin = new Vector2(40f, 20f);
            // Insets of 20 at the bottom and 450 at the top leave a 30 px band along the panel's
            // bottom edge for the guest note.
            note.rectTransform.offsetMax = new Vector2(-40f, -450f);
            return panel.gameObject;
        }

        /// <summary>
        /// The browser is one full-screen artwork image with controls placed over it at fixed
        /// centred positions. If both sprite loads return null, it falls back to a solid dark
        /// colour so the screen is still covered.
        /// </summary>
        private GameObject BuildBrowser()
        {
            Sprite art = ShowdownRankedArt.Load("Lobby Background 1") ?? ShowdownVisuals.LobbyBackground;
            Image artworkRoot = UIFactory.CreateSpriteImage(
                _root,
                "Room Browser Artwork",
                art,
                art != null ? Color.white : new Color32(4, 18, 13, 255),
                Vector2.zero,
                Vector2.one,
                Vector2.zero,
                Vector2.zero,
                false);
            // Lets the artwork catch clicks, so clicks on empty areas stop here instead of
            // reaching UI behind the browser.
            artworkRoot.raycastTarget = true;

            _browserSummary = UIFactory.CreateText(artworkRoot.transform, "Browser Summary", "0 PUBLIC ROOMS  •  SERVER PING -- MS", 14,
                new Color32(139, 213, 151, 255), TextAnchor.MiddleCenter, FontStyle.Bold);
            UIFactory.SetCenteredRect(_browserSummary.rectTransform, new Vector2(0f, 461f),
                new Vector2(610f, 34f));
            _browserSummary.raycastTarget = false;

            // The column header images are decorative and have raycasts turned off. Each sort
            // hotspot below sits on the same centre at a slightly smaller size, takes the clicks,
            // and receives its header image, which UpdateBrowserSortIndicators later uses to mark
            // the active sort column.
            Image roomNameHeader = CreateBrowserArtworkImage(artworkRoot.transform, "Room Name Header Art",
                "Buttons/Room Name 1", new Vector2(-762f, 216f), new Vector2(226f, 76f));
            Image playersHeader = CreateBrowserArtworkImage(artworkRoot.transform, "Players Header Art",
                "Buttons/Players 1", new Vector2(-551f, 216f), new Vector2(226f, 76f));
            Image modeHeader = CreateBrowserArtworkImage(artworkRoot.transform, "Game Mode Header Art",
                "Buttons/Game Mode 1", new Vector2(-332f, 216f), new Vector2(226f, 76f));
            Image privacyHeader = CreateBrowserArtworkImage(artworkRoot.transform, "Privacy Header Art",
                "Buttons/Privacy 1", new Vector2(-113f, 216f), new Vector2(226f, 76f));
            Image pingHeader = CreateBrowserArtworkImage(artworkRoot.transform, "Ping Header Art",
                "Buttons/Ping 1", new Vector2(96f, 216f), new Vector2(204f, 76f));
            CreateBrowserSortHotspot(artworkRoot.transform, "Sort Room Name", BrowserSortField.RoomName,
                new Vector2(-762f, 216f), new Vector2(220f, 52f), roomNameHeader);
            CreateBrowserSortHotspot(artworkRoot.transform, "Sort Players", BrowserSortField.Players,
                new Vector2(-551f, 216f), new Vector2(220f, 52f), playersHeader);
            CreateBrowserSortHotspot(artworkRoot.transform, "Sort Game Mode", BrowserSortField.GameMode,
                new Vector2(-332f, 216f), new Vector2(220f, 52f), modeHeader);
            CreateBrowserSortHotspot(artworkRoot.transform, "Sort Privacy", BrowserSortField.Privacy,
                new Vector2(-113f, 216f), new Vector2(220f, 52f), privacyHeader);
            CreateBrowserSortHotspot(artworkRoot.transform, "Sort Ping", BrowserSortField.Ping,
                new Vector2(96f, 216f), new Vector2(198f, 52f), pingHeader);

            // Room rows stack from the top of a 1115 x 500 area. The layout group forces each row
            // to the full width but keeps its preferred height, so rows do not stretch to fill the
            // space.
            _roomListRoot = UIFactory.CreateRect(artworkRoot.transform, "Artwork Room Rows",
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
            UIFactory.SetCenteredRect(_roomListRoot, new Vector2(-350f, -64f), new Vector2(1115f, 500f));
            VerticalLayoutGroup layout = _roomListRoot.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(8, 8, 8, 8);
            layout.spacing = 7f;
            layout.childAlignment = TextAnchor.UpperCenter;
            layout.childControlWidth = true;
            layout.childForceExpandWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandHeight = false;

            Image joinWindow = UIFactory.CreateSpriteImage(
                artworkRoot.transform,
                "Join By Code Artwork",
                ShowdownRankedArt.Load("Join by Code Window"),
                Color.white,
                new Vector2(0.5f, 0.5f),
                new Vector2(0.5f, 0.5f),
                Vector2.zero,
                Vector2.zero,
                true);
            UIFactory.SetCenteredRect(joinWindow.rectTransform, new Vector2(576f, 150f), new Vector2(705f, 659f));
            joinWindow.preserveAspect = false;
            // The join window frame ignores raycasts so that the inputs and the visibility buttons
            // on top of it receive the clicks.
            joinWindow.raycastTarget = false;
            _joinCode = CreateInput(artworkRoot.transform, "Room Code", "Enter room code...", new Vector2(615f, 225f), false);
            // Room codes are limited to 6 characters and start masked. ForceLabelUpdate redraws
            // the field so the masking applies right away.
            _joinCode.characterLimit = 6;
            _joinCode.contentType = InputField.ContentType.Password;
            _joinCode.ForceLabelUpdate();
            ConfigureBrowserArtworkInput(_joinCode, new Vector2(615f, 225f), new Vector2(402f, 60f));

            GameObject roomCodeEye = new GameObject("Room Code Visibility", typeof(RectTransform), typeof(Image), typeof(Button));
            RectTransform roomCodeEyeRect = roomCodeEye.GetComponent<RectTransform>();
            roomCodeEyeRect.SetParent(artworkRoot.transform, false);
            UIFactory.SetCenteredRect(roomCodeEyeRect, new Vector2(815f, 225f), new Vector2(54f, 54f));
            Image roomCodeEyeImage = roomCodeEye.GetComponent<Image>();
            roomCodeEyeImage.sprite = ShowdownRankedArt.Load("Buttons/Show Button 1");
            roomCodeEyeImage.color = Color.white;
            roomCodeEyeImage.preserveAspect = true;
            roomCodeEyeImage.raycastTarget = true;
            Button roomCodeEyeButton = roomCodeEye.GetComponent<Button>();
            roomCodeEyeButton.targetGraphic = roomCodeEyeImage;
            // Flips the code field between masked and plain text. After unmasking, the button
            // shows the hide sprite, and after masking it shows the show sprite, so the icon
            // always offers the opposite action.
            roomCodeEyeButton.onClick.AddListener(() =>
            {
                ShowdownAudioManager.Instance?.PlayClick();
                bool hidden = _joinCode.contentType == InputField.ContentType.Password;
                _joinCode.contentType = hidden
                    ? InputField.ContentType.Standard
                    : InputField.ContentType.Password;
                _joinCode.ForceLabelUpdate();
                roomCodeEyeImage.sprite = ShowdownRankedArt.Load(hidden
                    ? "Buttons/Hide Button 1"
                    : "Buttons/Show Button 1");
            });

            _joinPassword = CreateInput(artworkRoot.transform, "Room Password", "Enter password (optional)...", new Vector2(615f, 107f), true);
            ConfigureBrowserArtworkInput(_joinPassword, new Vector2(615f, 107f), new Vector2(402f, 60f));

            GameObject passwordEye = new GameObject("Password Visibility", typeof(RectTransform), typeof(Image), typeof(Button));
            RectTransform passwordEyeRect = passwordEye.GetComponent<RectTransform>();
            passwordEyeRect.SetParent(artworkRoot.transform, false);
            UIFactory.SetCenteredRect(passwordEyeRect, new Vector2(817f, 107f), new Vector2(54f, 54f));
            Image passwordEyeImage = passwordEye.GetComponent<Image>();
            passwordEyeImage.sprite = ShowdownRankedArt.Load("Buttons/Show Button 1");
            passwordEyeImage.color = Color.white;
            passwordEyeImage.preserveAspect = true;
            passwordEyeImage.raycastTarget = true;
            Button passwordEyeButton = passwordEye.GetComponent<Button>();
            passwordEyeButton.targetGraphic = passwordEyeImage;
            // Same toggle as for the room code, applied to the password field and its own button.
            passwordEyeButton.onClick.AddListener(() =>
            {
                ShowdownAudioManager.Instance?.PlayClick();
                bool hidden = _joinPassword.contentType == InputField.ContentType.Password;
                _joinPassword.contentType = hidden
                    ? InputField.ContentType.Standard
                    : InputField.ContentType.Password;
                _joinPassword.ForceLabelUpdate();
                passwordEyeImage.sprite = ShowdownRankedArt.Load(hidden
                    ? "Buttons/Hide Button 1"
                    : "Buttons/Show Button 1");
            });

            // An invisible click area over the join button drawn in the artwork, which calls
            // JoinByCode.
            CreateBrowserHotspot(artworkRoot.transform, "Artwork Join Room",
                new Vector2(576f, 5f), new Vector2(585f, 92f), JoinByCode);

            CreateBrowserArtworkButton(artworkRoot.transform, "Quick Play Art", "Buttons/Quick Play Button 1",
                new Vector2(419f, -156f), new Vector2(322f, 193f), QuickPlay);
            CreateBrowserArtworkButton(artworkRoot.transform, "Create Room Art", "Buttons/Create Room Button 1",
                new Vector2(733f, -156f), new Vector2(321f, 192f), ShowCreateScreen);

            CreateBrowserArtworkButton(artworkRoot.transform, "Ranked Art", "Buttons/Ranked Button 1",
                new Vector2(576f, -279f), new Vector2(368f, 184f), OpenRanked);

            Button browserBackButton = CreateBrowserArtworkButton(artworkRoot.transform, "Browser Back Art",
                "Buttons/Back Button 1", new Vector2(797f, 456f), new Vector2(220f, 106f), BackPressed);

            // The refresh control is an invisible area over the artwork near the top of the room
            // list, not a visible button.
            CreateBrowserHotspot(artworkRoot.transform, "Refresh Browser Hotspot",
                new Vector2(-430f, 327f), new Vector2(400f, 70f), RefreshBrowser);

            UpdateBrowserSortIndicators();
            // Unity UI draws and hit-tests later siblings on top. Moving these controls to the end
            // puts them above the artwork and room rows created earlier. Each name must match
            // exactly the name it was given above, because Find returns null on a mismatch and
            // that control then silently keeps its lower position.
            string[] topmostBrowserControls =
            {
                "Quick Play Art", "Create Room Art", "Ranked Art", "Room Code Visibility", "Password Visibility",
                "Artwork Join Room", "Refresh Browser Hotspot", "Sort Room Name", "Sort Players", "Sort Game Mode",
                "Sort Privacy", "Sort Ping"
            };
            foreach (string artworkName in topmostBrowserControls)
            {
                Transform artworkControl = artworkRoot.transform.Find(artworkName);
                if (artworkControl != null) artworkControl.SetAsLastSibling();
            }
            // These go last of all, so the inputs, the visibility buttons and the back button sit
            // above every hotspot moved in the loop.
            _joinCode.transform.SetAsLastSibling();
            _joinPassword.transform.SetAsLastSibling();
            roomCodeEye.transform.SetAsLastSibling();
            passwordEye.transform.SetAsLastSibling();
            browserBackButton.transform.SetAsLastSibling();
            // The browser is built hidden. Whichever screen switch runs later decides when it
            // becomes active.
            artworkRoot.gameObject.SetActive(false);
            return artworkRoot.gameObject;
        }

        /// <summary>
        /// Places an artwork sprite at a centred position and size with raycasts off. Images made
        /// here never take clicks, so any interaction needs a separate hotspot or button on top.
        /// </summary>
        private static Image CreateBrowserArtworkImage(Transform parent, string name, string artPath,
            Vector2 position, Vector2 size)
        {
            Image image = UIFactory.CreateSpriteImage(parent, name, ShowdownRankedArt.Load(artPath),
                Color.white, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                Vector2.zero, Vector2.zero, true);
            UIFactory.SetCenteredRect(image.rectTransform, position, size);
            image.raycastTarget = false;
            return image;
        }
    }
}
