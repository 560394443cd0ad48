/*
 * Runs the whole card-game front end from one MonoBehaviour that creates itself and survives scene
 * loads. At startup it builds its panels in code, and it switches between them through ShowOnly.
 * It runs offline matches against bots on top of GameEngine. Human buttons, clicks and drags start
 * coroutines that first fly a card on screen and then apply the move to the engine; RefreshGame
 * then redraws seats, hand, buttons and turn text and picks up finished rounds. Update polls the
 * engine each frame and starts a bot deal or bot turn when one is due, with _botBusy,
 * _actionAnimating and _modalOpen as the shared flags that keep these steps from overlapping.
 * Local stats are saved as events happen, while a signed-in, non-guest account's profile replaces
 * them for the stats screen and card-back unlocks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace Showdown31
{
    /// <summary>
    /// Order -100 makes this component's Awake, Start and Update run before those of scripts left
    /// at the default order of 0.
    /// </summary>
    [DefaultExecutionOrder(-100)]
    public sealed class ShowdownApp : MonoBehaviour
    {
        /// <summary>
        /// Holds the single live app. Awake sets it, and OnDestroy and ResetRuntimeState clear it.
        /// The static members IsSettingsOpen and OpenOnlineSocialInvite read it and treat null as
        /// "no app yet".
        /// </summary>
        private static ShowdownApp _instance;

        private Canvas _canvas;
        private ShowdownAudioManager _audio;
        private RectTransform _root;

        private GameObject _mainPanel;
        private GameObject _lobbyPanel;
        private GameObject _gamePanel;
        private GameObject _statsPanel;
        private GameObject _rulesPanel;
        private GameObject _settingsPanel;
        private GameObject _onlinePanel;
        private GameObject _rankedPanel;
        private GameObject _cardBackPanel;
        private GameObject _modalBackdrop;
        private RectTransform _modalContent;
        private Image _menuBackgroundImage;
        private Image _tableBackgroundImage;

        /// <summary>
        /// Seat arrays are indexed by position in the engine's Players list. Index 0 is the human,
        /// who is shown in the own-player HUD instead, so slot 0 stays null and only 1 to 7 are
        /// built. _seatCards keeps four mini card backs per seat, one for each card a hand can hold
        /// in the middle of a turn.
        /// </summary>
        private readonly Image[] _seatPanels = new Image[8];
        private readonly Text[] _seatNames = new Text[8];
        private readonly Text[] _seatLives = new Text[8];
        private readonly Text[] _seatStatus = new Text[8];
        private readonly CardView[,] _seatCards = new CardView[8, 4];
        private static readonly Vector2[] OpponentSeatPositions =
        {
            new Vector2(-710f, -175f),
            new Vector2(-710f, 175f),
            new Vector2(-360f, 292f),
            new Vector2(360f, 292f),
            new Vector2(710f, 175f),
            new Vector2(710f, -175f),
            new Vector2(565f, -305f)
        };

        /// <summary>
        /// Lobby values are changed only by the lobby's minus and plus handlers, which hold players
        /// to 2 to 8 and lives to 2 to 5. _botDelay is the number of seconds a bot waits before it
        /// acts; Start loads it from prefs and clamps it to 0.25 to 1.25.
        /// </summary>
        private int _lobbyPlayers = 4;
        private int _lobbyLives = 5;
        private BotDifficulty _difficulty = BotDifficulty.Normal;
        private float _botDelay = 0.65f;
        private bool _showDebugScores;

        private Text _lobbyPlayersText;
        private Text _lobbyLivesText;
        private Text _lobbyDifficultyText;

        /// <summary>
        /// References to text and buttons created by the Build methods. RefreshGame,
        /// RefreshCardBackPanel and ShowToast write into them later, so they are null until
        /// BuildInterface has run.
        /// </summary>
        private Text _topRoundText;
        private Text _topDealerText;
        private Text _turnText;
        private Text _humanScoreText;
        private Text _deckCountText;
        private Text _toastText;
        private Coroutine _toastRoutine;
        private Text _statsText;
        private Text _ownNameText;
        private Text _ownLivesText;
        private Text _ownStatusText;
        private CardView _cardBackPreview;
        private Text _cardBackNameText;
        private Text _cardBackChallengeText;
        private Image _cardBackProgressFill;
        private Text _cardBackProgressText;
        private Text _cardBackSelectText;
        private Button _cardBackSelectButton;
        private Button _leaveOnlineTableButton;
        private Button _dealButton;
        private Button _drawDeckButton;
        private Button _drawDiscardButton;
        private Button _knockButton;
        private CardView _deckView;
        private CardView _discardView;
        private RectTransform _handRoot;
        /// <summary>
        /// Hand card views are destroyed and created again on every RefreshHand, so this list only
        /// ever holds the views for the current hand.
        /// </summary>
        private readonly List<CardView> _handViews = new List<CardView>();

        /// <summary>
        /// Non-null only while an offline match exists. Update, RefreshGame and the Human* handlers
        /// all check it, and ReturnToMainMenu sets it back to null, which stops Update from
        /// scheduling bot work.
        /// </summary>
        private GameEngine _engine;
        private LocalStatsData _stats;
        /// <summary>
        /// _botBusy is true while a bot coroutine waits or acts, so Update won't start a second
        /// one. _actionAnimating is true during a card flight; it blocks human input and bot
        /// scheduling and greys out actions. _modalOpen pauses bot scheduling while a result, help
        /// or confirmation box is up.
        /// </summary>
        private bool _botBusy;
        private bool _modalOpen;
        /// <summary>
        /// Holds the round number of the last RoundResult already recorded and shown. RefreshGame
        /// runs many times per round, and this check lets each result be handled exactly once.
        /// StartOfflineMatch resets it to 0.
        /// </summary>
        private int _handledRoundNumber;
        private int _humanKnockRound = -1;
        /// <summary>
        /// Makes TimesOnHonor count only the first time the human drops to Honor in a match, not on
        /// every refresh.
        /// </summary>
        private bool _humanWasOnHonor;
        /// <summary>
        /// Holds a copy of local stats taken when the match starts, plus the human's best round
        /// score in this match. ShowMatchResult subtracts the copy from the current stats to report
        /// per-match counts.
        /// </summary>
        private LocalStatsData _matchStartStats;
        private int _matchHighestScore;
        /// <summary>
        /// True when settings were opened as an overlay over the table. The flag decides whether
        /// BACK just hides settings or returns to the main menu.
        /// </summary>
        private bool _settingsOverlayFromGame;
        private bool _actionAnimating;
        /// <summary>
        /// Holds the card back being previewed, which can differ from the selected one.
        /// PreviousCardBack and NextCardBack wrap it around the list.
        /// </summary>
        private int _cardBackIndex;
        private DisplaySettingsWidget _displaySettingsWidget;
        private ShowdownOnlinePanel _onlineController;
        private ShowdownRankedPanel _rankedController;
        private ShowdownAccountManager _accountManager;

        /// <summary>
        /// Help and leave-confirmation modals set these so that Escape runs CloseSimpleModal. Round
        /// and match results clear them, so Escape does nothing while those are shown.
        /// </summary>
        private bool _escapeClosesModal;
        private Action _escapeModalAction;

        /// <summary>
        /// Returns false when the app or its settings panel doesn't exist yet, so callers never
        /// need a null check.
        /// </summary>
        public static bool IsSettingsOpen
        {
            get
            {
                return _instance != null &&
                       _instance._settingsPanel != null &&
                       _instance._settingsPanel.activeSelf;
            }
        }

        /// <summary>
        /// Returns false until the online panel and its controller have been built. Otherwise it
        /// shows the online panel through ShowOnly, which hides every other panel, and only then
        /// passes the code and token to the controller.
        /// </summary>
        public static bool OpenOnlineSocialInvite(string code, string inviteToken)
        {
            if (_instance == null ||
                _instance._onlinePanel == null ||
                _instance._onlineController == null)
            {
                return false;
            }

            _instance.ShowOnly(_instance._onlinePanel);
            _instance._onlineController.JoinRoomFromSocial(code, inviteToken);
            return true;
        }
        /// <summary>
        /// StartOfflineMatch picks bot names by (index - 1) % 7. Because an 8-player table has at
        /// most 7 bots, every bot at a table gets a different name.
        /// </summary>
        private static readonly string[] BotNames =
        {
            "Card Shark",
            "Lucky Luna",
            "Ace",
            "Dealer Dan",
            "Velvet",
            "Rook",
            "Moxie"
        };

        /// <summary>
        /// Runs at the very start of each play session, before any scene loads, so the static
        /// reference never carries over from an earlier session.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetRuntimeState()
        {
            _instance = null;
        }

        /// <summary>
        /// No scene holds the app, so it creates itself after the first scene loads, unless one
        /// already exists.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Create()
        {
            if (FindAnyObjectByType<ShowdownApp>() != null) return;
            // AddComponent runs Awake straight away, and Awake registers the singleton and marks
            // the object to survive scene loads.
            new GameObject("31 SHOWDOWN - App").AddComponent<ShowdownApp>();
        }

        /// <summary>
        /// Awake keeps the first instance and throws away any later copy. A copy is destroyed with
        /// its whole GameObject and returns before touching the static, so the original stays
        /// registered.
        /// </summary>
        private void Awake()
        {
            if (_instance != null && _instance != this)
            {
                Destroy(gameObject);
                return;
            }

            _instance = this;
            // The app holds all UI and match state, so it must outlive scene loads.
            DontDestroyOnLoad(gameObject);
        }
        /// <summary>
        /// Unsubscribes so the account manager no longer calls back into a destroyed app. The
        /// static is cleared only when this object is the registered one, so destroying a rejected
        /// duplicate leaves the real app in place.
        /// </summary>
        private void OnDestroy()
        {
            if (_accountManager != null)
            {
                _accountManager.StateChanged -= HandleAccountStatsChanged;
            }

            if (_instance == this)
            {
                _instance = null;
            }
        }

        /// <summary>
        /// Start's order matters. Stats and the two gameplay prefs are loaded first because
        /// BuildSettingsPanel shows them when it is built. Audio comes next because the settings
        /// panel reads its clip counts and volumes. ShowdownVisuals.Reload comes before
        /// BuildInterface because the backdrop and the table read their sprites while they are
        /// built.
        /// </summary>
        private void Start()
        {
            // runInBackground keeps Update and coroutines running while the window is unfocused,
            // so bot turns and animations carry on.
            Application.runInBackground = true;
            _stats = LocalStats.Load();
            // Worked values: a missing pref gives 0.65, a stored 2.0 becomes 1.25, and a stored
            // 0.1 becomes 0.25.
            _botDelay = Mathf.Clamp(PlayerPrefs.GetFloat("Showdown31.BotTurnDelay", 0.65f), 0.25f, 1.25f);
            // Any stored value other than 0 turns bot scores on.
            _showDebugScores = PlayerPrefs.GetInt("Showdown31.ShowBotScores", 0) != 0;

            _audio = ShowdownAudioManager.EnsureExists();
            BindAccountManager();
            EnsureCamera();
            ShowdownVisuals.Reload();
            BuildInterface();
            // Swaps a selected card back that the current progress has not unlocked for a fallback
            // before the player sees any card.
            EnsureSelectedCardBackIsUnlocked();
            // The reset waits one frame; see ResetToMainMenuAfterBuild.
            StartCoroutine(ResetToMainMenuAfterBuild());
            _audio.PlayMusic(MusicContext.Menu);
        }
        /// <summary>
        /// Binds to the manager singleton, creating one if none exists. When the same manager is
        /// already bound it returns early, so HandleAccountStatsChanged is never subscribed twice.
        /// Moving to a new manager first unsubscribes from the old one.
        /// </summary>
        private void BindAccountManager()
        {
            var manager = ShowdownAccountManager.Instance ?? ShowdownAccountManager.EnsureExists();
            if (_accountManager == manager)
            {
                return;
            }

            if (_accountManager != null)
            {
                _accountManager.StateChanged -= HandleAccountStatsChanged;
            }

            _accountManager = manager;

            if (_accountManager != null)
            {
                _accountManager.StateChanged += HandleAccountStatsChanged;
            }
        }

        /// <summary>
        /// Rebinds whenever the manager singleton is missing or differs from the bound one, for
        /// example after it was recreated. The result can still be null if binding produced no
        /// manager.
        /// </summary>
        private ShowdownAccountManager ResolveAccountManager()
        {
            var instance = ShowdownAccountManager.Instance;
            if (instance == null || instance != _accountManager)
            {
                BindAccountManager();
            }

            return _accountManager;
        }
        /// <summary>
        /// Gives a profile only for a signed-in, non-guest account. Signed-out and guest players
        /// get null, so callers fall back to local stats.
        /// </summary>
        private ShowdownAccountProfile GetSignedInProfile()
        {
            ShowdownAccountManager manager = ResolveAccountManager();
            if (manager == null || !manager.IsSignedIn || manager.IsGuest)
            {
                return null;
            }

            return manager.Profile;
        }

        /// <summary>
        /// Handles the account manager's StateChanged event. Only panels that have already been
        /// built are refreshed. The selected card back is checked again first, because new account
        /// stats can make it count as locked or unlocked.
        /// </summary>
        private void HandleAccountStatsChanged()
        {
            if (_statsText != null)
            {
                RefreshStatsPanel();
            }

            if (_cardBackPreview != null)
            {
                EnsureSelectedCardBackIsUnlocked();
                RefreshCardBackPanel();
            }
        }
        /// <summary>
        /// For a signed-in account this builds a fresh LocalStatsData from the profile on every
        /// call, and the saved local stats are neither read nor changed. Otherwise it returns the
        /// loaded local stats, or an empty set if Start has not loaded them yet. Both the stats
        /// screen and card-back unlocks use this value.
        /// </summary>
        private LocalStatsData GetProgressStats()
        {
            ShowdownAccountProfile profile = GetSignedInProfile();
            if (profile == null)
            {
                return _stats ?? new LocalStatsData();
            }

            // Only these eight counters carry over. Rank points are read straight from the profile
            // in BuildStatsText.
            return new LocalStatsData
            {
                MatchesPlayed = profile.matches_played,
                MatchesWon = profile.matches_won,
                RoundsPlayed = profile.rounds_played,
                PerfectThirtyOnes = profile.perfect_thirty_ones,
                Knocks = profile.knocks,
                SuccessfulKnocks = profile.successful_knocks,
                TimesOnHonor = profile.times_on_honor,
                HighestScore = profile.highest_score
            };
        }

        /// <summary>
        /// Puts the app into a known main-menu state one frame after building. It clears the
        /// interaction flags and the modal, drops any UI selection, and shows the main panel
        /// whatever the build step left active.
        /// </summary>
        private IEnumerator ResetToMainMenuAfterBuild()
        {
            // Yield one frame first so the newly-created UI can initialize cleanly.
            yield return null;

            _settingsOverlayFromGame = false;
            _modalOpen = false;
            _actionAnimating = false;
            _botBusy = false;

            if (_modalBackdrop != null)
            {
                _modalBackdrop.SetActive(false);
            }

            if (EventSystem.current != null)
            {
                // Clearing the EventSystem selection stops a button built during startup from
                // showing as selected on the menu.
                EventSystem.current.SetSelectedGameObject(null);
            }

            // Picks up sprites that have loaded since the backdrop was created.
            RefreshBackgroundSprites();
            ShowOnly(_mainPanel);

            if (_mainPanel != null)
            {
                // Canvas children draw in hierarchy order, so making the menu the last sibling
                // draws it above the other panels.
                _mainPanel.transform.SetAsLastSibling();
            }

            // Applies pending layout now instead of waiting for the end of the frame, so the first
            // visible frame is already laid out.
            Canvas.ForceUpdateCanvases();
        }

        /// <summary>
        /// Escape is handled first and ends the frame's work. Bot work is started only when an
        /// offline match is shown and nothing is waiting, moving or open. StartCoroutine runs a
        /// routine up to its first yield at once, and both bot routines set _botBusy before that
        /// yield, so the next frame's Update sees the flag and does not start a second copy.
        /// </summary>
        private void Update()
        {
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                HandleEscapeKey();
                return;
            }

            if (_engine == null || _gamePanel == null || !_gamePanel.activeSelf || _botBusy || _actionAnimating || _modalOpen)
            {
                return;
            }

            // RoundOver counts as a dealing phase. It is only reached here once the round modal
            // has been closed, because _modalOpen blocks this path while results are shown.
            if ((_engine.Phase == GamePhase.Dealing || _engine.Phase == GamePhase.RoundOver) && _engine.Dealer != null && _engine.Dealer.IsBot)
            {
                StartCoroutine(BotDealRoutine());
                return;
            }

            // Passes the bot's id so the routine can give up if the turn has moved on by the time
            // its delay ends.
            if ((_engine.Phase == GamePhase.Playing || _engine.Phase == GamePhase.FinalTurns) && _engine.CurrentPlayer != null && _engine.CurrentPlayer.IsBot)
            {
                StartCoroutine(BotTurnRoutine(_engine.CurrentPlayer.Id));
            }
        }

        /// <summary>
        /// Escape is handled in priority order: an open modal, the account overlay, settings, the
        /// game table (where Escape opens settings), the ranked panel, the online panel, and
        /// finally the main menu, where it does nothing. Any other panel (lobby, stats, rules, card
        /// backs) returns to the main menu.
        /// </summary>
        private void HandleEscapeKey()
        {
            if (_modalOpen)
            {
                // Round and match result modals leave _escapeClosesModal false, so Escape is
                // ignored there and the player has to press a button.
                if (!_escapeClosesModal)
                {
                    return;
                }

                // The handler is copied and cleared before it runs, so an action that opens
                // another modal can install its own handler without that handler being wiped
                // afterwards.
                Action action = _escapeModalAction;
                _escapeClosesModal = false;
                _escapeModalAction = null;
                action?.Invoke();
                return;
            }

            if (ShowdownAccountOverlay.Instance != null && ShowdownAccountOverlay.Instance.IsOpen)
            {
                ShowdownAccountOverlay.Instance.CloseAccount();
                return;
            }

            if (_settingsPanel != null && _settingsPanel.activeSelf)
            {
                CloseSettingsPanel();
                return;
            }

            if (_gamePanel != null && _gamePanel.activeSelf)
            {
                OpenSettingsOverlay();
                return;
            }

            if (_rankedPanel != null && _rankedPanel.activeSelf)
            {
                _rankedController?.HandleEscape();
                return;
            }

            if (_onlinePanel != null && _onlinePanel.activeSelf)
            {
                _onlineController?.HandleEscape();
                return;
            }

            if (_mainPanel != null && _mainPanel.activeSelf)
            {
                return;
            }

            ShowOnly(_mainPanel);
        }
        /// <summary>
        /// A camera is only created when the scene has none. It is orthographic, clears to a solid
        /// dark colour, and comes with an AudioListener so that sound is heard. The MainCamera tag
        /// lets Camera.main find it.
        /// </summary>
        private void EnsureCamera()
        {
            if (UnityEngine.Object.FindAnyObjectByType<Camera>() != null)
            {
                return;
            }

            GameObject cameraObject = new GameObject("Showdown Camera", typeof(Camera), typeof(AudioListener));
            Camera camera = cameraObject.GetComponent<Camera>();
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = new Color32(4, 9, 15, 255);
            camera.orthographic = true;
            camera.nearClipPlane = 0.01f;
            camera.farClipPlane = 100f;
            camera.depth = -10f;
            camera.transform.position = new Vector3(0f, 0f, -10f);
            camera.tag = "MainCamera";
        }

        /// <summary>
        /// Sibling order follows creation order, and later siblings draw on top. The backdrop comes
        /// first so it sits behind everything, and the modal and toast come after all panels so
        /// they cover them. The stats and rules bodies are built from their text builders right
        /// here, once.
        /// </summary>
        private void BuildInterface()
        {
            UIFactory.EnsureEventSystem();
            _canvas = UIFactory.CreateCanvas();

            _root = _canvas.GetComponent<RectTransform>();
            BuildBackdrop();

            _mainPanel = BuildMainMenu();
            _lobbyPanel = BuildLobby();
            _gamePanel = BuildGameTable();
            // The stats body is stored in _statsText by BuildInfoPanel because of its "STATS"
            // title; RefreshStatsPanel rewrites it later.
            _statsPanel = BuildInfoPanel("STATS", BuildStatsText, RefreshStatsPanel);
            _rulesPanel = BuildInfoPanel("HOW TO PLAY", BuildRulesText, null);
            _settingsPanel = BuildSettingsPanel();
            _cardBackPanel = BuildCardBackPanel();
            _onlinePanel = BuildOnlinePanel();
            _rankedPanel = BuildRankedPanel();
            BuildModal();
            BuildToast();
            ShowdownJukeboxWidget.Create(_root);

            // ShowOnly runs before the backdrop is hidden, because ShowOnly only toggles the panel
            // list and does not touch the modal.
            ShowOnly(_mainPanel);
            if (_modalBackdrop != null)
            {
                _modalBackdrop.SetActive(false);
            }
        }

        /// <summary>
        /// Layers the backdrop at fixed sibling slots: gradient at 0, menu sprite at 1, table
        /// sprite at 2 and a full-screen tint at 3. All panels are created afterwards and draw
        /// above them. raycastTarget is off on each image so clicks pass through to the panels.
        /// </summary>
        private void BuildBackdrop()
        {
            Component gradient = UIFactory.CreateGradientBackground(_root);
            gradient.transform.SetSiblingIndex(0);

            _menuBackgroundImage = UIFactory.CreateSpriteImage(_root, "Menu Background", ShowdownVisuals.MainMenuBackground, Color.white);
            _menuBackgroundImage.raycastTarget = false;
            // The menu image is shown only when a sprite was found; otherwise the gradient shows
            // through.
            _menuBackgroundImage.gameObject.SetActive(_menuBackgroundImage.sprite != null);

            _tableBackgroundImage = UIFactory.CreateSpriteImage(_root, "In Game Background", ShowdownVisuals.TableBackground, Color.white);
            _tableBackgroundImage.raycastTarget = false;
            _tableBackgroundImage.gameObject.SetActive(false);

            // The tint is a fixed 34%-alpha dark teal that covers the whole canvas.
            Image tint = UIFactory.CreateFlatImage(_root, "Background Tint", new Color(0f, 0.025f, 0.03f, 0.34f), Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            tint.raycastTarget = false;

            _menuBackgroundImage.transform.SetSiblingIndex(1);
            _tableBackgroundImage.transform.SetSiblingIndex(2);
            tint.transform.SetSiblingIndex(3);
        }

        /// <summary>
        /// The menu has no online room, so the leave-table button is hidden, and settings replace
        /// the menu through ShowOnly.
        /// </summary>
        private void OpenSettingsFromMenu()
        {
            _settingsOverlayFromGame = false;
            if (_leaveOnlineTableButton != null)
            {
                _leaveOnlineTableButton.gameObject.SetActive(false);
            }
            ShowOnly(_settingsPanel);
        }

        /// <summary>
        /// Settings open on top of the table without ShowOnly, so the game panel stays active
        /// underneath. Update's bot check does not look at the settings panel. The leave-table
        /// button is shown only when the online controller reports an active room. Animations are
        /// cleared and _actionAnimating reset so a move cut short does not leave input locked.
        /// </summary>
        private void OpenSettingsOverlay()
        {
            CardMotionAnimator.ClearAll();
            _actionAnimating = false;
            _settingsOverlayFromGame = true;
            if (_leaveOnlineTableButton != null)
            {
                _leaveOnlineTableButton.gameObject.SetActive(_onlineController != null && _onlineController.HasActiveRoom);
            }
            _settingsPanel.SetActive(true);
            _settingsPanel.transform.SetAsLastSibling();
        }

        /// <summary>
        /// When settings were opened over the table, closing only hides them and play resumes. When
        /// they were opened from the menu, closing returns to the main menu.
        /// </summary>
        private void CloseSettingsPanel()
        {
            if (_settingsOverlayFromGame)
            {
                _settingsPanel.SetActive(false);
                _settingsOverlayFromGame = false;
                return;
            }

            ShowOnly(_mainPanel);
        }

        /// <summary>
        /// Hides settings before asking the online controller to leave, so the settings panel is no
        /// longer showing once the controller changes screens.
        /// </summary>
        private void LeaveOnlineTableFromSettings()
        {
            _settingsPanel.SetActive(false);
            _settingsOverlayFromGame = false;
            _onlineController?.LeaveActiveRoomFromSettings();
        }

        /// <summary>
        /// The full-screen holder is transparent and ignores raycasts, so only the menu box takes
        /// input. The vertical layout controls and expands button widths but leaves each button's
        /// height at the size passed in. The quit label depends on ShowdownMobileLayout.Enabled.
        /// </summary>
        private GameObject BuildMainMenu()
        {
            Image panel = UIFactory.CreatePanel(_root, "Main Menu", new Color(0f, 0f, 0f, 0f), Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            panel.raycastTarget = false;

            Image menuBox = UIFactory.CreatePanel(panel.transform, "Menu Box", new Color32(18, 25, 34, 218), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(-255f, -505f), new Vector2(255f, 125f));
            VerticalLayoutGroup layout = menuBox.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(35, 35, 28, 28);
            layout.spacing = 11f;
            layout.childAlignment = TextAnchor.UpperCenter;
            layout.childControlWidth = true;
            layout.childForceExpandWidth = true;
            layout.childControlHeight = false;

            UIFactory.CreateButton(menuBox.transform, "PLAY WITH BOTS", ShowLobby, UIFactory.Accent, new Vector2(440f, 60f));
            UIFactory.CreateButton(menuBox.transform, "ONLINE MULTIPLAYER", delegate { ShowOnly(_onlinePanel); }, new Color32(51, 99, 164, 255), new Vector2(440f, 58f));
            UIFactory.CreateButton(menuBox.transform, "CARD BACKS & REWARDS", OpenCardBackRewards, new Color32(111, 75, 155, 255), new Vector2(440f, 54f));
            UIFactory.CreateButton(menuBox.transform, "HOW TO PLAY", delegate { ShowOnly(_rulesPanel); }, UIFactory.PanelSoft, new Vector2(440f, 52f));
            UIFactory.CreateButton(menuBox.transform, "STATS", OpenStatsPanel, UIFactory.PanelSoft, new Vector2(440f, 52f));
            UIFactory.CreateButton(menuBox.transform, "SETTINGS", OpenSettingsFromMenu, UIFactory.PanelSoft, new Vector2(440f, 52f));
            UIFactory.CreateButton(
              menuBox.transform,
              ShowdownMobileLayout.Enabled ? "QUIT GAME" : "QUIT TO DESKTOP",
              QuitGame,
              UIFactory.Danger,
              new Vector2(440f, 52f));

            return panel.gameObject;
        }

        /// <summary>
        /// The offline lobby has three rows (players, lives, difficulty) on a shared box at y 165,
        /// 35 and -95, a note, and BACK and START MATCH buttons. RefreshLobbyValues fills the value
        /// texts.
        /// </summary>
        private GameObject BuildLobby()
        {
            Image panel = UIFactory.CreatePanel(_root, "Offline Lobby", new Color(0f, 0f, 0f, 0f), Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            UIFactory.CreatePanel(panel.transform, "Offline Frame", new Color(0.01f, 0.18f, 0.13f, 0.86f), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(-700f, -440f), new Vector2(700f, 440f));

            RectTransform titleRect = UIFactory.CreateText(panel.transform, "Title", "OFFLINE TABLE", 58, Color.white, TextAnchor.MiddleCenter, FontStyle.Bold).rectTransform;
            UIFactory.SetCenteredRect(titleRect, new Vector2(0f, 390f), new Vector2(820f, 86f));

            RectTransform subtitleRect = UIFactory.CreateText(panel.transform, "Subtitle", "YOU + HOST-CONTROLLED BOTS", 20, UIFactory.Muted, TextAnchor.MiddleCenter, FontStyle.Bold).rectTransform;
            UIFactory.SetCenteredRect(subtitleRect, new Vector2(0f, 342f), new Vector2(820f, 36f));

            Image box = UIFactory.CreatePanel(panel.transform, "Lobby Box", UIFactory.Panel, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(-520f, -260f), new Vector2(520f, 285f));

            CreateLobbyRow(
                box.transform,
                165f,
                "TOTAL PLAYERS",
                "TOTAL PLAYERS",
                "Sets the total table size from 2 to 8. You count as one player and every remaining seat is filled by a bot in Offline mode.",
                out _lobbyPlayersText,
                delegate
                {
                    // For example, pressing minus at 2 players leaves it at 2.
                    _lobbyPlayers = Mathf.Max(2, _lobbyPlayers - 1);
                    RefreshLobbyValues();
                },
                delegate
                {
                    // Pressing plus at 8 leaves it at 8, which matches the seven opponent seats
                    // built in BuildSeats.
                    _lobbyPlayers = Mathf.Min(8, _lobbyPlayers + 1);
                    RefreshLobbyValues();
                });

            CreateLobbyRow(
                box.transform,
                35f,
                "STARTING LIVES",
                "STARTING LIVES",
                "Sets each player's total lives. The default is five total: four heart lives followed by the final H for Honor. Losing while only H remains eliminates that player.",
                out _lobbyLivesText,
                delegate
                {
                    // Lives never go below 2, so a player always starts with at least one heart
                    // plus Honor.
                    _lobbyLives = Mathf.Max(2, _lobbyLives - 1);
                    RefreshLobbyValues();
                },
                delegate
                {
                    // 5 is the top, shown as four hearts plus H.
                    _lobbyLives = Mathf.Min(5, _lobbyLives + 1);
                    RefreshLobbyValues();
                });

            CreateLobbyRow(
                box.transform,
                -95f,
                "BOT DIFFICULTY",
                "BOT DIFFICULTY",
                "EASY accepts smaller improvements and knocks earlier. NORMAL uses balanced choices. HARD requires stronger improvements and usually waits for a higher hand before knocking.",
                out _lobbyDifficultyText,
                PreviousDifficulty,
                NextDifficulty);

            RectTransform noteRect = UIFactory.CreateText(box.transform, "Note", "Default: 4 hearts + H for Honor. Players at zero lives spectate the rest of the match.", 17, UIFactory.Muted, TextAnchor.MiddleCenter, FontStyle.Normal).rectTransform;
            UIFactory.SetCenteredRect(noteRect, new Vector2(0f, -225f), new Vector2(900f, 42f));

            // The layout places the two buttons side by side but keeps their given sizes, because
            // it does not control width or height.
            RectTransform buttonRow = UIFactory.CreateRect(panel.transform, "Bottom Buttons", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
            UIFactory.SetCenteredRect(buttonRow, new Vector2(0f, -382f), new Vector2(820f, 74f));
            HorizontalLayoutGroup layout = buttonRow.gameObject.AddComponent<HorizontalLayoutGroup>();
            layout.spacing = 20f;
            layout.childAlignment = TextAnchor.MiddleCenter;
            layout.childControlWidth = false;
            layout.childControlHeight = false;

            UIFactory.CreateButton(buttonRow, "BACK", delegate { ShowOnly(_mainPanel); }, UIFactory.PanelSoft, new Vector2(240f, 62f));
            UIFactory.CreateButton(buttonRow, "START MATCH", StartOfflineMatch, UIFactory.Accent, new Vector2(420f, 62f));

            // Fills the value texts once so the lobby never shows empty boxes.
            RefreshLobbyValues();
            return panel.gameObject;
        }
        /// <summary>
        /// Builds one 910 x 96 row centred at height y, with from left to right the label, a "?"
        /// help button, minus, the value box and plus. The value text is returned through the out
        /// parameter so the caller can keep it in a field. minus and plus run on click and are
        /// expected to call RefreshLobbyValues.
        /// </summary>
        private void CreateLobbyRow(Transform parent, float y, string label, string helpTitle, string helpBody, out Text valueText, Action minus, Action plus)
        {
            Image row = UIFactory.CreatePanel(parent, label + " Row", new Color(1f, 1f, 1f, 0.060f), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(-455f, y - 48f), new Vector2(455f, y + 48f));

            Text labelText = UIFactory.CreateText(row.transform, "Label", label, 21, UIFactory.Muted, TextAnchor.MiddleLeft, FontStyle.Bold);
            labelText.rectTransform.offsetMin = new Vector2(28f, 0f);
            labelText.rectTransform.offsetMax = new Vector2(-535f, 0f);

            // The help button captures this row's title and body, so each row opens its own
            // explanation.
            Button infoButton = UIFactory.CreateButton(row.transform, "?", delegate { ShowHelpModal(helpTitle, helpBody); }, new Color32(42, 58, 76, 255), new Vector2(42f, 42f));
            RectTransform infoRect = infoButton.GetComponent<RectTransform>();
            UIFactory.SetCenteredRect(infoRect, new Vector2(-78f, 0f), new Vector2(42f, 42f));
            Text infoText = infoButton.GetComponentInChildren<Text>();
            if (infoText != null)
            {
                infoText.fontSize = 21;
            }

            // The label is the Unicode minus sign, not a hyphen.
            Button minusButton = UIFactory.CreateButton(row.transform, "−", minus, UIFactory.PanelSoft, new Vector2(56f, 52f));
            RectTransform minusRect = minusButton.GetComponent<RectTransform>();
            UIFactory.SetCenteredRect(minusRect, new Vector2(42f, 0f), new Vector2(56f, 52f));

            Image valuePanel = UIFactory.CreatePanel(row.transform, "Value Box", new Color(0f, 0f, 0f, 0.300f), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(88f, -28f), new Vector2(342f, 28f));
            valueText = UIFactory.CreateText(valuePanel.transform, "Text", string.Empty, 22, Color.white, TextAnchor.MiddleCenter, FontStyle.Bold);
            // Best fit shrinks long values down to 16 points so they stay inside the 254-wide box.
            valueText.resizeTextForBestFit = true;
            valueText.resizeTextMinSize = 16;
            valueText.resizeTextMaxSize = 22;

            Button plusButton = UIFactory.CreateButton(row.transform, "+", plus, UIFactory.PanelSoft, new Vector2(56f, 52f));
            RectTransform plusRect = plusButton.GetComponent<RectTransform>();
            UIFactory.SetCenteredRect(plusRect, new Vector2(402f, 0f), new Vector2(56f, 52f));
        }

        /// <summary>
        /// Escape and CLOSE both run CloseSimpleModal. ClearModal resets the content to its default
        /// 1120 x 780, so the resize to 820 x 470 has to come after it.
        /// </summary>
        private void ShowHelpModal(string titleText, string bodyText)
        {
            _modalOpen = true;
            _escapeClosesModal = true;
            _escapeModalAction = CloseSimpleModal;

            ClearModal();
            UIFactory.SetCenteredRect(_modalContent, Vector2.zero, new Vector2(820f, 470f));

            Text title = UIFactory.CreateText(_modalContent, "Help Title", titleText, 40, Color.white, TextAnchor.UpperCenter, FontStyle.Bold);
            title.rectTransform.offsetMin = new Vector2(35f, 375f);
            title.rectTransform.offsetMax = new Vector2(-35f, -32f);

            Text body = UIFactory.CreateText(_modalContent, "Help Body", bodyText, 22, new Color32(222, 229, 237, 255), TextAnchor.MiddleCenter, FontStyle.Normal);
            body.rectTransform.offsetMin = new Vector2(65f, 105f);
            body.rectTransform.offsetMax = new Vector2(-65f, -110f);

            Button close = UIFactory.CreateButton(_modalContent, "CLOSE", CloseSimpleModal, UIFactory.Accent, new Vector2(260f, 56f));
            RectTransform closeRect = close.GetComponent<RectTransform>();
            closeRect.anchorMin = new Vector2(0.5f, 0f);
            closeRect.anchorMax = new Vector2(0.5f, 0f);
            closeRect.pivot = new Vector2(0.5f, 0f);
            closeRect.anchoredPosition = new Vector2(0f, 22f);

            _modalBackdrop.SetActive(true);
        }

        /// <summary>
        /// Only hides the modal and clears the flags. It does not refresh the game, so it suits
        /// help and the leave confirmation, which don't change match state.
        /// </summary>
        private void CloseSimpleModal()
        {
            _modalBackdrop.SetActive(false);
            _modalOpen = false;
            _escapeClosesModal = false;
            _escapeModalAction = null;
        }

        /// <summary>
        /// Builds the in-game screen. Seats and centre piles go under the felt table, while the
        /// hand, action bar and own HUD go under the outer panel, so they draw above the table. The
        /// panel starts hidden until StartOfflineMatch shows it.
        /// </summary>
        private GameObject BuildGameTable()
        {
            Image panel = UIFactory.CreatePanel(_root, "Game Table", new Color(0f, 0f, 0f, 0f), Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);

            Image table = UIFactory.CreatePanel(panel.transform, "Full Screen Table", new Color(0.010f, 0.100f, 0.080f, 1.000f), Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            // The custom table sprite is held in a local here, not in _tableBackgroundImage, so
            // RefreshBackgroundSprites does not update it after a reload.
            if (ShowdownVisuals.TableBackground != null)
            {
                Image custom = UIFactory.CreateSpriteImage(table.transform, "User In-Game Background", ShowdownVisuals.TableBackground, Color.white);
                custom.raycastTarget = false;
            }
            Image feltOverlay = UIFactory.CreatePanel(table.transform, "Felt Overlay", new Color(0.010f, 0.160f, 0.120f, 0.300f), Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            feltOverlay.raycastTarget = false;

            // The top bar stretches across the top edge, inset 20 on each side and 74 tall. The
            // texts inside are placed by trimming their offsets from the bar's left and right
            // edges.
            Image topBar = UIFactory.CreatePanel(panel.transform, "Top Bar", new Color32(14, 20, 29, 252), new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(20f, -90f), new Vector2(-20f, -16f));
            Text logo = UIFactory.CreateText(topBar.transform, "Game Logo", "<b>31 SHOWDOWN</b>", 29, Color.white, TextAnchor.MiddleLeft, FontStyle.Bold);
            logo.rectTransform.offsetMin = new Vector2(25f, 0f);
            logo.rectTransform.offsetMax = new Vector2(-1450f, 0f);

            _topRoundText = UIFactory.CreateText(topBar.transform, "Round", "ROUND 1", 21, UIFactory.Muted, TextAnchor.MiddleCenter, FontStyle.Bold);
            _topRoundText.rectTransform.offsetMin = new Vector2(670f, 0f);
            _topRoundText.rectTransform.offsetMax = new Vector2(-670f, 0f);

            _topDealerText = UIFactory.CreateText(topBar.transform, "Dealer", "DEALER", 19, UIFactory.Gold, TextAnchor.MiddleRight, FontStyle.Bold);
            _topDealerText.rectTransform.offsetMin = new Vector2(1110f, 0f);
            _topDealerText.rectTransform.offsetMax = new Vector2(-260f, 0f);

            // The settings and leave buttons are anchored to the bar's right edge, 158 and 18 in
            // from it, so they stay right-aligned at any width.
            Button settingsButton = UIFactory.CreateButton(topBar.transform, "⚙", OpenSettingsOverlay, UIFactory.PanelSoft, new Vector2(54f, 48f));
            RectTransform settingsRect = settingsButton.GetComponent<RectTransform>();
            settingsRect.anchorMin = new Vector2(1f, 0.5f);
            settingsRect.anchorMax = new Vector2(1f, 0.5f);
            settingsRect.pivot = new Vector2(1f, 0.5f);
            settingsRect.anchoredPosition = new Vector2(-158f, 0f);

            Text settingsIcon = settingsButton.GetComponentInChildren<Text>();
            if (settingsIcon != null)
            {
                settingsIcon.fontSize = 27;
            }

            Button leaveButton = UIFactory.CreateButton(topBar.transform, "LEAVE", ConfirmLeaveMatch, UIFactory.PanelSoft, new Vector2(126f, 48f));
            RectTransform leaveRect = leaveButton.GetComponent<RectTransform>();
            leaveRect.anchorMin = new Vector2(1f, 0.5f);
            leaveRect.anchorMax = new Vector2(1f, 0.5f);
            leaveRect.pivot = new Vector2(1f, 0.5f);
            leaveRect.anchoredPosition = new Vector2(-18f, 0f);

            BuildSeats(table.transform);
            BuildCentreTable(table.transform);
            BuildHandArea(panel.transform);
            BuildActionBar(panel.transform);
            BuildOwnHud(panel.transform);

            // Sits just below the centre piles; RefreshActions rewrites it on every refresh.
            _turnText = UIFactory.CreateText(panel.transform, "Turn Status", "WAITING FOR DEALER", 24, Color.white, TextAnchor.MiddleCenter, FontStyle.Bold);
            UIFactory.SetCenteredRect(_turnText.rectTransform, new Vector2(0f, -145f), new Vector2(760f, 40f));

            panel.gameObject.SetActive(false);
            return panel.gameObject;
        }
        /// <summary>
        /// A 317 x 195 box in the bottom-left corner. The starting texts are placeholders that
        /// RefreshSeats replaces from the human's PlayerState.
        /// </summary>
        private void BuildOwnHud(Transform parent)
        {
            Image infoBox = UIFactory.CreatePanel(parent, "Your Player Info", new Color32(13, 21, 29, 250), new Vector2(0f, 0f), new Vector2(0f, 0f), new Vector2(28f, 25f), new Vector2(345f, 220f));
            _ownNameText = UIFactory.CreateText(infoBox.transform, "Name", "YOU", 24, Color.white, TextAnchor.UpperLeft, FontStyle.Bold);
            _ownNameText.rectTransform.offsetMin = new Vector2(22f, 125f);
            _ownNameText.rectTransform.offsetMax = new Vector2(-22f, -18f);

            _ownLivesText = UIFactory.CreateText(infoBox.transform, "Lives", "♥ ♥ ♥ ♥  H", 22, Color.white, TextAnchor.MiddleLeft, FontStyle.Bold);
            _ownLivesText.rectTransform.offsetMin = new Vector2(22f, 72f);
            _ownLivesText.rectTransform.offsetMax = new Vector2(-22f, -70f);

            _humanScoreText = UIFactory.CreateText(infoBox.transform, "Best Suit", "BEST SUIT: 0", 18, UIFactory.Accent, TextAnchor.MiddleLeft, FontStyle.Bold);
            _humanScoreText.rectTransform.offsetMin = new Vector2(22f, 38f);
            _humanScoreText.rectTransform.offsetMax = new Vector2(-22f, -105f);

            _ownStatusText = UIFactory.CreateText(infoBox.transform, "Status", "READY", 16, UIFactory.Muted, TextAnchor.LowerLeft, FontStyle.Bold);
            _ownStatusText.rectTransform.offsetMin = new Vector2(22f, 15f);
            _ownStatusText.rectTransform.offsetMax = new Vector2(-22f, -145f);
        }

        /// <summary>
        /// Returns a seat position for opponent opponentIndex out of opponentCount. The count is
        /// clamped to 1 to 7 and the index into range, so bad input never throws. For example 3
        /// opponents (a 4-player table) sit left (-710, 20), top (0, 292) and right (710, 20). The
        /// default case covers 7 opponents.
        /// </summary>
        private static Vector2 GetOpponentSeatPosition(int opponentIndex, int opponentCount)
        {
            opponentCount = Mathf.Clamp(opponentCount, 1, OpponentSeatPositions.Length);
            opponentIndex = Mathf.Clamp(opponentIndex, 0, opponentCount - 1);

            switch (opponentCount)
            {
                case 1:
                    return new Vector2(0f, 292f);
                case 2:
                    return opponentIndex == 0 ? new Vector2(-710f, 20f) : new Vector2(710f, 20f);
                case 3:
                    return new[] { new Vector2(-710f, 20f), new Vector2(0f, 292f), new Vector2(710f, 20f) }[opponentIndex];
                case 4:
                    return new[] { new Vector2(-710f, 20f), new Vector2(-260f, 292f), new Vector2(260f, 292f), new Vector2(710f, 20f) }[opponentIndex];
                case 5:
                    return new[] { new Vector2(-710f, -175f), new Vector2(-710f, 175f), new Vector2(0f, 292f), new Vector2(710f, 175f), new Vector2(710f, -175f) }[opponentIndex];
                case 6:
                    return new[] { new Vector2(-710f, -175f), new Vector2(-710f, 175f), new Vector2(-260f, 292f), new Vector2(260f, 292f), new Vector2(710f, 175f), new Vector2(710f, -175f) }[opponentIndex];
                default:
                    return new[] { new Vector2(-710f, -175f), new Vector2(-710f, 175f), new Vector2(-260f, 292f), new Vector2(260f, 292f), new Vector2(710f, 175f), new Vector2(710f, -175f), new Vector2(595f, -315f) }[opponentIndex];
            }
        }

        /// <summary>
        /// Builds all seven opponent seats up front, laid out for a full table. RefreshSeats later
        /// moves them to the spots for the real player count and hides the seats that have no
        /// player.
        /// </summary>
        private void BuildSeats(Transform parent)
        {
            for (int seat = 1; seat < 8; seat++)
            {
                int opponentIndex = seat - 1;
                Image panel = UIFactory.CreatePanel(parent, "Opponent Seat " + seat, new Color32(18, 27, 37, 247), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
                UIFactory.SetCenteredRect(panel.rectTransform, GetOpponentSeatPosition(opponentIndex, 7), new Vector2(300f, 182f));
                _seatPanels[seat] = panel;

                _seatNames[seat] = UIFactory.CreateText(panel.transform, "Name", "EMPTY", 19, Color.white, TextAnchor.UpperCenter, FontStyle.Bold);
                _seatNames[seat].rectTransform.offsetMin = new Vector2(10f, 123f);
                _seatNames[seat].rectTransform.offsetMax = new Vector2(-10f, -8f);

                _seatLives[seat] = UIFactory.CreateText(panel.transform, "Lives", "♥ ♥ ♥ ♥  H", 17, Color.white, TextAnchor.UpperCenter, FontStyle.Bold);
                _seatLives[seat].rectTransform.offsetMin = new Vector2(10f, 93f);
                _seatLives[seat].rectTransform.offsetMax = new Vector2(-10f, -38f);

                _seatStatus[seat] = UIFactory.CreateText(panel.transform, "Status", "READY", 13, UIFactory.Muted, TextAnchor.UpperCenter, FontStyle.Bold);
                _seatStatus[seat].rectTransform.offsetMin = new Vector2(10f, 69f);
                _seatStatus[seat].rectTransform.offsetMax = new Vector2(-10f, -69f);

                for (int card = 0; card < 4; card++)
                {
                    CardView view = CardView.Create(panel.transform, new Vector2(54f, 76f), "Back " + (card + 1));
                    view.SetMiniBackVisual(null);
                    RectTransform r = view.RectTransform;
                    r.anchorMin = new Vector2(0.5f, 0f);
                    r.anchorMax = new Vector2(0.5f, 0f);
                    r.pivot = new Vector2(0.5f, 0f);
                    // Card x positions come out as -87, -29, 29 and 87, four backs 54 wide with 4
                    // gaps, centred on the seat.
                    r.anchoredPosition = new Vector2(-87f + card * 58f, 8f);
                    _seatCards[seat, card] = view;
                }
            }
        }

        /// <summary>
        /// Deck and face-up pile sit side by side in a 365 x 235 area above the table centre. Two
        /// 150-wide columns plus 32 spacing come to 332, which fits.
        /// </summary>
        private void BuildCentreTable(Transform parent)
        {
            RectTransform centre = UIFactory.CreateRect(parent, "Centre Piles", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
            UIFactory.SetCenteredRect(centre, new Vector2(0f, 70f), new Vector2(365f, 235f));
            HorizontalLayoutGroup layout = centre.gameObject.AddComponent<HorizontalLayoutGroup>();
            layout.spacing = 32f;
            layout.childAlignment = TextAnchor.MiddleCenter;
            layout.childControlWidth = false;
            layout.childControlHeight = false;

            RectTransform deckColumn = CreatePileColumn(centre, "DECK", out _deckCountText);
            _deckView = CardView.Create(deckColumn, new Vector2(126f, 178f), "Deck");
            _deckView.ShowBack();

            // The face-up column's footer text is not needed, so the out value is thrown away.
            RectTransform discardColumn = CreatePileColumn(centre, "FACE UP", out Text _);
            _discardView = CardView.Create(discardColumn, new Vector2(126f, 178f), "Discard");
            _discardView.ShowEmpty();
        }

        /// <summary>
        /// Makes a 150 x 225 column with a header and a footer text. The caller's card view is
        /// created under the returned column afterwards. The footer comes back through the out
        /// parameter; the deck uses it for its card count.
        /// </summary>
        private RectTransform CreatePileColumn(Transform parent, string label, out Text footer)
        {
            RectTransform column = UIFactory.CreateRect(parent, label + " Column", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            LayoutElement columnSize = column.gameObject.AddComponent<LayoutElement>();
            columnSize.preferredWidth = 150f;
            columnSize.preferredHeight = 225f;
            VerticalLayoutGroup layout = column.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.spacing = 5f;
            layout.childAlignment = TextAnchor.MiddleCenter;
            layout.childControlWidth = false;
            layout.childControlHeight = false;

            Text header = UIFactory.CreateText(column, "Header", label, 16, UIFactory.Muted, TextAnchor.MiddleCenter, FontStyle.Bold);
            LayoutElement headerSize = header.gameObject.AddComponent<LayoutElement>();
            headerSize.preferredWidth = 145f;
            headerSize.preferredHeight = 23f;

            footer = UIFactory.CreateText(column, "Footer", string.Empty, 15, UIFactory.Muted, TextAnchor.MiddleCenter, FontStyle.Bold);
            LayoutElement footerSize = footer.gameObject.AddComponent<LayoutElement>();
            footerSize.preferredWidth = 145f;
            footerSize.preferredHeight = 22f;
            return column;
        }

        /// <summary>
        /// The hand panel is 760 x 230 at the bottom centre. Its card row lines cards up side by
        /// side at their own 126 x 174 size. Four cards plus 12 spacing take 540 of the 710 width.
        /// </summary>
        private void BuildHandArea(Transform parent)
        {
            Image panel = UIFactory.CreatePanel(parent, "Your Hand Panel", new Color32(14, 20, 28, 248), new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(-380f, 20f), new Vector2(380f, 250f));

            Text label = UIFactory.CreateText(panel.transform, "Label", "YOUR HAND - TAP A CARD OR DRAG IT ONTO THE DISCARD PILE", 16, UIFactory.Muted, TextAnchor.UpperCenter, FontStyle.Bold);
            label.rectTransform.offsetMin = new Vector2(10f, 193f);
            label.rectTransform.offsetMax = new Vector2(-10f, -8f);

            _handRoot = UIFactory.CreateRect(panel.transform, "Cards", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
            UIFactory.SetCenteredRect(_handRoot, new Vector2(0f, -9f), new Vector2(710f, 185f));
            HorizontalLayoutGroup layout = _handRoot.gameObject.AddComponent<HorizontalLayoutGroup>();
            layout.spacing = 12f;
            layout.childAlignment = TextAnchor.MiddleCenter;
            layout.childControlWidth = false;
            layout.childControlHeight = false;
        }

        /// <summary>
        /// Holds DEAL, DRAW DECK, TAKE DISCARD and KNOCK at fixed sizes. RefreshActions shows DEAL
        /// only in dealing phases and shows the other three otherwise.
        /// </summary>
        private void BuildActionBar(Transform parent)
        {
            RectTransform bar = UIFactory.CreateRect(parent, "Action Bar", new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), Vector2.zero, Vector2.zero);
            UIFactory.SetCenteredRect(bar, new Vector2(0f, -250f), new Vector2(860f, 66f));
            HorizontalLayoutGroup layout = bar.gameObject.AddComponent<HorizontalLayoutGroup>();
            layout.spacing = 10f;
            layout.childAlignment = TextAnchor.MiddleCenter;
            layout.childControlWidth = false;
            layout.childControlHeight = false;

            _dealButton = UIFactory.CreateButton(bar, "DEAL", HumanDeal, UIFactory.Gold, new Vector2(180f, 56f));
            _drawDeckButton = UIFactory.CreateButton(bar, "DRAW DECK", HumanDrawDeck, UIFactory.Accent, new Vector2(210f, 56f));
            _drawDiscardButton = UIFactory.CreateButton(bar, "TAKE DISCARD", HumanTakeDiscard, new Color32(44, 132, 212, 255), new Vector2(210f, 56f));
            _knockButton = UIFactory.CreateButton(bar, "KNOCK", HumanKnock, UIFactory.Danger, new Vector2(180f, 56f));
        }

        /// <summary>
        /// Builds the stats and rules screens. The "HOW TO PLAY" title is what switches to the
        /// wider 1380 x 840 two-column layout with a divider, while any other title gets a single
        /// 1160 x 720 column. The body text is built once here from bodyBuilder.
        /// </summary>
        private GameObject BuildInfoPanel(string title, Func<string> bodyBuilder, Action openingAction)
        {
            Image panel = UIFactory.CreatePanel(_root, title, new Color(0f, 0f, 0f, 0f), Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            bool isHelp = title == "HOW TO PLAY";
            Image box = UIFactory.CreatePanel(panel.transform, "Box", UIFactory.Panel, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(-(isHelp ? 690 : 580), isHelp ? -420 : -360), new Vector2(isHelp ? 690 : 580, isHelp ? 420 : 360));
            Text titleText = UIFactory.CreateText(box.transform, "Title", title, isHelp ? 50 : 46, Color.white, TextAnchor.UpperCenter, FontStyle.Bold);
            titleText.rectTransform.offsetMin = new Vector2(30f, isHelp ? 704 : 615);
            titleText.rectTransform.offsetMax = new Vector2(-30f, -28f);

            Text body = UIFactory.CreateText(box.transform, "Body", bodyBuilder(), isHelp ? 19 : 22, new Color32(222, 229, 237, 255), TextAnchor.UpperLeft, FontStyle.Normal);
            if (isHelp)
            {
                body.rectTransform.anchorMin = new Vector2(0f, 0f);
                body.rectTransform.anchorMax = new Vector2(0.5f, 1f);
                body.rectTransform.offsetMin = new Vector2(58f, 105f);
                body.rectTransform.offsetMax = new Vector2(-24f, -112f);

                Image divider = UIFactory.CreatePanel(box.transform, "Rules Divider", new Color32(58, 76, 92, 180), new Vector2(0.5f, 0f), new Vector2(0.5f, 1f), new Vector2(-1f, 122f), new Vector2(1f, -116f));
                divider.raycastTarget = false;

                Text bodyRight = UIFactory.CreateText(box.transform, "Rules Right Column", BuildRulesRightText(), 19, new Color32(222, 229, 237, 255), TextAnchor.UpperLeft, FontStyle.Normal);
                bodyRight.rectTransform.anchorMin = new Vector2(0.5f, 0f);
                bodyRight.rectTransform.anchorMax = new Vector2(1f, 1f);
                bodyRight.rectTransform.offsetMin = new Vector2(24f, 105f);
                bodyRight.rectTransform.offsetMax = new Vector2(-58f, -112f);
                bodyRight.verticalOverflow = VerticalWrapMode.Overflow;
                bodyRight.horizontalOverflow = HorizontalWrapMode.Wrap;
                bodyRight.supportRichText = true;
                bodyRight.lineSpacing = 1.06f;
            }
            else
            {
                body.rectTransform.offsetMin = new Vector2(40f, 105f);
                body.rectTransform.offsetMax = new Vector2(-40f, -100f);
            }

            body.verticalOverflow = VerticalWrapMode.Overflow;
            body.horizontalOverflow = HorizontalWrapMode.Wrap;
            body.supportRichText = true;
            body.lineSpacing = isHelp ? 1.06f : 1f;
            // Only the stats screen keeps a reference to its body, which lets RefreshStatsPanel
            // rebuild the text when stats or the account change.
            if (title == "STATS")
            {
                _statsText = body;
            }

            Button back = UIFactory.CreateButton(box.transform, "BACK", delegate { ShowOnly(_mainPanel); }, UIFactory.PanelSoft, new Vector2(250f, 54f));
            RectTransform backRect = back.GetComponent<RectTransform>();
            backRect.anchorMin = new Vector2(0.5f, 0f);
            backRect.anchorMax = new Vector2(0.5f, 0f);
            backRect.pivot = new Vector2(0.5f, 0f);
            backRect.anchoredPosition = new Vector2(0f, 18f);

            panel.gameObject.SetActive(false);
            return panel.gameObject;
        }

        /// <summary>
        /// A full-screen 72%-dark overlay holding audio, display, gameplay and chat sections and a
        /// bottom row of buttons. Slider and chat changes apply at once. Bot speed and bot-score
        /// changes apply to the current session at once, but only SAVE SETTINGS writes them to
        /// prefs.
        /// </summary>
        private GameObject BuildSettingsPanel()
        {
            Image panel = UIFactory.CreatePanel(_root, "Settings", new Color(0f, 0f, 0f, 0.72f), Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            Image box = UIFactory.CreatePanel(panel.transform, "Settings Box", UIFactory.Panel, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(-600f, -500f), new Vector2(600f, 500f));

            RectTransform titleRect = UIFactory.CreateText(box.transform, "Title", "SETTINGS", 48, Color.white, TextAnchor.MiddleCenter, FontStyle.Bold).rectTransform;
            UIFactory.SetCenteredRect(titleRect, new Vector2(0f, 452f), new Vector2(980f, 58f));

            // The counts are read here once; the reload button rewrites this text after reloading.
            Text audioStatus = UIFactory.CreateText(box.transform, "Audio Status", _audio.MusicClipCount + " MUSIC TRACK  •  " + _audio.SfxClipCount + " SOUND EFFECTS", 15, UIFactory.Muted, TextAnchor.MiddleCenter, FontStyle.Bold);
            UIFactory.SetCenteredRect(audioStatus.rectTransform, new Vector2(0f, 414f), new Vector2(980f, 26f));

            Image audioSection = UIFactory.CreatePanel(box.transform, "Audio Section", new Color(1f, 1f, 1f, 0.045f), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(-510f, 235f), new Vector2(510f, 380f));
            RectTransform audioRows = UIFactory.CreateRect(audioSection.transform, "Volume Controls", Vector2.zero, Vector2.one, new Vector2(18f, 14f), new Vector2(-18f, -14f));
            VerticalLayoutGroup audioLayout = audioRows.gameObject.AddComponent<VerticalLayoutGroup>();
            audioLayout.padding = new RectOffset(0, 0, 0, 0);
            audioLayout.spacing = 8f;
            audioLayout.childAlignment = TextAnchor.MiddleCenter;
            audioLayout.childControlWidth = true;
            audioLayout.childForceExpandWidth = true;
            audioLayout.childControlHeight = false;

            // Each slider passes new values straight to the audio manager.
            VolumeSliderWidget.Create(audioRows, "MUSIC VOLUME", _audio.MusicVolume, delegate (float value) { _audio.SetMusicVolume(value); });
            VolumeSliderWidget.Create(audioRows, "SOUND EFFECTS VOLUME", _audio.SfxVolume, delegate (float value) { _audio.SetSfxVolume(value); });

            Image displaySection = UIFactory.CreatePanel(
              box.transform,
              "Display Section",
              new Color(1f, 1f, 1f, 0.045f),
              new Vector2(0.5f, 0.5f),
              new Vector2(0.5f, 0.5f),
              new Vector2(-510f, -80f),
              new Vector2(510f, 215f));
            // The display widget gets ShowToast so it can report its own messages; SaveSettings
            // later calls its ApplyAndSave.
            _displaySettingsWidget = DisplaySettingsWidget.Create(displaySection.transform, ShowToast);

            Image gameplaySection = UIFactory.CreatePanel(box.transform, "Gameplay Options", new Color(1f, 1f, 1f, 0.045f), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(-510f, -260f), new Vector2(510f, -105f));

            RectTransform gameplayTitle = UIFactory.CreateText(gameplaySection.transform, "Gameplay Title", "GAMEPLAY", 17, UIFactory.Muted, TextAnchor.MiddleLeft, FontStyle.Bold).rectTransform;
            UIFactory.SetCenteredRect(gameplayTitle, new Vector2(-445f, 55f), new Vector2(150f, 30f));

            RectTransform speedLabel = UIFactory.CreateText(gameplaySection.transform, "Bot Speed Label", "BOT TURN SPEED", 19, UIFactory.Muted, TextAnchor.MiddleLeft, FontStyle.Bold).rectTransform;
            UIFactory.SetCenteredRect(speedLabel, new Vector2(-330f, 8f), new Vector2(300f, 36f));

            Text botSpeedValue = UIFactory.CreateText(gameplaySection.transform, "Bot Speed Value", CurrentBotSpeedLabel(), 19, Color.white, TextAnchor.MiddleCenter, FontStyle.Bold);
            UIFactory.SetCenteredRect(botSpeedValue.rectTransform, new Vector2(70f, 8f), new Vector2(170f, 36f));

            // Cycles NORMAL → SLOW → FAST → NORMAL. Worked steps: 0.65 is not above 0.70 but is
            // above 0.35, so it becomes 1.05; 1.05 is above 0.70, so it becomes 0.30; 0.30 falls
            // to the last branch and becomes 0.65.
            Button speedButton = UIFactory.CreateButton(gameplaySection.transform, "CHANGE", delegate
            {
                if (_botDelay > 0.70f) _botDelay = 0.30f;
                else if (_botDelay > 0.35f) _botDelay = 1.05f;
                else _botDelay = 0.65f;
                botSpeedValue.text = CurrentBotSpeedLabel();
            }, UIFactory.PanelSoft, new Vector2(160f, 44f));
            UIFactory.SetCenteredRect(speedButton.GetComponent<RectTransform>(), new Vector2(410f, 8f), new Vector2(160f, 44f));

            RectTransform debugLabel = UIFactory.CreateText(gameplaySection.transform, "Debug Label", "SHOW BOT SCORES", 18, UIFactory.Muted, TextAnchor.MiddleLeft, FontStyle.Bold).rectTransform;
            UIFactory.SetCenteredRect(debugLabel, new Vector2(-330f, -42f), new Vector2(300f, 34f));

            Text debugValue = UIFactory.CreateText(gameplaySection.transform, "Debug Value", _showDebugScores ? "ON" : "OFF", 19, Color.white, TextAnchor.MiddleCenter, FontStyle.Bold);
            UIFactory.SetCenteredRect(debugValue.rectTransform, new Vector2(70f, -42f), new Vector2(170f, 34f));

            Button debugButton = UIFactory.CreateButton(gameplaySection.transform, "TOGGLE", delegate
            {
                _showDebugScores = !_showDebugScores;
                debugValue.text = _showDebugScores ? "ON" : "OFF";
            }, UIFactory.PanelSoft, new Vector2(160f, 42f));
            UIFactory.SetCenteredRect(debugButton.GetComponent<RectTransform>(), new Vector2(410f, -42f), new Vector2(160f, 42f));

            Image chatSection = UIFactory.CreatePanel(box.transform, "Chat Options", new Color(1f, 1f, 1f, 0.045f), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(-510f, -410f), new Vector2(510f, -280f));

            RectTransform chatTitle = UIFactory.CreateText(chatSection.transform, "Chat Title", "ONLINE CHAT", 17, UIFactory.Muted, TextAnchor.MiddleLeft, FontStyle.Bold).rectTransform;
            UIFactory.SetCenteredRect(chatTitle, new Vector2(-425f, 43f), new Vector2(180f, 28f));

            // The variable is declared as null first because a C# lambda cannot use a local that
            // is still being assigned in the same statement. The delegate needs the button to
            // relabel it after each cycle. The same pattern is used for the size and opacity
            // buttons.
            Button chatFadeButton = null;
            chatFadeButton = UIFactory.CreateButton(chatSection.transform, ShowdownChatOverlay.FadeSettingLabel, delegate
            {
                ShowdownChatOverlay.CycleFadeSetting();
                chatFadeButton.GetComponentInChildren<Text>().text = ShowdownChatOverlay.FadeSettingLabel;
            }, UIFactory.PanelSoft, new Vector2(205f, 42f));
            UIFactory.SetCenteredRect(chatFadeButton.GetComponent<RectTransform>(), new Vector2(-350f, -18f), new Vector2(205f, 42f));
            chatFadeButton.GetComponentInChildren<Text>().fontSize = 14;

            Button chatSizeButton = null;
            chatSizeButton = UIFactory.CreateButton(chatSection.transform, ShowdownChatOverlay.SizeSettingLabel, delegate
            {
                ShowdownChatOverlay.CycleSizeSetting();
                chatSizeButton.GetComponentInChildren<Text>().text = ShowdownChatOverlay.SizeSettingLabel;
            }, UIFactory.PanelSoft, new Vector2(205f, 42f));
            UIFactory.SetCenteredRect(chatSizeButton.GetComponent<RectTransform>(), new Vector2(-115f, -18f), new Vector2(205f, 42f));
            chatSizeButton.GetComponentInChildren<Text>().fontSize = 14;

            Button chatOpacityButton = null;
            chatOpacityButton = UIFactory.CreateButton(chatSection.transform, ShowdownChatOverlay.OpacitySettingLabel, delegate
            {
                ShowdownChatOverlay.CycleOpacitySetting();
                chatOpacityButton.GetComponentInChildren<Text>().text = ShowdownChatOverlay.OpacitySettingLabel;
            }, UIFactory.PanelSoft, new Vector2(205f, 42f));
            UIFactory.SetCenteredRect(chatOpacityButton.GetComponent<RectTransform>(), new Vector2(120f, -18f), new Vector2(205f, 42f));
            chatOpacityButton.GetComponentInChildren<Text>().fontSize = 14;

            Button chatShowButton = UIFactory.CreateButton(chatSection.transform, "SHOW / EXPAND CHAT", delegate
            {
                ShowdownChatOverlay.ShowChatFromSettings();
                ShowToast("Chat restored.");
            }, UIFactory.Accent, new Vector2(225f, 42f));
            UIFactory.SetCenteredRect(chatShowButton.GetComponent<RectTransform>(), new Vector2(355f, -18f), new Vector2(225f, 42f));
            chatShowButton.GetComponentInChildren<Text>().fontSize = 14;

            // Hidden until OpenSettingsOverlay finds an active online room.
            _leaveOnlineTableButton = UIFactory.CreateButton(box.transform, "LEAVE TABLE", LeaveOnlineTableFromSettings, UIFactory.Danger, new Vector2(200f, 46f));
            UIFactory.SetCenteredRect(_leaveOnlineTableButton.GetComponent<RectTransform>(), new Vector2(430f, -455f), new Vector2(200f, 56f));
            _leaveOnlineTableButton.gameObject.SetActive(false);

            Button back = UIFactory.CreateButton(box.transform, "BACK", CloseSettingsPanel, UIFactory.PanelSoft, new Vector2(200f, 56f));
            UIFactory.SetCenteredRect(back.GetComponent<RectTransform>(), new Vector2(-430f, -455f), new Vector2(200f, 56f));

            Button save = UIFactory.CreateButton(box.transform, "SAVE SETTINGS", SaveSettings, UIFactory.Accent, new Vector2(240f, 56f));
            UIFactory.SetCenteredRect(save.GetComponent<RectTransform>(), new Vector2(-160f, -455f), new Vector2(240f, 56f));

            // Reloads the audio and visual libraries, updates the clip counts and reassigns the
            // background sprites. Images built earlier from the old sprites keep those sprites,
            // for example the custom table image.
            Button reload = UIFactory.CreateButton(box.transform, "RELOAD AUDIO / ART", delegate
            {
                _audio.ReloadLibrary();
                ShowdownVisuals.Reload();
                audioStatus.text = _audio.MusicClipCount + " MUSIC TRACK  •  " + _audio.SfxClipCount + " SOUND EFFECTS";
                RefreshBackgroundSprites();
                ShowToast("Audio and visual libraries reloaded.");
            }, UIFactory.PanelSoft, new Vector2(270f, 56f));
            UIFactory.SetCenteredRect(reload.GetComponent<RectTransform>(), new Vector2(130f, -455f), new Vector2(270f, 56f));

            panel.gameObject.SetActive(false);
            return panel.gameObject;
        }

        /// <summary>
        /// Maps the delay to a label with the same thresholds the CHANGE button uses: above 0.70 is
        /// SLOW, below 0.35 is FAST, anything between is NORMAL. A stored 0.40, for instance, shows
        /// as NORMAL.
        /// </summary>
        private string CurrentBotSpeedLabel()
        {
            if (_botDelay > 0.70f)
            {
                return "SLOW";
            }

            if (_botDelay < 0.35f)
            {
                return "FAST";
            }

            return "NORMAL";
        }

        /// <summary>
        /// Writes the same two prefs keys that Start reads and flushes them with PlayerPrefs.Save,
        /// then applies and saves the display widget's settings.
        /// </summary>
        private void SaveSettings()
        {
            PlayerPrefs.SetFloat("Showdown31.BotTurnDelay", _botDelay);
            PlayerPrefs.SetInt("Showdown31.ShowBotScores", _showDebugScores ? 1 : 0);
            PlayerPrefs.Save();
            _displaySettingsWidget?.ApplyAndSave();
            ShowToast("Settings saved.");
        }

        /// <summary>
        /// The left half previews a card back with wrap-around arrows; the right half shows its
        /// challenge, a progress bar and the select button. RefreshCardBackPanel fills everything
        /// once OpenCardBackRewards runs.
        /// </summary>
        private GameObject BuildCardBackPanel()
        {
            Image panel = UIFactory.CreatePanel(_root, "Card Backs And Rewards", new Color(0f, 0f, 0f, 0.480f), Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            Image box = UIFactory.CreatePanel(panel.transform, "Card Back Box", UIFactory.Panel, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(-570f, -365f), new Vector2(570f, 365f));

            Text titleText = UIFactory.CreateText(box.transform, "Title", "CARD BACKS & REWARDS", 44, Color.white, TextAnchor.UpperCenter, FontStyle.Bold);
            titleText.rectTransform.offsetMin = new Vector2(30f, 632f);
            titleText.rectTransform.offsetMax = new Vector2(-30f, -24f);

            Image previewPanel = UIFactory.CreatePanel(box.transform, "Preview Panel", new Color(1f, 1f, 1f, 0.040f), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(-470f, -205f), new Vector2(-80f, 235f));

            _cardBackPreview = CardView.Create(previewPanel.transform, new Vector2(205f, 292f), "Card Back Preview");
            UIFactory.SetCenteredRect(_cardBackPreview.RectTransform, new Vector2(0f, 18f), new Vector2(205f, 292f));

            Button previousButton = UIFactory.CreateButton(previewPanel.transform, "‹", PreviousCardBack, UIFactory.PanelSoft, new Vector2(58f, 58f));
            UIFactory.SetCenteredRect(previousButton.GetComponent<RectTransform>(), new Vector2(-150f, 15f), new Vector2(58f, 58f));

            Button nextButton = UIFactory.CreateButton(previewPanel.transform, "›", NextCardBack, UIFactory.PanelSoft, new Vector2(58f, 58f));
            UIFactory.SetCenteredRect(nextButton.GetComponent<RectTransform>(), new Vector2(150f, 15f), new Vector2(58f, 58f));

            _cardBackNameText = UIFactory.CreateText(previewPanel.transform, "Card Back Name", string.Empty, 24, Color.white, TextAnchor.LowerCenter, FontStyle.Bold);
            _cardBackNameText.rectTransform.offsetMin = new Vector2(20f, 18f);
            _cardBackNameText.rectTransform.offsetMax = new Vector2(-20f, -360f);

            Image rewardPanel = UIFactory.CreatePanel(box.transform, "Reward Panel", new Color(1f, 1f, 1f, 0.04f), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(-35f, -205f), new Vector2(470f, 235f));

            Text rewardTitle = UIFactory.CreateText(rewardPanel.transform, "Reward Title", "CHALLENGE REWARD", 26, UIFactory.Gold, TextAnchor.UpperLeft, FontStyle.Bold);
            rewardTitle.rectTransform.offsetMin = new Vector2(35f, 345f);
            rewardTitle.rectTransform.offsetMax = new Vector2(-35f, -30f);

            _cardBackChallengeText = UIFactory.CreateText(rewardPanel.transform, "Challenge", string.Empty, 23, Color.white, TextAnchor.UpperLeft, FontStyle.Bold);
            _cardBackChallengeText.rectTransform.offsetMin = new Vector2(35f, 195f);
            _cardBackChallengeText.rectTransform.offsetMax = new Vector2(-35f, -90f);

            Image progressBack = UIFactory.CreatePanel(rewardPanel.transform, "Reward Progress Background", new Color32(28, 39, 51, 255), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
            UIFactory.SetCenteredRect(progressBack.rectTransform, new Vector2(0f, 35f), new Vector2(420f, 28f));

            _cardBackProgressFill = UIFactory.CreatePanel(progressBack.transform, "Reward Progress Fill", UIFactory.Accent, new Vector2(0f, 0f), new Vector2(1f, 1f), new Vector2(3f, 3f), new Vector2(-3f, -3f));
            _cardBackProgressFill.raycastTarget = false;

            _cardBackProgressText = UIFactory.CreateText(progressBack.transform, "Reward Progress Text", string.Empty, 15, Color.white, TextAnchor.MiddleCenter, FontStyle.Bold);
            _cardBackProgressText.rectTransform.offsetMin = Vector2.zero;
            _cardBackProgressText.rectTransform.offsetMax = Vector2.zero;

            Text explanation = UIFactory.CreateText(rewardPanel.transform, "Explanation", "Choose a card back for your deck. Selected backs are shown on your cards and shared with online rooms so every player sees the design you chose.", 18, UIFactory.Muted, TextAnchor.UpperLeft, FontStyle.Normal);
            explanation.rectTransform.offsetMin = new Vector2(35f, 55f);
            explanation.rectTransform.offsetMax = new Vector2(-35f, -255f);

            _cardBackSelectButton = UIFactory.CreateButton(rewardPanel.transform, "SELECT CARD BACK", SelectCurrentCardBack, UIFactory.Accent, new Vector2(350f, 58f));
            UIFactory.SetCenteredRect(_cardBackSelectButton.GetComponent<RectTransform>(), new Vector2(0f, -155f), new Vector2(350f, 58f));
            _cardBackSelectText = _cardBackSelectButton.GetComponentInChildren<Text>();

            Button back = UIFactory.CreateButton(box.transform, "BACK", delegate { ShowOnly(_mainPanel); }, UIFactory.PanelSoft, new Vector2(260f, 56f));
            UIFactory.SetCenteredRect(back.GetComponent<RectTransform>(), new Vector2(0f, -305f), new Vector2(260f, 56f));

            panel.gameObject.SetActive(false);
            return panel.gameObject;
        }

        /// <summary>
        /// Keeps the selection valid. It returns when there are no backs, or when the selected key
        /// is found and unlocked for the current progress. Otherwise it falls back to the back
        /// keyed "back_light", ignoring case, or else to the first back. A key missing from the
        /// list gives index -1 and so also falls back.
        /// </summary>
        private void EnsureSelectedCardBackIsUnlocked()
        {
            CardBackReference[] backs = ShowdownVisuals.CardBacks;
            if (backs.Length == 0)
            {
                return;
            }

            int index = Array.FindIndex(backs, item => item != null && item.Key == ShowdownVisuals.SelectedCardBackKey);
            if (index >= 0 && CardBackProgression.IsUnlocked(backs[index], index, GetProgressStats()))
            {
                return;
            }

            ShowdownVisuals.SelectedCardBackKey = backs.FirstOrDefault(item => item != null && string.Equals(item.Key, "back_light", StringComparison.OrdinalIgnoreCase))?.Key ?? backs[0].Key;
        }

        /// <summary>
        /// Finds where the preview should start. A selected key missing from the list gives -1,
        /// which is raised to 0.
        /// </summary>
        private int FindSelectedCardBackIndex()
        {
            var backs = ShowdownVisuals.CardBacks;
            if (backs.Length == 0)
            {
                return 0;
            }

            int index = Array.FindIndex(backs, item => item != null && item.Key == ShowdownVisuals.SelectedCardBackKey);
            return Mathf.Max(0, index);
        }

        /// <summary>
        /// Steps back with wrap-around. Adding the length first keeps the value non-negative, for
        /// example index 0 of 5 backs gives (0 - 1 + 5) % 5 = 4.
        /// </summary>
        private void PreviousCardBack()
        {
            var backs = ShowdownVisuals.CardBacks;
            if (backs.Length == 0)
            {
                return;
            }

            _cardBackIndex = (_cardBackIndex - 1 + backs.Length) % backs.Length;
            RefreshCardBackPanel();
        }

        /// <summary>
        /// Steps forward with wrap-around, for example index 4 of 5 becomes 0.
        /// </summary>
        private void NextCardBack()
        {
            var backs = ShowdownVisuals.CardBacks;
            if (backs.Length == 0)
            {
                return;
            }

            _cardBackIndex = (_cardBackIndex + 1) % backs.Length;
            RefreshCardBackPanel();
        }

        /// <summary>
        /// Checks the unlock again against current progress instead of trusting the button state. A
        /// new selection is redrawn at once on the table if a match is showing.
        /// </summary>
        private void SelectCurrentCardBack()
        {
            var backs = ShowdownVisuals.CardBacks;
            if (backs.Length == 0 || _cardBackIndex < 0 || _cardBackIndex >= backs.Length)
            {
                return;
            }

            if (!CardBackProgression.IsUnlocked(backs[_cardBackIndex], _cardBackIndex, GetProgressStats()))
            {
                ShowToast("Complete the challenge to unlock this card back.");
                return;
            }

            ShowdownVisuals.SelectedCardBackKey = backs[_cardBackIndex].Key;
            RefreshCardBackPanel();
            RefreshGameIfActive();
            ShowToast("Card back selected.");
        }

        /// <summary>
        /// Redraws the preview for _cardBackIndex. The index is clamped first because the list can
        /// shrink after a visuals reload. With no backs at all it shows the built-in back and
        /// disables selection.
        /// </summary>
        private void RefreshCardBackPanel()
        {
            if (_cardBackPreview == null)
            {
                return;
            }

            var backs = ShowdownVisuals.CardBacks;
            if (backs.Length == 0)
            {
                _cardBackPreview.ShowBack();
                _cardBackNameText.text = "NO CUSTOM CARD BACKS FOUND";
                _cardBackChallengeText.text = "Add your card-back images to Assets/Images/Custom Cards, then use Tools > 31 Showdown > Rebuild Visual Library.";
                _cardBackSelectButton.interactable = false;
                _cardBackSelectText.text = "NO CARD BACKS";
                return;
            }

            _cardBackIndex = Mathf.Clamp(_cardBackIndex, 0, backs.Length - 1);
            CardBackReference displayed = backs[_cardBackIndex];
            bool unlocked = CardBackProgression.IsUnlocked(backs[_cardBackIndex], _cardBackIndex, GetProgressStats());
            bool selected = displayed.Key == ShowdownVisuals.SelectedCardBackKey;
            CardBackProgression.GetProgress(displayed, _cardBackIndex, GetProgressStats(), out int current, out int target);
            // A challenge with no target counts as full. Otherwise the ratio is clamped to 0 to 1,
            // for example 3 of 10 gives 0.3.
            float progress = target <= 0 ? 1f : Mathf.Clamp01((float)current / target);
            if (_cardBackProgressFill != null)
            {
                RectTransform fill = _cardBackProgressFill.rectTransform;
                // The fill is hidden near zero progress because an anchor width of 0 with the
                // 3-pixel insets would give a negative width.
                bool hasVisibleProgress = progress > 0.001f;
                _cardBackProgressFill.gameObject.SetActive(hasVisibleProgress);
                fill.anchorMin = Vector2.zero;
                fill.anchorMax = new Vector2(progress, 1f);
                fill.offsetMin = new Vector2(3f, 3f);
                fill.offsetMax = new Vector2(-3f, -3f);
                // Unlocked backs use the accent colour. Locked ones blend from red toward gold as
                // progress grows, for example 0.3 of the way at 3 / 10.
                _cardBackProgressFill.color = unlocked
                    ? UIFactory.Accent
                    : Color.Lerp(new Color32(239, 76, 92, 255), UIFactory.Gold, progress);
            }
            if (_cardBackProgressText != null)
            {
                _cardBackProgressText.text = unlocked ? "COMPLETE" : current + " / " + target;
            }

            _cardBackPreview.ShowBack(displayed.Key, false);
            // The display name comes from CardBackProgression.SafeDisplayName and is upper-cased,
            // with a small "CARD BACK n OF m" line below; n is the zero-based index plus one.
            _cardBackNameText.text = CardBackProgression.SafeDisplayName(displayed.DisplayName, _cardBackIndex).ToUpperInvariant() + "\n<size=15><color=#8E9DB0>CARD BACK " + (_cardBackIndex + 1) + " OF " + backs.Length + "</color></size>";
            _cardBackChallengeText.text = (unlocked ? "<color=#28E09A>UNLOCKED</color>\n\n" : "<color=#EF4C5C>LOCKED</color>\n\n") + CardBackProgression.ChallengeText(displayed, _cardBackIndex, GetProgressStats());
            // Select works only for an unlocked back that isn't already selected.
            _cardBackSelectButton.interactable = unlocked && !selected;
            _cardBackSelectText.text = selected ? "SELECTED" : unlocked ? "SELECT CARD BACK" : "LOCKED";
        }

        /// <summary>
        /// Reassigns both background sprites after a reload. The menu image is shown only while the
        /// main panel is active and a sprite exists. The table image only gets its sprite, since
        /// ShowOnly keeps it hidden.
        /// </summary>
        private void RefreshBackgroundSprites()
        {
            if (_menuBackgroundImage != null)
            {
                _menuBackgroundImage.sprite = ShowdownVisuals.MainMenuBackground;
                _menuBackgroundImage.gameObject.SetActive(_mainPanel != null && _mainPanel.activeSelf && _menuBackgroundImage.sprite != null);
                // Puts the menu image back in slot 1, above the gradient and below the table image
                // and tint.
                _menuBackgroundImage.transform.SetSiblingIndex(1);
            }

            if (_tableBackgroundImage != null)
            {
                _tableBackgroundImage.sprite = ShowdownVisuals.TableBackground;
            }
        }

        /// <summary>
        /// Redraws only when a match exists and its table is on screen, so selecting a back from
        /// the menu does no work on a hidden table.
        /// </summary>
        private void RefreshGameIfActive()
        {
            if (_engine != null && _gamePanel != null && _gamePanel.activeSelf)
            {
                RefreshGame();
            }
        }

        /// <summary>
        /// The online screen is a controller built into a transparent full-screen panel. It is
        /// given callbacks to go back to the menu, to open settings as an overlay, and to open the
        /// ranked screen.
        /// </summary>
        private GameObject BuildOnlinePanel()
        {
            Image panel = UIFactory.CreatePanel(_root, "Online Multiplayer", new Color(0f, 0f, 0f, 0f), Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            _onlineController = panel.gameObject.AddComponent<ShowdownOnlinePanel>();
            _onlineController.Build(
                panel.rectTransform,
                delegate { ShowOnly(_mainPanel); },
                OpenSettingsOverlay,
                OpenRankedPanel);
            panel.gameObject.SetActive(false);
            return panel.gameObject;
        }

        /// <summary>
        /// Besides going back to the online screen and opening the account overlay, the ranked
        /// controller gets a callback for a matched room: that callback switches to the online
        /// screen first and then passes the room to the online controller.
        /// </summary>
        private GameObject BuildRankedPanel()
        {
            Image panel = UIFactory.CreatePanel(_root, "Ranked Multiplayer", new Color(0f, 0f, 0f, 0f), Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            _rankedController = panel.gameObject.AddComponent<ShowdownRankedPanel>();
            _rankedController.Build(
                panel.rectTransform,
                delegate { ShowOnly(_onlinePanel); },
                delegate { ShowdownAccountOverlay.Instance?.OpenAccount(); },
                delegate(OnlineRoomState room)
                {
                    ShowOnly(_onlinePanel);
                    _onlineController?.EnterMatchedRoom(room);
                });
            panel.gameObject.SetActive(false);
            return panel.gameObject;
        }

        /// <summary>
        /// Ranked play needs a real account. A player who is signed out or a guest gets the account
        /// overlay instead of the ranked screen.
        /// </summary>
        private void OpenRankedPanel()
        {
            if (_accountManager == null)
            {
                _accountManager = ShowdownAccountManager.EnsureExists();
            }

            if (!_accountManager.IsSignedIn || _accountManager.IsGuest)
            {
                ShowdownAccountOverlay.Instance?.OpenAccount();
                return;
            }

            ShowOnly(_rankedPanel);
        }
        /// <summary>
        /// One shared modal. Each dialog calls ClearModal, resizes the content and fills it, then
        /// turns the backdrop on. The backdrop is 76% dark and covers the screen.
        /// </summary>
        private void BuildModal()
        {
            Image backdrop = UIFactory.CreatePanel(_root, "Modal Backdrop", new Color(0f, 0f, 0f, 0.76f), Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            _modalBackdrop = backdrop.gameObject;

            Image content = UIFactory.CreatePanel(backdrop.transform, "Modal Content", UIFactory.Panel, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(-560f, -390f), new Vector2(560f, 390f));
            _modalContent = content.rectTransform;
            _modalBackdrop.SetActive(false);
        }

        /// <summary>
        /// A 680 x 56 box just below the top edge, hidden until ShowToast turns it on.
        /// </summary>
        private void BuildToast()
        {
            Image textBox = UIFactory.CreatePanel(_root, "Toast", new Color32(20, 27, 37, 250), new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(-340f, -152f), new Vector2(340f, -96f));
            _toastText = UIFactory.CreateText(textBox.transform, "Text", string.Empty, 20, Color.white, TextAnchor.MiddleCenter, FontStyle.Bold);
            textBox.gameObject.SetActive(false);
        }

        private void QuitGame()
        {
            Application.Quit();
        }

        /// <summary>
        /// Refreshes the values first so they show the current settings, which matters when coming
        /// back from PLAY AGAIN.
        /// </summary>
        private void ShowLobby()
        {
            RefreshLobbyValues();
            ShowOnly(_lobbyPanel);
        }

        /// <summary>
        /// The lives text shows hearts as lives minus one plus H, for example 5 becomes "4♥ + H"
        /// and 2 becomes "1♥ + H". Because lives never drop below 2 here, the plain "H" branch is
        /// not reached.
        /// </summary>
        private void RefreshLobbyValues()
        {
            if (_lobbyPlayersText != null) _lobbyPlayersText.text = _lobbyPlayers.ToString();
            if (_lobbyLivesText != null) _lobbyLivesText.text = _lobbyLives >= 2 ? (_lobbyLives - 1) + "♥ + H" : "H";
            if (_lobbyDifficultyText != null) _lobbyDifficultyText.text = _difficulty.ToString().ToUpperInvariant();
        }

        /// <summary>
        /// Easy wraps to Hard; any other value steps down by one in the enum's integer order.
        /// </summary>
        private void PreviousDifficulty()
        {
            _difficulty = _difficulty == BotDifficulty.Easy ? BotDifficulty.Hard : (BotDifficulty)((int)_difficulty - 1);
            RefreshLobbyValues();
        }

        /// <summary>
        /// Hard wraps to Easy; any other value steps up by one.
        /// </summary>
        private void NextDifficulty()
        {
            _difficulty = _difficulty == BotDifficulty.Hard ? BotDifficulty.Easy : (BotDifficulty)((int)_difficulty + 1);
            RefreshLobbyValues();
        }

        /// <summary>
        /// Builds a new engine and seats the human first and then _lobbyPlayers - 1 bots, all with
        /// the lobby lives. The rest of the code treats player id 0 and Players[0] as the human.
        /// MatchesPlayed goes up and is saved now, so an abandoned match still counts as played.
        /// </summary>
        private void StartOfflineMatch()
        {
            // Environment.TickCount seeds the engine, so each start gets a different seed.
            _engine = new GameEngine(Environment.TickCount);
            // Any signed-in account, guests included, plays under its username; a player who is
            // not signed in plays as "YOU".
            string humanName = ShowdownAccountManager.Instance != null && ShowdownAccountManager.Instance.IsSignedIn ? ShowdownAccountManager.Instance.Profile.username : "YOU";
            _engine.AddPlayer(humanName, false, _lobbyLives);
            for (int index = 1; index < _lobbyPlayers; index++)
            {
                _engine.AddPlayer(BotNames[(index - 1) % BotNames.Length], true, _lobbyLives);
            }

            _engine.BeginMatch();
            _handledRoundNumber = 0;
            _humanKnockRound = -1;
            _humanWasOnHonor = false;
            // A JSON round trip through JsonUtility makes a separate copy, so later changes to
            // _stats don't alter the snapshot that ShowMatchResult subtracts from.
            _matchStartStats = JsonUtility.FromJson<LocalStatsData>(JsonUtility.ToJson(_stats));
            _matchHighestScore = 0;
            _stats.MatchesPlayed++;
            LocalStats.Save(_stats);

            ShowOnly(_gamePanel);
            _audio.PlayMusic(MusicContext.Game);
            RefreshGame();

            // A bot dealer deals at once; a human dealer is prompted to press DEAL.
            if (_engine.Dealer != null && _engine.Dealer.IsBot)
            {
                StartCoroutine(BotDealRoutine());
            }
            else
            {
                ShowToast("You are the dealer. Press DEAL.");
            }
        }

        /// <summary>
        /// Redraws the table from engine state in a fixed order: top bar, piles, seats, hand,
        /// actions. HandleResolvedState comes last so a result modal opens over a table that
        /// already shows the finished round.
        /// </summary>
        private void RefreshGame()
        {
            if (_engine == null)
            {
                return;
            }

            // Round 0 means no deal has happened yet in this match.
            _topRoundText.text = _engine.RoundNumber == 0 ? "WAITING TO DEAL" : "ROUND " + _engine.RoundNumber;
            _topDealerText.text = _engine.Dealer == null ? "DEALER: —" : "DEALER: " + _engine.Dealer.Name;
            _deckCountText.text = _engine.StockCount + " CARDS";

            if (_engine.FaceUpCard.HasValue)
            {
                _discardView.ShowCard(_engine.FaceUpCard.Value);
            }
            else
            {
                _discardView.ShowEmpty();
            }

            _deckView.ShowBack();
            RefreshSeats();
            RefreshHand();
            RefreshActions();
            HandleResolvedState();
        }

        /// <summary>
        /// The own HUD shows Players[0] and each seat shows Players[seat]. A seat past the player
        /// count is hidden. Status text follows a fixed priority: eliminated, then on Honor, then
        /// taking the turn, then dealer, then ready.
        /// </summary>
        private void RefreshSeats()
        {
            PlayerState human = _engine.Players[0];
            bool humanTurn = _engine.CurrentPlayer != null && _engine.CurrentPlayer.Id == human.Id;
            bool humanDealer = _engine.Dealer != null && _engine.Dealer.Id == human.Id;
            _ownNameText.text = human.Name;
            _ownLivesText.text = FormatLives(human.Lives);
            _ownLivesText.color = human.IsOnHonor ? UIFactory.Gold : Color.white;
            if (human.IsEliminated)
            {
                _ownStatusText.text = "SPECTATING";
            }
            else if (human.IsOnHonor)
            {
                _ownStatusText.text = "ON YOUR HONOR";
            }
            else if (humanTurn)
            {
                _ownStatusText.text = "YOUR TURN";
            }
            else if (humanDealer)
            {
                _ownStatusText.text = "DEALER";
            }
            else
            {
                _ownStatusText.text = "READY";
            }
            // Gold marks Honor, accent marks the current turn, and every other case is muted.
            _ownStatusText.color = human.IsOnHonor ? UIFactory.Gold : humanTurn ? UIFactory.Accent : UIFactory.Muted;

            for (int seat = 1; seat < 8; seat++)
            {
                Image panel = _seatPanels[seat];
                if (panel == null)
                {
                    continue;
                }

                if (seat >= _engine.Players.Count)
                {
                    panel.gameObject.SetActive(false);
                    continue;
                }

                panel.gameObject.SetActive(true);
                // Seats are moved to the spots for the real number of opponents, for example a
                // 4-player table uses the three-opponent layout.
                panel.rectTransform.anchoredPosition = GetOpponentSeatPosition(seat - 1, _engine.Players.Count - 1);
                PlayerState player = _engine.Players[seat];
                bool isTurn = _engine.CurrentPlayer != null && _engine.CurrentPlayer.Id == player.Id;
                bool isDealer = _engine.Dealer != null && _engine.Dealer.Id == player.Id;
                // The panel colour shows the current turn first, then eliminated players, then the
                // default.
                panel.color = isTurn ? new Color32(29, 103, 79, 255) : player.IsEliminated ? new Color32(35, 38, 44, 225) : new Color32(18, 27, 37, 247);
                _seatNames[seat].text = player.Name + (player.IsBot ? "  <color=#8EA4B9>BOT</color>" : string.Empty);
                _seatLives[seat].text = FormatLives(player.Lives);
                _seatLives[seat].color = player.IsOnHonor ? UIFactory.Gold : Color.white;
                string activity;
                if (player.IsEliminated)
                {
                    activity = "SPECTATING";
                }
                else if (player.IsOnHonor)
                {
                    activity = "ON HONOR";
                }
                else if (isTurn)
                {
                    activity = "TAKING TURN";
                }
                else if (isDealer)
                {
                    activity = "DEALER";
                }
                else
                {
                    activity = "READY";
                }
                // With bot scores on, a bot's hand value is added only while it holds at least 3
                // cards and the round is in play.
                if (_showDebugScores && player.IsBot && player.Hand.Count >= 3)
                {
                    if (_engine.Phase == GamePhase.Playing || _engine.Phase == GamePhase.FinalTurns)
                    {
                        activity += "  •  " + player.Score.Value;
                    }
                }

                _seatStatus[seat].text = activity;
                _seatStatus[seat].color = player.IsOnHonor ? UIFactory.Gold : isTurn ? UIFactory.Accent : UIFactory.Muted;

                for (int card = 0; card < 4; card++)
                {
                    CardView view = _seatCards[seat, card];
                    // Mini backs match the hand size and are shown only for active players after
                    // the first deal.
                    bool visible = player.IsActive && card < player.Hand.Count && _engine.RoundNumber > 0;
                    view.gameObject.SetActive(visible);
                    if (visible)
                    {
                        view.SetMiniBackVisual(null);
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds the hand from scratch every refresh. Cards can be clicked or dragged only on
        /// the human's turn, at the Discard stage, and outside an animation. The score line and the
        /// one-time Honor count are updated here too.
        /// </summary>
        private void RefreshHand()
        {
            foreach (CardView view in _handViews)
            {
                UnityEngine.Object.Destroy(view.gameObject);
            }
            _handViews.Clear();

            PlayerState human = _engine.Players[0];
            bool interactable = !_actionAnimating && _engine.CurrentPlayer != null && _engine.CurrentPlayer.Id == human.Id && _engine.Stage == TurnStage.Discard;

            foreach (Card card in human.Hand)
            {
                Card capturedCard = card;
                CardView view = CardView.Create(_handRoot, new Vector2(126f, 174f), "Hand Card");
                view.ShowCard(capturedCard, interactable);
                // Each card's handlers keep their own card and view, so a click or drop discards
                // exactly that card and animates from its view.
                view.SetClickAction(interactable, delegate { HumanDiscard(capturedCard, view); });
                if (interactable)
                {
                    // Dropping the card on the face-up pile's rect discards it, just like a click.
                    view.ConfigureDropTargets(delegate { HumanDiscard(capturedCard, view); }, _discardView.RectTransform);
                }
                else
                {
                    view.ClearDrag();
                }
                _handViews.Add(view);
            }

            HandScore score = human.Score;
            _humanScoreText.text = "BEST SUIT: " + score.Value + " " + SuitName(score.BestSuit).ToUpperInvariant();

            // Counted and saved only on the first refresh that finds the human on Honor;
            // _humanWasOnHonor stays true for the rest of the match.
            if (human.IsOnHonor && !_humanWasOnHonor)
            {
                _humanWasOnHonor = true;
                _stats.TimesOnHonor++;
                LocalStats.Save(_stats);
            }
        }

        /// <summary>
        /// Sets buttons and pile input from phase, stage and whose turn it is. DEAL shows in
        /// Dealing and RoundOver but works only for a human dealer. The draw actions need the
        /// human's DrawOrKnock stage in a playing phase. The turn text picks the first matching
        /// case.
        /// </summary>
        private void RefreshActions()
        {
            PlayerState human = _engine.Players[0];
            bool humanTurn = _engine.CurrentPlayer != null && _engine.CurrentPlayer.Id == human.Id && human.IsActive;
            bool needsDealer = _engine.Phase == GamePhase.Dealing || _engine.Phase == GamePhase.RoundOver;

            _dealButton.gameObject.SetActive(needsDealer);
            _dealButton.interactable = !_actionAnimating && needsDealer && _engine.Dealer != null && _engine.Dealer.Id == human.Id;

            bool canDraw = !_actionAnimating && humanTurn && _engine.Stage == TurnStage.DrawOrKnock && (_engine.Phase == GamePhase.Playing || _engine.Phase == GamePhase.FinalTurns);
            _drawDeckButton.gameObject.SetActive(!needsDealer);
            _drawDiscardButton.gameObject.SetActive(!needsDealer);
            _knockButton.gameObject.SetActive(!needsDealer);
            _drawDeckButton.interactable = canDraw;
            _drawDiscardButton.interactable = canDraw && _engine.FaceUpCard.HasValue;
            // Knocking is allowed only in Playing, not FinalTurns, and not while the human's hand
            // already scores 31.
            _knockButton.interactable = canDraw && _engine.Phase == GamePhase.Playing && !human.Score.IsThirtyOne;

            _deckView.SetClickAction(canDraw, HumanDrawDeck);
            if (canDraw)
            {
                // Dragging the deck onto the hand panel (the parent of the card row) draws from
                // it, just like a click.
                _deckView.ConfigureDropTargets(HumanDrawDeck, _handRoot.parent as RectTransform);
            }
            else
            {
                _deckView.ClearDrag();
            }

            bool canTakeDiscard = canDraw && _engine.FaceUpCard.HasValue;
            _discardView.SetClickAction(canTakeDiscard, HumanTakeDiscard);
            if (canTakeDiscard)
            {
                _discardView.ConfigureDropTargets(HumanTakeDiscard, _handRoot.parent as RectTransform);
            }
            else
            {
                _discardView.ClearDrag();
            }

            // The turn text checks dealing phases first, then spectating, a card in flight, the
            // discard step, the human's draw step, another player's turn, and finally no current
            // player.
            if (needsDealer)
            {
                _turnText.text = _engine.Dealer != null && _engine.Dealer.Id == human.Id ? "YOU ARE THE DEALER" : "WAITING FOR " + _engine.Dealer?.Name;
            }
            else if (human.IsEliminated)
            {
                _turnText.text = "YOU ARE SPECTATING";
            }
            else if (_actionAnimating)
            {
                _turnText.text = "MOVING CARD...";
            }
            else if (humanTurn && _engine.Stage == TurnStage.Discard)
            {
                _turnText.text = "CHOOSE A CARD TO DISCARD";
            }
            else if (humanTurn)
            {
                _turnText.text = "YOUR TURN — CLICK OR DRAG A PILE";
            }
            else if (_engine.CurrentPlayer != null)
            {
                _turnText.text = _engine.CurrentPlayer.Name + "'S TURN";
            }
            else
            {
                _turnText.text = "ROUND COMPLETE";
            }
        }

        /// <summary>
        /// Handles a finished round once. It records stats, then shows the match result if the
        /// match is over, or else the round result.
        /// </summary>
        private void HandleResolvedState()
        {
            if (_engine.LastRoundResult != null && _engine.LastRoundResult.RoundNumber > _handledRoundNumber)
            {
                _handledRoundNumber = _engine.LastRoundResult.RoundNumber;
                RecordRoundStats(_engine.LastRoundResult);

                if (_engine.Phase == GamePhase.MatchOver)
                {
                    ShowMatchResult();
                    return;
                }

                ShowRoundResult(_engine.LastRoundResult);
            }
        }

        /// <summary>
        /// Adds the round to local stats and saves. The human's entry has PlayerId 0, and its score
        /// updates both the all-time and the per-match highest. A knock counts as successful when
        /// the human knocked and did not lose a life, for example knocking with 27 while someone
        /// else has the lowest hand.
        /// </summary>
        private void RecordRoundStats(RoundResult result)
        {
            _stats.RoundsPlayed++;
            var human = result.Players.FirstOrDefault(player => player.PlayerId == 0);

            if (human != null)
            {
                _stats.HighestScore = Mathf.Max(_stats.HighestScore, human.Score);
                _matchHighestScore = Mathf.Max(_matchHighestScore, human.Score);

                if (human.HadThirtyOne)
                {
                    _stats.PerfectThirtyOnes++;
                }
            }

            if (result.KnockerId == 0 && !result.LifeLosers.Contains(0))
            {
                _stats.SuccessfulKnocks++;
            }

            LocalStats.Save(_stats);
        }

        /// <summary>
        /// Passes 0 as dealer id, so DealAnimationRoutine treats the deal as human and leaves
        /// _botBusy false.
        /// </summary>
        private void HumanDeal()
        {
            if (_actionAnimating || _engine == null)
            {
                return;
            }

            StartCoroutine(DealAnimationRoutine(0, "Cards dealt."));
        }

        private void HumanDrawDeck()
        {
            if (_actionAnimating || _engine == null)
            {
                return;
            }

            StartCoroutine(HumanDrawRoutine(false));
        }

        /// <summary>
        /// Also refuses when there is no face-up card, matching the button being greyed out.
        /// </summary>
        private void HumanTakeDiscard()
        {
            if (_actionAnimating || _engine == null || !_engine.FaceUpCard.HasValue)
            {
                return;
            }

            StartCoroutine(HumanDrawRoutine(true));
        }

        /// <summary>
        /// A missing source view is refused because the flight animation starts from that view.
        /// </summary>
        private void HumanDiscard(Card card, CardView sourceView)
        {
            if (_actionAnimating || _engine == null || sourceView == null)
            {
                return;
            }

            StartCoroutine(HumanDiscardRoutine(card, sourceView));
        }

        /// <summary>
        /// Knocking has no animation, so it runs through TryAction. _humanKnockRound and the saved
        /// Knocks count are updated only if the engine accepts the knock, because an exception
        /// skips the rest of the delegate.
        /// </summary>
        private void HumanKnock()
        {
            if (_actionAnimating)
            {
                return;
            }

            TryAction(delegate
            {
                _engine.Knock(0);
                _humanKnockRound = _engine.RoundNumber;
                _stats.Knocks++;
                LocalStats.Save(_stats);
                _audio.PlayKnock();
            }, "You knocked. Everyone else gets one final turn.");
        }

        /// <summary>
        /// Locks input and redraws the buttons, flies a card from the chosen pile to the hand, and
        /// only then asks the engine to draw. A face-down deck card is flown as null, while a taken
        /// discard is shown face up.
        /// </summary>
        private IEnumerator HumanDrawRoutine(bool fromDiscard)
        {
            _actionAnimating = true;
            RefreshActions();

            Card? animatedCard = fromDiscard ? _engine.FaceUpCard : null;
            RectTransform source = fromDiscard ? _discardView.RectTransform : _deckView.RectTransform;

            yield return CardMotionAnimator.Move(
                _canvas,
                source,
                _handRoot,
                animatedCard,
                ShowdownVisuals.SelectedCardBackKey,
                0.26f);

            // The animation is awaited before the try block because C# does not allow yield return
            // inside a try block that has a catch clause.
            try
            {
                if (fromDiscard)
                {
                    _engine.DrawDiscard(0);
                }
                else
                {
                    _engine.DrawStock(0);
                }

                _audio.PlayDraw();
                RefreshGame();
                ShowToast(fromDiscard ? "Took the face-up card." : "Drew from the deck.");
            }
            catch (Exception exception)
            {
                ShowToast(exception.Message);
            }
            finally
            {
                // The finally block clears the flag and redraws again. The refresh inside the try
                // ran while _actionAnimating was still true, so the new hand would otherwise stay
                // non-interactive until something else refreshed it.
                _actionAnimating = false;
                RefreshGame();
            }
        }

        /// <summary>
        /// Flies the chosen card from its hand view to the pile, then tells the engine to discard
        /// it. The finally block clears the lock and redraws, which also destroys the old hand
        /// views.
        /// </summary>
        private IEnumerator HumanDiscardRoutine(Card card, CardView sourceView)
        {
            _actionAnimating = true;
            RefreshActions();

            yield return CardMotionAnimator.Move(
                _canvas,
                sourceView.RectTransform,
                _discardView.RectTransform,
                card,
                null,
                0.24f);

            try
            {
                _engine.Discard(0, card);
                _audio.PlayDiscard();
                ShowToast("Card discarded.");
            }
            catch (Exception exception)
            {
                ShowToast(exception.Message);
            }
            finally
            {
                _actionAnimating = false;
                RefreshGame();
            }
        }

        /// <summary>
        /// The engine deals first, so a failed deal shows its message and clears the flags without
        /// any animation. The flights that follow are only cosmetic. A non-zero dealer id marks the
        /// deal as bot work through _botBusy, so Update stays idle until the routine ends.
        /// </summary>
        private IEnumerator DealAnimationRoutine(int dealerId, string message)
        {
            _actionAnimating = true;
            _botBusy = dealerId != 0;
            RefreshActions();

            try
            {
                _engine.DealRound(dealerId);
                _audio.PlayDeal();
            }
            catch (Exception exception)
            {
                _actionAnimating = false;
                _botBusy = false;
                ShowToast(exception.Message);
                yield break;
            }

            // Three passes over active players with a 0.045-second real-time gap. With 4 active
            // players that is 12 flights, about 0.54 seconds, plus a final 0.25-second settle
            // before the table is redrawn.
            for (int cardRound = 0; cardRound < 3; cardRound++)
            {
                foreach (PlayerState player in _engine.Players.Where(item => item.IsActive))
                {
                    RectTransform target = GetPlayerCardTarget(player.Id);
                    // The flights are started and not awaited, so cards overlap in the air while
                    // the loop keeps its own pace.
                    StartCoroutine(CardMotionAnimator.Move(
                        _canvas,
                        _deckView.RectTransform,
                        target,
                        null,
                        ShowdownVisuals.SelectedCardBackKey,
                        0.22f,
                        new Vector2(95f, 135f)));
                    _audio.PlayDraw();
                    yield return new WaitForSecondsRealtime(0.045f);
                }
            }

            yield return new WaitForSecondsRealtime(0.25f);
            _actionAnimating = false;
            _botBusy = false;
            RefreshGame();
            ShowToast(message);
        }

        /// <summary>
        /// The human's cards fly to the hand row. Any other id with a built seat flies to that
        /// seat's panel, and ids out of range or without a seat fall back to the hand row.
        /// </summary>
        private RectTransform GetPlayerCardTarget(int playerId)
        {
            if (playerId == 0 || playerId >= _seatPanels.Length || _seatPanels[playerId] == null)
            {
                return _handRoot;
            }

            return _seatPanels[playerId].rectTransform;
        }

        /// <summary>
        /// Runs an engine action that needs no animation and redraws on success. An engine
        /// exception becomes a toast instead of escaping. It does nothing when no match exists or a
        /// card is in flight.
        /// </summary>
        private void TryAction(Action action, string success)
        {
            if (_engine == null || _actionAnimating)
            {
                return;
            }

            try
            {
                action();
                RefreshGame();
                ShowToast(success);
            }
            catch (Exception exception)
            {
                ShowToast(exception.Message);
            }
        }

        /// <summary>
        /// Waits the bot delay in scaled time, then checks again that a bot still has to deal,
        /// since the player may have left or the state may have moved on. The dealer's id and name
        /// are captured before the nested deal routine runs.
        /// </summary>
        private IEnumerator BotDealRoutine()
        {
            _botBusy = true;
            yield return new WaitForSeconds(_botDelay);

            if (_engine == null || _engine.Dealer == null || !_engine.Dealer.IsBot ||
                (_engine.Phase != GamePhase.Dealing && _engine.Phase != GamePhase.RoundOver))
            {
                _botBusy = false;
                yield break;
            }

            int dealerId = _engine.Dealer.Id;
            string dealerName = _engine.Dealer.Name;
            _botBusy = false;
            yield return DealAnimationRoutine(dealerId, dealerName + " dealt the cards.");
        }

        /// <summary>
        /// Plays one bot turn in steps: wait, check it is still this bot's turn, optionally knock,
        /// fly and draw, pause, check again, then fly and discard. Every early exit clears
        /// _botBusy, and exits after the animation lock was set clear _actionAnimating too, so
        /// Update can schedule the next step.
        /// </summary>
        private IEnumerator BotTurnRoutine(int expectedId)
        {
            _botBusy = true;
            yield return new WaitForSeconds(_botDelay);

            PlayerState bot = _engine?.CurrentPlayer;
            if (bot == null || !bot.IsBot || bot.Id != expectedId ||
                (_engine.Phase != GamePhase.Playing && _engine.Phase != GamePhase.FinalTurns))
            {
                _botBusy = false;
                yield break;
            }

            string botName = bot.Name;
            // Knocking is considered only at the start of a turn in Playing. Once someone has
            // knocked (FinalTurns), the bot always draws.
            if (_engine.Stage == TurnStage.DrawOrKnock)
            {
                int activeCount = _engine.Players.Count(player => player.IsActive);
                if (_engine.Phase == GamePhase.Playing && BotBrain.ShouldKnock(bot.Hand, activeCount, _difficulty))
                {
                    try
                    {
                        // The score is read before Knock so the toast shows the hand the bot
                        // knocked with.
                        int knockScore = bot.Score.Value;
                        _engine.Knock(bot.Id);
                        _audio.PlayKnock();
                        RefreshGame();
                        ShowToast(bot.Name + " knocked with " + knockScore + ".");
                    }
                    catch (Exception exception)
                    {
                        ShowToast(exception.Message);
                    }

                    _botBusy = false;
                    yield break;
                }
            }

            // The bot looks at the face-up card only when one exists; otherwise it draws from the
            // deck.
            bool tookDiscard = _engine.FaceUpCard.HasValue && BotBrain.ShouldTakeDiscard(bot.Hand, _engine.FaceUpCard.Value, _difficulty);
            Card? animatedCard = tookDiscard ? _engine.FaceUpCard : null;
            RectTransform source = tookDiscard ? _discardView.RectTransform : _deckView.RectTransform;

            _actionAnimating = true;
            RefreshActions();
            yield return CardMotionAnimator.Move(
                _canvas,
                source,
                GetPlayerCardTarget(bot.Id),
                animatedCard,
                ShowdownVisuals.SelectedCardBackKey,
                0.25f,
                new Vector2(92f, 130f));

            Card drawnCard;
            try
            {
                // The drawn card is kept so ChooseDiscard can take it into account.
                drawnCard = tookDiscard ? _engine.DrawDiscard(bot.Id) : _engine.DrawStock(bot.Id);
                _audio.PlayDraw();
                RefreshGame();
            }
            catch (Exception exception)
            {
                _actionAnimating = false;
                _botBusy = false;
                ShowToast(exception.Message);
                yield break;
            }

            // Pause between draw and discard: half the bot delay, but at least 0.12 seconds. For
            // example 0.65 gives 0.325 and 0.20 gives 0.12.
            yield return new WaitForSeconds(Mathf.Max(0.12f, _botDelay * 0.50f));

            bot = _engine?.CurrentPlayer;
            // Checks again after the pause that the same bot still has to discard; if anything
            // changed, it unlocks and redraws without discarding.
            if (bot == null || bot.Id != expectedId || _engine.Stage != TurnStage.Discard)
            {
                _actionAnimating = false;
                _botBusy = false;
                RefreshGame();
                yield break;
            }

            Card discard = BotBrain.ChooseDiscard(bot.Hand, tookDiscard, drawnCard, _difficulty);
            yield return CardMotionAnimator.Move(
                _canvas,
                GetPlayerCardTarget(bot.Id),
                _discardView.RectTransform,
                discard,
                null,
                0.25f,
                new Vector2(92f, 130f));

            try
            {
                _engine.Discard(bot.Id, discard);
                _audio.PlayDiscard();
                // The toast names how the bot drew, not which card it discarded.
                ShowToast(tookDiscard ? botName + " took the face-up card." : botName + " drew from the deck.");
            }
            catch (Exception exception)
            {
                ShowToast(exception.Message);
            }

            _actionAnimating = false;
            _botBusy = false;
            RefreshGame();
        }

        /// <summary>
        /// Fills the shared modal with the round's title, winners and one tile per player. Escape
        /// is off, so only CONTINUE moves on. The life-loss sound plays only when the human is
        /// among the losers.
        /// </summary>
        private void ShowRoundResult(RoundResult result)
        {
            _audio.PlayRoundResult();
            if (result.LifeLosers.Contains(0))
            {
                _audio.PlayLifeLoss();
            }
            _modalOpen = true;
            _escapeClosesModal = false;
            _escapeModalAction = null;
            ClearModal();
            UIFactory.SetCenteredRect(_modalContent, Vector2.zero, new Vector2(1080f, 660f));
            // The best score is 0 when the result has no players, which avoids calling Max on an
            // empty list.
            int bestScore = result.Players.Count == 0 ? 0 : result.Players.Max(player => player.Score);
            // A 31 round takes its winners from the result's Winners list. Any other round treats
            // everyone tied on the best score as winners, for example scores 28, 28 and 17 give
            // two winners, joined with commas.
            List<RoundPlayerResult> winners = result.EndedByThirtyOne
                ? result.Players.Where(player => result.Winners.Contains(player.PlayerId)).ToList()
                : result.Players.Where(player => player.Score == bestScore).ToList();
            string roundWinnerNames = winners.Count == 0 ? "NO ROUND WINNER" : string.Join(", ", winners.Select(player => player.Name));
            string title = result.EndedByThirtyOne ? "PERFECT 31" : "ROUND COMPLETE";
            string subtitle = result.EndedByThirtyOne
                ? roundWinnerNames + " made 31. Every other active player loses 1 life."
                : "ROUND WINNER: " + roundWinnerNames + "  •  BEST HAND: " + bestScore;

            Text titleText = UIFactory.CreateText(_modalContent, "Title", title, 45, Color.white, TextAnchor.UpperCenter, FontStyle.Bold);
            titleText.rectTransform.offsetMin = new Vector2(25f, 576f);
            titleText.rectTransform.offsetMax = new Vector2(-25f, -24f);

            Text subtitleText = UIFactory.CreateText(_modalContent, "Subtitle", subtitle, 19, UIFactory.Muted, TextAnchor.UpperCenter, FontStyle.Bold);
            subtitleText.rectTransform.offsetMin = new Vector2(45f, 532f);
            subtitleText.rectTransform.offsetMax = new Vector2(-45f, -76f);

            RectTransform wrapper = UIFactory.CreateRect(_modalContent, "Revealed Hands", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
            UIFactory.SetCenteredRect(wrapper, new Vector2(0f, -18f), new Vector2(1010f, 400f));
            // Four fixed columns of 242 x 188 tiles, so an 8-player table fills two rows.
            GridLayoutGroup grid = wrapper.gameObject.AddComponent<GridLayoutGroup>();
            grid.cellSize = new Vector2(242f, 188f);
            grid.spacing = new Vector2(10f, 10f);
            grid.padding = new RectOffset(4, 4, 4, 4);
            grid.childAlignment = TextAnchor.UpperCenter;
            grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            grid.constraintCount = 4;

            // Tiles are ordered by score, highest first, and ties by name.
            foreach (RoundPlayerResult player in result.Players.OrderByDescending(item => item.Score).ThenBy(item => item.Name))
            {
                BuildRoundResultTile(wrapper, player, winners.Any(winner => winner.PlayerId == player.PlayerId));
            }

            Button continueButton = UIFactory.CreateButton(_modalContent, "CONTINUE", CloseRoundModal, UIFactory.Accent, new Vector2(320f, 54f));
            RectTransform continueRect = continueButton.GetComponent<RectTransform>();
            continueRect.anchorMin = new Vector2(0.5f, 0f);
            continueRect.anchorMax = new Vector2(0.5f, 0f);
            continueRect.pivot = new Vector2(0.5f, 0f);
            continueRect.anchoredPosition = new Vector2(0f, 18f);
            _modalBackdrop.SetActive(true);
        }

        /// <summary>
        /// Colours a tile gold for a round winner, red for a life loss, and faint otherwise, then
        /// shows name, score and suit, up to four cards, and lives. A lost life counts whether it
        /// comes from the player entry or from the round's LifeLosers list.
        /// </summary>
        private void BuildRoundResultTile(Transform parent, RoundPlayerResult result, bool roundWinner)
        {
            bool lostLife = result.LostLife || (_engine?.LastRoundResult?.LifeLosers.Contains(result.PlayerId) ?? false);
            Color background = roundWinner
                ? new Color(0.24f, 0.18f, 0.04f, 0.96f)
                : lostLife
                    ? new Color(0.22f, 0.06f, 0.08f, 0.96f)
                    : new Color(1f, 1f, 1f, 0.055f);

            Image tile = UIFactory.CreatePanel(parent, "Result " + result.Name, background, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);

            Text name = UIFactory.CreateText(
              tile.transform,
              "Name",
              (roundWinner ? "<color=#FFC143>★ </color>" : string.Empty) + "<b>" + result.Name + "</b>",
              18,
              Color.white,
              TextAnchor.UpperCenter,
              FontStyle.Bold);
            name.rectTransform.offsetMin = new Vector2(8f, 150f);
            name.rectTransform.offsetMax = new Vector2(-8f, -7f);

            Text score = UIFactory.CreateText(
              tile.transform,
              "Score",
              result.Score + " " + SuitName(result.Suit).ToUpperInvariant(),
              15,
              roundWinner ? UIFactory.Gold : UIFactory.Accent,
              TextAnchor.UpperCenter,
              FontStyle.Bold);
            score.rectTransform.offsetMin = new Vector2(8f, 124f);
            score.rectTransform.offsetMax = new Vector2(-8f, -32f);

            RectTransform cardsRect = UIFactory.CreateRect(tile.transform, "Cards", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
            UIFactory.SetCenteredRect(cardsRect, new Vector2(0f, -10f), new Vector2(220f, 76f));
            HorizontalLayoutGroup cardsLayout = cardsRect.gameObject.AddComponent<HorizontalLayoutGroup>();
            cardsLayout.spacing = 5f;
            cardsLayout.childAlignment = TextAnchor.MiddleCenter;
            cardsLayout.childControlWidth = false;
            cardsLayout.childControlHeight = false;

            foreach (Card card in result.Cards.Take(4))
            {
                CardView view = CardView.Create(cardsRect, new Vector2(48f, 68f), "Revealed Card");
                view.ShowCard(card);
            }

            // Lives are read from the engine after the round, so they already include this round's
            // loss; a player missing from the engine shows 0.
            int currentLives = _engine?.Players.FirstOrDefault(player => player.Id == result.PlayerId)?.Lives ?? 0;
            // Lives before the round are rebuilt as current plus one, capped at 5. For example 3
            // left after a loss shows "♥ ♥ ♥  H → ♥ ♥  H".
            int previousLives = lostLife ? Mathf.Min(5, currentLives + 1) : currentLives;
            string lifeText = lostLife
                ? "<color=#EF4C5C><b>LIFE LOST</b></color>  " + FormatLives(previousLives) + "  →  " + FormatLives(currentLives)
                : "LIVES  " + FormatLives(currentLives);
            Text life = UIFactory.CreateText(tile.transform, "Life Result", lifeText, 13, Color.white, TextAnchor.LowerCenter, FontStyle.Bold);
            life.rectTransform.offsetMin = new Vector2(7f, 5f);
            life.rectTransform.offsetMax = new Vector2(-7f, -158f);
        }

        /// <summary>
        /// Closes the result and redraws. When a bot deals next, it starts the bot deal here at
        /// once instead of waiting for Update.
        /// </summary>
        private void CloseRoundModal()
        {
            _modalBackdrop.SetActive(false);
            _modalOpen = false;
            _escapeClosesModal = false;
            _escapeModalAction = null;
            RefreshGame();

            if (_engine != null && _engine.Dealer != null && _engine.Dealer.IsBot && _engine.Phase == GamePhase.RoundOver)
            {
                StartCoroutine(BotDealRoutine());
            }
        }

        /// <summary>
        /// Escape is disabled here too. A human win adds to MatchesWon. Signed-in players also
        /// report the match, with placement 1 for a win and otherwise the table size, at least 2,
        /// and this match's 31s, knocks, honor and best hand. For example a loss at a 4-player
        /// table reports 4. The highest score sent is held to 0 to 31.
        /// </summary>
        private void ShowMatchResult()
        {
            _audio.PlayVictory();
            _modalOpen = true;
            _escapeClosesModal = false;
            _escapeModalAction = null;
            ClearModal();
            PlayerState winner = _engine.MatchWinner;
            bool humanWon = winner != null && winner.Id == 0;
            if (humanWon)
            {
                _stats.MatchesWon++;
                LocalStats.Save(_stats);
            }

            // Each report gets a fresh GUID in "N" format, 32 hex digits without hyphens. The
            // per-match counts are the current stats minus the start snapshot, for example 13
            // knocks now against 10 at the start reports 3.
            if (ShowdownAccountManager.Instance != null && ShowdownAccountManager.Instance.IsSignedIn)
        { ShowdownAccountManager.Instance.ReportUnrankedMatch(new UnrankedMatchReportRequest { match_id = System.Guid.NewGuid().ToString("N"), placement = humanWon ? 1 : Mathf.Max(2, _engine.Players.Count), player_count = _engine.Players.Count, won = humanWon, rounds_played = _engine.RoundNumber, perfect_thirty_ones = _stats.PerfectThirtyOnes - _matchStartStats.PerfectThirtyOnes, knocks = _stats.Knocks - _matchStartStats.Knocks, successful_knocks = _stats.SuccessfulKnocks - _matchStartStats.SuccessfulKnocks, times_on_honor = _stats.TimesOnHonor - _matchStartStats.TimesOnHonor, highest_score = Mathf.Clamp(_matchHighestScore, 0, 31) }); }
            Text winnerText = UIFactory.CreateText(_modalContent, "Title", humanWon ? "YOU WIN!" : (winner?.Name ?? "NO ONE") + " WINS", 57, humanWon ? UIFactory.Gold : Color.white, TextAnchor.UpperCenter, FontStyle.Bold);
            winnerText.rectTransform.offsetMin = new Vector2(30f, 640f);
            winnerText.rectTransform.offsetMax = new Vector2(-30f, -35f);

            Text subtitle = UIFactory.CreateText(_modalContent, "Subtitle", "MATCH COMPLETE AFTER " + _engine.RoundNumber + " ROUNDS", 21, UIFactory.Muted, TextAnchor.UpperCenter, FontStyle.Bold);
            subtitle.rectTransform.offsetMin = new Vector2(30f, 585f);
            subtitle.rectTransform.offsetMax = new Vector2(-30f, -95f);

            StringBuilder builder = new StringBuilder();
            // Standings are sorted by lives, most first; players still active are labelled WINNER
            // and the rest ELIMINATED.
            foreach (PlayerState player in _engine.Players.OrderByDescending(item => item.Lives))
            {
                // The format pads each name on the right to 18 characters so the labels line up.
                builder.AppendLine(string.Format("{0,-18}  {1}", player.Name, player.IsActive ? "WINNER" : "ELIMINATED"));
            }

            Text standings = UIFactory.CreateText(_modalContent, "Standings", builder.ToString(), 28, new Color32(226, 232, 239, 255), TextAnchor.UpperCenter, FontStyle.Bold);
            standings.rectTransform.offsetMin = new Vector2(80f, 190f);
            standings.rectTransform.offsetMax = new Vector2(-80f, -180f);

            RectTransform row = UIFactory.CreateRect(_modalContent, "Buttons", new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), Vector2.zero, Vector2.zero);
            UIFactory.SetCenteredRect(row, new Vector2(0f, 62f), new Vector2(760f, 70f));
            HorizontalLayoutGroup layout = row.gameObject.AddComponent<HorizontalLayoutGroup>();
            layout.spacing = 18f;
            layout.childAlignment = TextAnchor.MiddleCenter;
            layout.childControlWidth = false;
            layout.childControlHeight = false;

            UIFactory.CreateButton(row, "MAIN MENU", ReturnToMainMenu, UIFactory.PanelSoft, new Vector2(300f, 62f));
            // PLAY AGAIN closes the modal and opens the lobby. ShowOnly hides the table, so
            // Update's bot check stops until START MATCH replaces the engine.
            UIFactory.CreateButton(row, "PLAY AGAIN", delegate
            {
                _modalBackdrop.SetActive(false);
                _modalOpen = false;
                ShowLobby();
            }, UIFactory.Accent, new Vector2(340f, 62f));

            _modalBackdrop.SetActive(true);
        }

        /// <summary>
        /// Escape and CANCEL both close the box and leave the match running; LEAVE abandons it
        /// through ReturnToMainMenu.
        /// </summary>
        private void ConfirmLeaveMatch()
        {
            _modalOpen = true;
            _escapeClosesModal = true;
            _escapeModalAction = CloseSimpleModal;
            ClearModal();
            Text title = UIFactory.CreateText(_modalContent, "Title", "LEAVE MATCH?", 49, Color.white, TextAnchor.UpperCenter, FontStyle.Bold);
            title.rectTransform.offsetMin = new Vector2(30f, 610f);
            title.rectTransform.offsetMax = new Vector2(-30f, -70f);

            Text body = UIFactory.CreateText(_modalContent, "Body", "The current offline match will be abandoned.", 25, UIFactory.Muted, TextAnchor.MiddleCenter, FontStyle.Normal);
            body.rectTransform.offsetMin = new Vector2(60f, 300f);
            body.rectTransform.offsetMax = new Vector2(-60f, -240f);

            RectTransform row = UIFactory.CreateRect(_modalContent, "Buttons", new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), Vector2.zero, Vector2.zero);
            UIFactory.SetCenteredRect(row, new Vector2(0f, 80f), new Vector2(720f, 70f));
            HorizontalLayoutGroup layout = row.gameObject.AddComponent<HorizontalLayoutGroup>();
            layout.spacing = 18f;
            layout.childAlignment = TextAnchor.MiddleCenter;
            layout.childControlWidth = false;
            layout.childControlHeight = false;

            UIFactory.CreateButton(row, "CANCEL", CloseSimpleModal, UIFactory.PanelSoft, new Vector2(300f, 62f));
            UIFactory.CreateButton(row, "LEAVE", ReturnToMainMenu, UIFactory.Danger, new Vector2(300f, 62f));

            _modalBackdrop.SetActive(true);
        }

        /// <summary>
        /// Stops every coroutine on this object, including bot turns and animations, and drops the
        /// engine so Update schedules nothing more; the toast's hide timer starts again. The
        /// settings overlay is closed as well in case it was open over the table.
        /// </summary>
        private void ReturnToMainMenu()
        {
            StopAllCoroutines();
            if (_toastRoutine != null) _toastRoutine = StartCoroutine(HideToastRoutine());
            _engine = null;
            _botBusy = false;
            _modalOpen = false;
            _escapeClosesModal = false;
            _escapeModalAction = null;
            _modalBackdrop.SetActive(false);
            _settingsPanel.SetActive(false);
            ShowOnly(_mainPanel);
            _audio.PlayMusic(MusicContext.Menu);
        }

        /// <summary>
        /// Resets the content to its default 1120 x 780 and removes all previous children, going
        /// from the last child down. Callers that need another size set it after this call.
        /// </summary>
        private void ClearModal()
        {
            UIFactory.SetCenteredRect(_modalContent, Vector2.zero, new Vector2(1120f, 780f));
            for (int index = _modalContent.childCount - 1; index >= 0; index--)
            {
                Destroy(_modalContent.GetChild(index).gameObject);
            }
        }

        /// <summary>
        /// Shows exactly one of the main panels and hides the rest, settings included, so any
        /// overlay closes too. It also clears running card animations and the animation lock. The
        /// menu background shows only on the main menu, the table background is always hidden, and
        /// the account button is visible only on the main menu.
        /// </summary>
        private void ShowOnly(GameObject target)
        {
            CardMotionAnimator.ClearAll();
            _actionAnimating = false;
            GameObject[] panels = { _mainPanel, _lobbyPanel, _gamePanel, _statsPanel, _rulesPanel, _settingsPanel, _cardBackPanel, _onlinePanel, _rankedPanel };
            foreach (GameObject panel in panels)
            {
                if (panel != null)
                {
                    panel.SetActive(panel == target);
                }
            }

            bool isMainMenu = target == _mainPanel;
            if (_menuBackgroundImage != null)
            {
                _menuBackgroundImage.gameObject.SetActive(isMainMenu && _menuBackgroundImage.sprite != null);

                if (isMainMenu)
                {
                    _menuBackgroundImage.transform.SetSiblingIndex(1);
                }
            }

            if (_tableBackgroundImage != null)
            {
                _tableBackgroundImage.gameObject.SetActive(false);
            }

            if (target == _mainPanel)
            {
                // Moves the menu to the top of the draw order so it is not hidden behind panels
                // built later.
                _mainPanel.transform.SetAsLastSibling();
            }

            ShowdownAccountOverlay.Instance?.SetButtonVisible(isMainMenu);
        }

        /// <summary>
        /// Shows local or cached account stats at once. For a real account it also asks for a fresh
        /// profile and rebuilds the panels once that request finishes or times out.
        /// </summary>
        private void OpenStatsPanel()
        {
            ShowOnly(_statsPanel);
            RefreshStatsPanel();

            ShowdownAccountManager manager = ResolveAccountManager();
            if (manager != null && manager.IsSignedIn && !manager.IsGuest)
            {
                manager.RefreshProfile();
                StartCoroutine(RefreshAccountPanelsAfterRequest());
            }
        }

        /// <summary>
        /// Reloads visuals so newly added backs appear, starts the preview at the selected back,
        /// and makes sure that back is allowed before drawing. Account players get the same
        /// refresh-after-request as the stats screen.
        /// </summary>
        private void OpenCardBackRewards()
        {
            ShowdownVisuals.Reload();
            _cardBackIndex = FindSelectedCardBackIndex();
            EnsureSelectedCardBackIsUnlocked();
            RefreshCardBackPanel();
            ShowOnly(_cardBackPanel);

            ShowdownAccountManager manager = ResolveAccountManager();
            if (manager != null && manager.IsSignedIn && !manager.IsGuest)
            {
                manager.RefreshProfile();
                StartCoroutine(RefreshAccountPanelsAfterRequest());
            }
        }

        /// <summary>
        /// Waits one frame so the profile request can mark the manager busy, then polls IsBusy for
        /// up to 5 seconds of unscaled time. After that it rebuilds the stats text and card-back
        /// panel whether or not the request finished.
        /// </summary>
        private IEnumerator RefreshAccountPanelsAfterRequest()
        {
            yield return null;
            ShowdownAccountManager manager = ResolveAccountManager();
            float timeout = 5f;
            while (manager != null && manager.IsBusy && timeout > 0f)
            {
                timeout -= Time.unscaledDeltaTime;
                yield return null;
            }

            RefreshStatsPanel();
            EnsureSelectedCardBackIsUnlocked();
            RefreshCardBackPanel();
        }
        private void RefreshStatsPanel()
        {
            if (_statsText != null)
            {
                _statsText.text = BuildStatsText();
            }
        }

        /// <summary>
        /// Builds the stats text from GetProgressStats. An account adds a username header and a
        /// rank-points row, and the source line says whether the numbers are account or local.
        /// Rich-text tags set colour, size and bold, and the spaces line the values up.
        /// </summary>
        private string BuildStatsText()
        {
            ShowdownAccountProfile accountProfile = GetSignedInProfile();
            LocalStatsData displayedStats = GetProgressStats();
            bool hasAccount = accountProfile != null;
            string source = accountProfile != null
                ? "Saved to your 31 Showdown account and shared across PCs."
                : "Stored locally on this PC for Offline play. Guest progress is not saved.";
            string accountHeader = hasAccount
                ? "<color=#28E09A><b>ACCOUNT: " + (accountProfile.username ?? "PLAYER").ToUpperInvariant() + "</b></color>\n\n"
                : string.Empty;
            string rankRow = hasAccount ? "\n\nRANK POINTS                        <b>" + accountProfile.rank_points + "</b>" : string.Empty;

            return "<size=18><color=#8E9DB0>" + source + "</color></size>\n\n" +
                   accountHeader +
                   string.Format("MATCHES PLAYED                     <b>{0}</b>\n\n", displayedStats.MatchesPlayed) +
                   string.Format("MATCHES WON                        <b>{0}</b>\n\n", displayedStats.MatchesWon) +
                   string.Format("ROUNDS PLAYED                      <b>{0}</b>\n\n", displayedStats.RoundsPlayed) +
                   string.Format("PERFECT 31s                        <b>{0}</b>\n\n", displayedStats.PerfectThirtyOnes) +
                   string.Format("KNOCKS                             <b>{0}</b>\n\n", displayedStats.Knocks) +
                   string.Format("SUCCESSFUL KNOCKS                  <b>{0}</b>\n\n", displayedStats.SuccessfulKnocks) +
                   string.Format("TIMES ON YOUR HONOR                <b>{0}</b>\n\n", displayedStats.TimesOnHonor) +
                   string.Format("HIGHEST RECORDED HAND              <b>{0}</b>", displayedStats.HighestScore) +
                   rankRow;
        }

        /// <summary>
        /// Turns a life count into rich text: 0 or less shows a grey dash, 1 shows a gold H alone,
        /// and n above 1 shows n - 1 red hearts and then H. For example 3 gives two hearts followed
        /// by H.
        /// </summary>
        private static string FormatLives(int lives)
        {
            if (lives <= 0)
            {
                return "<color=#8EA4B9>-</color>";
            }

            if (lives == 1)
            {
                return "<color=#FFC143><b>H</b></color>";
            }

            return string.Join(" ", Enumerable.Repeat("<color=#EF4C5C>♥</color>", Mathf.Max(0, lives - 1))) + "  <color=#FFC143><b>H</b></color>";
        }


        /// <summary>
        /// The left column of the rules screen; it is read once when the panel is built.
        /// </summary>
        private static string BuildRulesText()
        {
            return "<color=#FFC143><b>GOAL</b></color>\n" +
                   "Build the highest total using cards from <b>one suit</b>. The best possible hand is <color=#FFC143><b>31</b></color>.\n\n" +
                   "<color=#28E09A><b>CARD VALUES</b></color>\n" +
                   "<b>Ace = 11</b>\n" +
                   "<b>King, Queen, Jack = 10</b>\n" +
                   "Number cards use their printed value.\n\n" +
                   "<color=#4FA3FF><b>YOUR TURN</b></color>\n" +
                   "<b>1.</b> Choose <color=#28E09A><b>DRAW DECK</b></color> or <color=#4FA3FF><b>TAKE DISCARD</b></color>.\n" +
                   "<b>2.</b> You temporarily hold 4 cards.\n" +
                   "<b>3.</b> Discard 1 card to finish your turn and return to 3 cards.\n\n" +
                   "<color=#FFC143><b>ACTION BUTTONS</b></color>\n" +
                   "<color=#28E09A><b>DRAW DECK</b></color>\n" +
                   "Take the top hidden card.\n\n" +
                   "<color=#4FA3FF><b>TAKE DISCARD</b></color>\n" +
                   "Take the visible discard-pile card.\n\n" +
                   "<color=#EF4C5C><b>KNOCK</b></color>\n" +
                   "End your turn without drawing. Every other active player gets one final turn.";
        }


        /// <summary>
        /// The right column of the rules screen; BuildInfoPanel reads it once for the help layout.
        /// </summary>
        private static string BuildRulesRightText()
        {
            return "<color=#FFC143><b>LOBBY BUTTONS</b></color>\n" +
                   "<color=#4FA3FF><b>READY UP</b></color>  Mark yourself ready.\n" +
                   "<color=#28E09A><b>START</b></color>  Start when all humans are ready.\n" +
                   "<color=#FFC143><b>FORCE START</b></color>  Host starts immediately.\n" +
                   "<color=#28E09A><b>TABLE</b></color>  Host changes casual settings and bots.\n" +
                   "<color=#FFC143><b>NEXT ROUND</b></color>  Host continues after results.\n\n" +
                   "<color=#B48CFF><b>SCORING</b></color>\n" +
                   "Only one suit counts. The game scores whichever suit in your hand has the highest total.\n\n" +
                   "<color=#FFC143><b>PERFECT 31</b></color>\n" +
                   "Making 31 ends the round immediately. Every other active player loses 1 life.\n\n" +
                   "<color=#EF4C5C><b>AFTER A KNOCK</b></color>\n" +
                   "Every other active player gets 1 final turn. Then hands reveal. The lowest same-suit total loses 1 life. Ties for lowest all lose a life.\n\n" +
                   "<color=#FFC143><b>LIVES + HONOR</b></color>\n" +
                   "Default play uses 4 hearts plus a final <b>H</b> for Honor. With only Honor remaining, you are on your last life. Lose Honor and you spectate until the match ends.";
        }


        /// <summary>
        /// Replaces any visible message and restarts the hide timer, so a burst of toasts leaves
        /// only the newest one, shown for the full time.
        /// </summary>
        private void ShowToast(string message)
        {
            if (_toastText == null)
            {
                return;
            }

            _toastText.text = message;
            _toastText.transform.parent.gameObject.SetActive(true);
            if (_toastRoutine != null)
            {
                StopCoroutine(_toastRoutine);
            }
            _toastRoutine = StartCoroutine(HideToastRoutine());
        }

        /// <summary>
        /// Hides the toast after 2.25 seconds of scaled time, unlike the deal animation's real-time
        /// waits.
        /// </summary>
        private IEnumerator HideToastRoutine()
        {
            yield return new WaitForSeconds(2.25f);
            if (_toastText != null)
            {
                _toastText.transform.parent.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Gives English names for the four suits and falls back to the enum name for any other
        /// value.
        /// </summary>
        private static string SuitName(CardSuit suit)
        {
            switch (suit)
            {
                case CardSuit.Clubs: return "Clubs";
                case CardSuit.Diamonds: return "Diamonds";
                case CardSuit.Hearts: return "Hearts";
                case CardSuit.Spades: return "Spades";
                default: return suit.ToString();
            }
        }
    }
}
