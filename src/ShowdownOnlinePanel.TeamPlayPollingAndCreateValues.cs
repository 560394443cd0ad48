/*
 * Drives the online table screen. The create-table fields are changed by paired Decrease/Increase
 * handlers and drawn by RefreshCreateValues. The team-play swap flow validates its armed selection
 * against each new game state, takes a teammate card and then one of the player's own cards, and
 * sends the exchange straight away. Network work runs as coroutines guarded by _busy, which
 * SetBusy sets; the leave routines clear _room and stop polling only after the server confirms.
 * PollRoutine replaces _room with each fetched state every half second, renews a non-guest session
 * once on a 401, and returns to the browser when membership is lost.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Showdown31
{
    public sealed partial class ShowdownOnlinePanel : MonoBehaviour
    {
        /// <summary>
        /// Room version for which the profile was last refreshed after match_over; starts at -1.
        /// </summary>
        private int _profileRefreshVersion = -1;
        private int _lastServerPingMs = -1;
        private bool _browserSortAscending = true;
        /// <summary>
        /// Starts as an empty array rather than null.
        /// </summary>
        private OnlineRoomSummary[] _lastBrowserRooms = Array.Empty<OnlineRoomSummary>();
        private readonly Dictionary<BrowserSortField, Image> _browserSortIndicators = new Dictionary<BrowserSortField, Image>();
        /// <summary>
        /// Settings for a new table. They are changed only by the create-screen handlers below and
        /// shown by RefreshCreateValues. The defaults describe a public, eight-player casual table
        /// with five lives on normal difficulty.
        /// </summary>
        private string _createVisibility = "public";
        private int _createMaxPlayers = 8;
        private int _createLives = 5;
        private string _createDifficulty = "normal";
        private string _createGameMode = "casual";
        private int _createTeamSize = 2;
        private string _createTeamAssignment = "random";
        private bool _createAllowSpectators = true;
        private bool _createShowTeammateCards = true;

        /// <summary>
        /// Ten slots per array, the largest player limit NextTeamPlayerLimit can return.
        /// </summary>
        private readonly Image[] _lobbySeatPanels = new Image[10];
        private readonly Button[] _lobbySeatButtons = new Button[10];
        private readonly Text[] _lobbySeatNames = new Text[10];
        private readonly Text[] _lobbySeatStatus = new Text[10];
        /// <summary>
        /// Settings of the table the player is at, held apart from the _create* values being
        /// edited.
        /// </summary>
        private string _tableGameMode = "casual";
        private int _tableTeamSize = 2;
        private string _tableTeamAssignment = "random";
        private bool _tableAllowSpectators = true;
        private string _tableVisibility = "public";
        private int _tableMaxPlayers = 8;
        private int _tableLives = 5;
        private string _tableDifficulty = "normal";
        private readonly Image[] _matchSeatPanels = new Image[10];
        private readonly Text[] _matchSeatNames = new Text[10];
        private readonly Text[] _matchSeatLives = new Text[10];
        private readonly Text[] _matchSeatStatus = new Text[10];
        /// <summary>
        /// Four card views per seat, the same four-card hand size the team-play checks require of
        /// own_hand.
        /// </summary>
        private readonly CardView[,] _matchSeatCards = new CardView[10, 4];
        private readonly Outline[] _matchSeatTurnGlows = new Outline[10];
        private readonly Outline[] _matchSeatTeammateGlows = new Outline[10];
        /// <summary>
        /// One array of timer bar images per seat.
        /// </summary>
        private readonly Image[][] _matchSeatTurnTimerBars = new Image[10][];
        /// <summary>
        /// -1 means no seat currently shows a turn timer.
        /// </summary>
        private int _turnTimerSeat = -1;
        /// <summary>
        /// Seven fixed anchored positions. Most are mirrored across x = 0, such as (-710, -175) and
        /// (710, -175); (565, -305) has no mirror.
        /// </summary>
        private static readonly Vector2[] MatchSeatPositions = new[]
        {
            new Vector2(-710f, -175f),
            new Vector2(-710f, 175f),
            new Vector2(-360f, 292f),
            new Vector2(360f, 292f),
            new Vector2(710f, 175f),
            new Vector2(710f, -175f),
            new Vector2(565f, -305f)
        };

        private readonly List<RectTransform> _outcomePulseTargets = new List<RectTransform>();
        /// <summary>
        /// Team-play selection state. Empty strings and -1 mean nothing is chosen.
        /// RefreshTeamPlayState clears all of these together once the swap is no longer allowed.
        /// </summary>
        private string _teamPlayTargetMemberId = string.Empty;
        private string _teamPlayMode = string.Empty;
        private string _teamPlaySelectedOwnCard = string.Empty;
        private int _teamPlaySelectedTargetCardIndex = -1;
        /// <summary>
        /// The round and turn seat recorded for the armed selection, so a later round or another
        /// turn invalidates it.
        /// </summary>
        private int _teamPlayRound = -1;
        private int _teamPlayTurnSeat = -1;
        /// <summary>
        /// Seat number to on-screen rect; SelectedTeammateDropTarget looks up the chosen teammate's
        /// seat here.
        /// </summary>
        private readonly Dictionary<int, RectTransform> _matchTargetsBySeat = new Dictionary<int, RectTransform>();
        

        /// <summary>
        /// Round numbers for which a sound or animation has already been handled, with -1 meaning
        /// none yet. KnockPressed stores the round of the knock it plays.
        /// </summary>
        private int _lastKnockSoundRound = -1;
        private int _lastDealAnimationRound = -1;
        private int _lastRoundResultSoundRound = -1;
        private int _lastMatchResultSoundRound = -1;
        private int _dealVisualRound = -1;
        /// <summary>
        /// Seat number to a count of cards already shown for that seat during the deal.
        /// </summary>
        private readonly Dictionary<int, int> _dealShownCardsBySeat = new Dictionary<int, int>();
        private string _previousGameMessage = string.Empty;

        /// <summary>
        /// Per-piece motion state for a confetti effect. Age runs up toward Lifetime.
        /// </summary>
        private sealed class ConfettiPiece
        {
            public RectTransform Rect;
            public Image Image;
            public Vector2 Velocity;
            public float Spin;
            public float WobbleSpeed;
            public float WobbleAmount;
            public float Age;
            public float Lifetime;
        }

        /// <summary>
        /// The team-play code sets this to null before each RenderOwnHand call that follows a
        /// selection change.
        /// </summary>
        private string _lastOwnHandRenderSignature = string.Empty;
        private string _lastBrowseAccessToken = string.Empty;

        // Team-play panel state: select teammate, pick 2 cards, then TRADE.
        private void RefreshTeamPlayState(OnlineGameState game)
        {
            // When team play isn't armed, only the panel is hidden; the stored selection fields
            // stay as they are.
            if (!_teamPlayArmed)
            {
                if (_teamPlayPanel != null && _teamPlayPanel.activeSelf) _teamPlayPanel.SetActive(false);
                return;
            }

            OnlineGamePlayer me = FindMatchMe(game);
            // Besides my turn, the discard stage and a four-card hand, the round and seat must
            // match those recorded when play was armed. This makes a selection lapse once the turn
            // moves on, even if it later comes back to me. The selection also needs an unused
            // trade and at least one live teammate.
            bool allowed = game != null
                        && ShowdownModes.IsTeams(_room?.game_mode)
                        && IsActiveMatchPhase(game.phase)
                        && IsMyTurn(game)
                        && game.stage == "discard"
                        && (game.own_hand != null && game.own_hand.Length == 4)
                        && game.round_number == _teamPlayRound
                        && game.current_seat == _teamPlayTurnSeat
                        && me != null
                        && !me.team_trade_used
                        && ActiveTeamPlayTargets(game).Length > 0;
            // Disarms fully and clears every selection field. The hand signature is nulled so the
            // hand is drawn again without the selection.
            if (!allowed)
            {
                _teamPlayArmed = false;
                _teamPlayTargetMemberId = string.Empty;
                _teamPlayMode = string.Empty;
                _teamPlaySelectedOwnCard = string.Empty;
                _teamPlaySelectedTargetCardIndex = -1;
                _teamPlayRound = -1;
                _teamPlayTurnSeat = -1;
                if (_teamPlayPanel != null) _teamPlayPanel.SetActive(false);
                _lastOwnHandRenderSignature = null;
                return;
            }

            OnlineGamePlayer[] targets = ActiveTeamPlayTargets(game);
            // The remembered teammate may have dropped out of the target list. It then falls back
            // to the first target, which exists because the allowed check required one. The card
            // index is reset because it referred to the old teammate's hand.
            if (!targets.Any(player => player.member_id == _teamPlayTargetMemberId))
            {
                _teamPlayTargetMemberId = targets[0].member_id;
                _teamPlaySelectedTargetCardIndex = -1;
            }
            RefreshTeamPlayPanel(game);
        }

        private void RefreshTeamPlayPanel(OnlineGameState game)
        {
            if (_teamPlayPanel == null || !_teamPlayArmed || game == null) return;
            OnlineGamePlayer[] targets = ActiveTeamPlayTargets(game);
            OnlineGamePlayer target = targets.FirstOrDefault(player => player.member_id == _teamPlayTargetMemberId);
            if (_teamPlayTargetText != null)
            {
                // Shows "CHOOSE TEAMMATE" only when the stored id matches no current target.
                _teamPlayTargetText.text = target == null ? "CHOOSE TEAMMATE" : "★ " + target.name;
            }

            // Previous/next teammate buttons can only be used when there is more than one teammate
            // to cycle through.
            bool multipleTargets = targets.Length > 1;
            if (_teamPlayPrevTargetButton != null) _teamPlayPrevTargetButton.interactable = multipleTargets;
            if (_teamPlayNextTargetButton != null) _teamPlayNextTargetButton.interactable = multipleTargets;
            // The give and swap buttons are always hidden here; selection happens by tapping or
            // dragging cards.
            if (_teamPlayGiveButton != null) _teamPlayGiveButton.gameObject.SetActive(false);
            if (_teamPlaySwapButton != null) _teamPlaySwapButton.gameObject.SetActive(false);

            if (_teamPlayInstructionText != null)
            {
                // The instruction step follows the order the flow enforces: a teammate card first,
                // then one of the player's own cards.
                _teamPlayInstructionText.text = _teamPlaySelectedTargetCardIndex < 0
                    ? "STEP 1: Tap a teammate card, or drag it into your hand. Teammate: " + (target?.name ?? "your teammate") + "."
                    : "STEP 2: Tap your card, or drag it onto the selected teammate. The cards swap, then discard one of your 4 cards normally.";
            }
        }

        /// <summary>
        /// Checks one teammate card for selection. cardIndex must fall in 0 to hand_count - 1, and
        /// the card must be visible. The owner must share my nonzero team_id, not be me, and be
        /// neither eliminated nor gone. It must also be my turn with four cards in hand and the
        /// team trade unused.
        /// </summary>
        private bool CanSelectTeamTargetCard(OnlineGameState game, OnlineGamePlayer player, int cardIndex, bool visible)
        {
            if (!_teamPlayArmed || game == null || game.stage != "discard" || !visible || player == null || cardIndex < 0 || cardIndex >= player.hand_count)
            {
                return false;
            }
            OnlineGamePlayer me = FindMatchMe(game);
            return IsMyTurn(game)
                && me != null
                && me.team_id > 0
                && player.member_id != me.member_id
                && player.team_id == me.team_id
                && !player.eliminated
                && !player.left
                && !me.team_trade_used
                && (game.own_hand?.Length ?? 0) == 4;
        }

        /// <summary>
        /// Resolves the target from the current _room.game and re-checks it as visible. A stale
        /// click for a player who is gone or out of range does nothing.
        /// </summary>
        private void SelectTeamTargetCard(string targetMemberId, int targetCardIndex)
        {
            OnlineGameState game = _room?.game;
            OnlineGamePlayer target = game?.players?.FirstOrDefault(player => player != null && player.member_id == targetMemberId);
            if (!CanSelectTeamTargetCard(game, target, targetCardIndex, visible: true))
            {
                return;
            }

            _teamPlayTargetMemberId = targetMemberId;
            _teamPlaySelectedTargetCardIndex = targetCardIndex;
            // Any own card chosen earlier is cleared, so each new teammate card needs a fresh
            // own-card pick.
            _teamPlaySelectedOwnCard = string.Empty;
            SetGlobalStatus("TEAM PLAY: " + (target?.name ?? "TEAMMATE").ToUpperInvariant() + " CARD SELECTED — CLICK A CARD FROM YOUR HAND TO GIVE");
            RefreshTeamPlayPanel(game);
            // Players, panel and hand are all redrawn so the new highlight shows on both sides.
            RenderMatchPlayers(game);
            _lastOwnHandRenderSignature = null;
            RenderOwnHand(game);
        }

        /// <summary>
        /// Returns the rect for the selected teammate's seat, or null when no teammate matches or
        /// no rect is registered for that seat.
        /// </summary>
        private RectTransform SelectedTeammateDropTarget(OnlineGameState game)
        {
            OnlineGamePlayer target = game?.players?.FirstOrDefault(p => p.member_id == _teamPlayTargetMemberId);
            return target != null && _matchTargetsBySeat.TryGetValue(target.seat, out RectTransform rect) ? rect : null;
        }
        /// <summary>
        /// Returns false until a teammate and one of their cards are chosen, which enforces the
        /// teammate-card-first order.
        /// </summary>
        private bool CanSelectTeamOwnCard(OnlineGameState game)
        {
            if (!_teamPlayArmed || game == null || game.stage != "discard" || string.IsNullOrWhiteSpace(_teamPlayTargetMemberId) || _teamPlaySelectedTargetCardIndex < 0)
            {
                return false;
            }
            OnlineGamePlayer me = FindMatchMe(game);
            return IsMyTurn(game) && me != null && !me.team_trade_used && (game.own_hand?.Length ?? 0) == 4;
        }

        /// <summary>
        /// Picking one of the player's own cards sends the exchange at once; there is no separate
        /// confirm step.
        /// </summary>
        private void SelectTeamOwnCard(string card)
        {
            OnlineGameState game = _room?.game;
            if (!CanSelectTeamOwnCard(game) || string.IsNullOrWhiteSpace(card))
            {
                return;
            }

            _teamPlaySelectedOwnCard = card;
            _lastOwnHandRenderSignature = null;
            RenderOwnHand(game);
            RefreshTeamPlayPanel(game);
            CompleteTeamExchange(_teamPlayTargetMemberId, _teamPlaySelectedTargetCardIndex);
        }

        private void CompleteTeamExchange(string targetMemberId, int targetCardIndex)
        {
            // Returns without sending while another request is busy or when either half of the
            // pair is missing, so a double tap cannot send twice.
            if (_busy || !_teamPlayArmed || string.IsNullOrWhiteSpace(_teamPlaySelectedOwnCard) ||
                string.IsNullOrWhiteSpace(targetMemberId) || targetCardIndex < 0) return;
            StartCoroutine(CompleteTeamExchangeRoutine(targetMemberId, targetCardIndex));
        }

        private IEnumerator CompleteTeamExchangeRoutine(string targetMemberId, int targetCardIndex)
        {
            // Copied before the request yields, so a selection change during the wait cannot alter
            // the card being sent.
            string selectedCard = _teamPlaySelectedOwnCard;
            // Sends a "swap" with the player's card, the teammate's id and the teammate's card
            // index; the given text is the success message.
            yield return RoomRequestRoutine(
                callback => _api.TeamExchange(_account.AccessToken, _room.code, "swap", selectedCard, targetMemberId, targetCardIndex, callback),
                "TEAM CARDS SWAPPED — DISCARD ONE CARD");
            // Afterwards the armed state is checked again against whatever _room.game now holds,
            // then players, hand and actions are redrawn.
            if (_room?.game != null)
            {
                RefreshTeamPlayState(_room.game);
                RenderMatchPlayers(_room.game);
                _lastOwnHandRenderSignature = null;
                RenderOwnHand(_room.game);
                RenderMatchActions(_room.game);
            }
        }

        /// <summary>
        /// The highlight component is added the first time a card view needs it and reused after
        /// that.
        /// </summary>
        private static void ApplyTeamCardSelection(CardView view, bool selected)
        {
            if (view == null) return;
            var highlight = view.GetComponent<ShowdownTeamCardHighlight>();
            if (highlight == null) highlight = view.gameObject.AddComponent<ShowdownTeamCardHighlight>();
            highlight.SetHighlighted(selected);
        }

        private void KnockPressed()
        {
            if (_busy || _room?.game == null) return;
            // The knock sound plays locally before the request is sent, and the round it played
            // for is recorded.
            _lastKnockSoundRound = _room.game.round_number;
            ShowdownAudioManager.EnsureExists().PlayKnock();
            SendAction("knock", null);
        }

        /// <summary>
        /// The status message depends on the action: "next_round" and "new_match" get their own
        /// text; every other action shows "ACTION SENT".
        /// </summary>
        private void SendAction(string action, string card)
        {
            if (_busy || _room == null) return;
            StartCoroutine(RoomRequestRoutine(
                callback => _api.Action(_account.AccessToken, _room.code, action, card, callback),
                action == "next_round" ? "NEXT ROUND STARTED" : action == "new_match" ? "FRESH GAME READY" : "ACTION SENT"));
        }

        /// <summary>
        /// Ranked tables leave and then open the ranked search. Any other table goes through
        /// LeaveRoom, which returns to the room browser.
        /// </summary>
        private void SearchAgainPressed()
        {
            if (_room != null && _room.is_ranked)
            {
                if (!_busy) StartCoroutine(LeaveRankedAndSearchAgainRoutine());
                return;
            }
            LeaveRoom();
        }

        /// <summary>
        /// On failure, busy is cleared and the error shown while _room is kept, so the player is
        /// still at the table.
        /// </summary>
        private IEnumerator LeaveRankedAndSearchAgainRoutine()
        {
            SetBusy(true, "LEAVING RANKED TABLE...");
            OnlineApiResult<bool> result = default;
            yield return _api.Leave(_account.AccessToken, _room.code, value => result = value);
            if (!result.Success)
            {
                SetBusy(false, result.ErrorMessage);
                yield break;
            }
            _room = null;
            StopPolling();
            SetBusy(false, "READY TO SEARCH AGAIN");
            _openRanked?.Invoke();
        }

        /// <summary>
        /// Leaves the table and then returns to the main menu, using the same confirm-first pattern
        /// as the other leave routines.
        /// </summary>
        private void GoToMainMenuPressed()
        {
            if (_busy || _room == null) return;
            StartCoroutine(LeaveRoomToMainRoutine());
        }

        private IEnumerator LeaveRoomToMainRoutine()
        {
            SetBusy(true, "LEAVING TABLE...");
            OnlineApiResult<bool> result = default;
            yield return _api.Leave(_account.AccessToken, _room.code, value => result = value);
            if (!result.Success)
            {
                SetBusy(false, result.ErrorMessage);
                yield break;
            }
            _room = null;
            StopPolling();
            SetBusy(false, "LEFT TABLE");
            _backToMain?.Invoke();
        }

        private void LeaveRoom()
        {
            if (_busy || _room == null) return;
            StartCoroutine(LeaveRoomRoutine());
        }

        /// <summary>
        /// After a confirmed leave, it opens the browser screen and refreshes the room list.
        /// </summary>
        private IEnumerator LeaveRoomRoutine()
        {
            SetBusy(true, "LEAVING ROOM...");
            OnlineApiResult<bool> result = default;
            yield return _api.Leave(_account.AccessToken, _room.code, value => result = value);
            if (!result.Success)
            {
                SetBusy(false, result.ErrorMessage);
                yield break;
            }
            _room = null;
            StopPolling();
            ShowBrowserScreen();
            SetBusy(false, "LEFT ROOM");
            RefreshBrowser();
        }

        /// <summary>
        /// Stops any running poll first, so at most one poll loop exists. It starts only when there
        /// is a room and this component is active.
        /// </summary>
        private void StartPolling()
        {
            StopPolling();
            if (_room != null && isActiveAndEnabled)
            {
                _pollRoutine = StartCoroutine(PollRoutine());
            }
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
        /// WaitForSecondsRealtime ignores Time.timeScale, and one instance is reused for every
        /// wait. Ticks are skipped while busy or signed out. The loop ends when _room becomes null
        /// or the component is disabled.
        /// </summary>
        private IEnumerator PollRoutine()
        {
            WaitForSecondsRealtime delay = new WaitForSecondsRealtime(0.5f);
            while (isActiveAndEnabled && _room != null)
            {
                yield return delay;
                if (_busy || !_account.IsSignedIn) continue;
                OnlineApiResult<OnlineRoomState> result = default;
                yield return _api.GetState(_account.AccessToken, _room.code, value => result = value);
                // A 401 for a non-guest account triggers one session renewal and one retry. If
                // renewal or retry fails, the result goes down the error path below.
                if (!result.Success && result.StatusCode == 401 && !_account.IsGuest)
                {
                    bool renewed = false;
                    yield return _account.RenewSessionRoutine(value => renewed = value);
                    if (renewed)
                    {
                        yield return _api.GetState(_account.AccessToken, _room.code, value => result = value);
                    }
                }
                if (result.Success)
                {
                    // A successful poll replaces the whole room state before it is shown.
                    _room = result.Value;
                    ShowRoomState();
                }
                else
                {
                    // These two error codes mean the player no longer belongs to the room, so
                    // polling ends and the browser is shown. Any other error only updates the
                    // status, and polling continues.
                    if (result.ErrorCode == "not_room_member" || result.ErrorCode == "room_not_found")
                    {
                        _room = null;
                        ShowBrowserScreen();
                        SetGlobalStatus(result.ErrorMessage);
                        yield break;
                    }
                    SetGlobalStatus(result.ErrorMessage);
                }
            }
        }

        /// <summary>
        /// Back works through layers in order: it closes table settings, then leaves a room, then
        /// goes from the create screen to the browser, and otherwise stops polling and goes to the
        /// main menu.
        /// </summary>
        private void BackPressed()
        {
            if (_tableSettingsRoot != null && _tableSettingsRoot.activeSelf)
            {
                CloseTableSettings();
                return;
            }
            if (_room != null)
            {
                LeaveRoom();
                return;
            }

            if (_createRoot.activeSelf)
            {
                ShowBrowserScreen();
                return;
            }

            StopPolling();
            _backToMain?.Invoke();
        }

        /// <summary>
        /// Messages are uppercased. A null or whitespace message leaves the current status text as
        /// it is.
        /// </summary>
        private void SetBusy(bool busy, string message)
        {
            _busy = busy;
            if (!string.IsNullOrWhiteSpace(message))
            {
                SetGlobalStatus(message.ToUpperInvariant());
            }
        }

        /// <summary>
        /// A null message becomes empty, and the text is assigned only when it differs from what is
        /// already shown.
        /// </summary>
        private void SetGlobalStatus(string message)
        {
            if (_globalStatus == null)
            {
                return;
            }
            string value = message ?? string.Empty;
            if (!string.Equals(_globalStatus.text, value, StringComparison.Ordinal))
            {
                _globalStatus.text = value;
            }
        }

        /// <summary>
        /// Visibility has only two values, so Cycle, Increase and Decrease all flip it between
        /// public and private.
        /// </summary>
        private void CycleVisibility()
        {
            IncreaseVisibility();
        }

        private void DecreaseVisibility()
        {
            _createVisibility = _createVisibility == "public" ? "private" : "public";
            RefreshCreateValues();
        }

        private void IncreaseVisibility()
        {
            DecreaseVisibility();
        }

        /// <summary>
        /// Two modes, so both directions toggle. Entering teams forces two per team and four
        /// players. Leaving teams clamps players to 2–8; for example, a nine-player team table
        /// becomes 8. The bot count is clamped later in RefreshCreateValues.
        /// </summary>
        private void DecreaseGameMode()
        {
            _createGameMode = _createGameMode == "teams" ? "casual" : "teams";
            if (_createGameMode == "teams")
            {
                _createTeamSize = 2;
                _createMaxPlayers = 4;
            }
            else
            {
                _createMaxPlayers = Mathf.Clamp(_createMaxPlayers, 2, 8);
            }
            RefreshCreateValues();
        }

        private void IncreaseGameMode()
        {
            DecreaseGameMode();
        }

        /// <summary>
        /// Does nothing outside teams mode. It toggles between two and three per team and resets
        /// the player limit to 4 or 6, the first entry of the matching list in NextTeamPlayerLimit.
        /// </summary>
        private void DecreaseTeamSize()
        {
            if (_createGameMode != "teams") return;
            _createTeamSize = _createTeamSize == 2 ? 3 : 2;
            _createMaxPlayers = _createTeamSize == 3 ? 6 : 4;
            RefreshCreateValues();
        }

        private void IncreaseTeamSize()
        {
            DecreaseTeamSize();
        }

        /// <summary>
        /// Only used in teams mode; it toggles between "random" and "pick".
        /// </summary>
        private void DecreaseTeamAssignment()
        {
            if (_createGameMode != "teams") return;
            _createTeamAssignment = _createTeamAssignment == "random" ? "pick" : "random";
            RefreshCreateValues();
        }

        private void IncreaseTeamAssignment()
        {
            DecreaseTeamAssignment();
        }

        private void ToggleCreateSpectators()
        {
            _createAllowSpectators = !_createAllowSpectators;
            RefreshCreateValues();
        }

        /// <summary>
        /// Only used in teams mode. Spectators, by contrast, can be toggled in any mode.
        /// </summary>
        private void ToggleCreateTeammateCards()
        {
            if (_createGameMode != "teams") return;
            _createShowTeammateCards = !_createShowTeammateCards;
            RefreshCreateValues();
        }

        /// <summary>
        /// Steps through the allowed team sizes. With team size 2, current 6 and direction +1,
        /// index 1 becomes 2, giving 8. A current value not in the list counts as index 0, so 5
        /// with +1 gives 6. The ends clamp, so 10 with +1 stays 10.
        /// </summary>
        private int NextTeamPlayerLimit(int current, int direction, int teamSize)
        {
            var values = teamSize == 3 ? new[] { 6, 9 } : new[] { 4, 6, 8, 10 };
            int index = Array.IndexOf(values, current);
            if (index < 0) index = 0;
            index = Mathf.Clamp(index + direction, 0, values.Length - 1);
            return values[index];
        }

        private void CycleMaxPlayers()
        {
            IncreaseMaxPlayers();
        }

        /// <summary>
        /// Casual tables go no lower than 2 players. Bots are then clamped to at most players minus
        /// one, which keeps a seat for a person.
        /// </summary>
        private void DecreaseMaxPlayers()
        {
            if (_createGameMode == "teams") _createMaxPlayers = NextTeamPlayerLimit(_createMaxPlayers, -1, _createTeamSize);
            else _createMaxPlayers = Mathf.Max(2, _createMaxPlayers - 1);
            _createBotCount = Mathf.Clamp(_createBotCount, 0, _createMaxPlayers - 1);
            RefreshCreateValues();
        }

        private void IncreaseMaxPlayers()
        {
            // Casual tables go up to 8 players. Raising the limit cannot push bots past it, so no
            // bot clamp is needed here.
            if (_createGameMode == "teams") _createMaxPlayers = NextTeamPlayerLimit(_createMaxPlayers, 1, _createTeamSize);
            else _createMaxPlayers = Mathf.Min(8, _createMaxPlayers + 1);
            RefreshCreateValues();
        }

        private void CycleLives()
        {
            IncreaseLives();
        }

        /// <summary>
        /// Lives stay within 2–5.
        /// </summary>
        private void DecreaseLives()
        {
            _createLives = Mathf.Max(2, _createLives - 1);
            RefreshCreateValues();
        }

        private void IncreaseLives()
        {
            _createLives = Mathf.Min(5, _createLives + 1);
            RefreshCreateValues();
        }

        private void CycleDifficulty()
        {
            IncreaseDifficulty();
        }

        private void DecreaseDifficulty()
        {
            // Three-way wrap going down: hard to normal, normal to easy, and anything else to
            // hard.
            _createDifficulty = _createDifficulty == "hard" ? "normal" : _createDifficulty == "normal" ? "easy" : "hard";
            RefreshCreateValues();
        }

        private void IncreaseDifficulty()
        {
            // Three-way wrap going up: easy to normal, normal to hard, and anything else to easy.
            _createDifficulty = _createDifficulty == "easy" ? "normal" : _createDifficulty == "normal" ? "hard" : "easy";
            RefreshCreateValues();
        }

        private void CycleBots()
        {
            IncreaseBots();
        }

        private void DecreaseBots()
        {
            _createBotCount = Mathf.Max(0, _createBotCount - 1);
            RefreshCreateValues();
        }

        private void IncreaseBots()
        {
            // Bots are capped at players minus one.
            _createBotCount = Mathf.Min(_createMaxPlayers - 1, _createBotCount + 1);
            RefreshCreateValues();
        }

        private void RefreshCreateValues()
        {
            // Max(0, …) keeps the upper bound from going negative if the player limit were ever 0.
            _createBotCount = Mathf.Clamp(_createBotCount, 0, Mathf.Max(0, _createMaxPlayers - 1));
            if (_createVisibilityText != null)
            {
                _createVisibilityText.text = _createVisibility.ToUpperInvariant();
            }
            if (_createGameModeText != null)
            {
                string gameLabel = _createGameMode == "teams" ? "TEAMS" : "STANDARD";
                // Any lives value other than 5 shows "CUSTOM" in place of the mode name, in either
                // mode.
                _createGameModeText.text = _createLives == 5 ? gameLabel : "CUSTOM";
            }
            if (_createTeamSizeText != null)
            {
                _createTeamSizeText.text = _createGameMode == "teams" ? _createTeamSize + " PER TEAM" : "DEFAULT";
            }
            if (_createTeamAssignmentText != null)
            {
                _createTeamAssignmentText.text = _createGameMode == "teams" ? _createTeamAssignment.ToUpperInvariant() : "DEFAULT";
            }
            if (_createTeammateCardsText != null)
            {
                _createTeammateCardsText.text = _createGameMode == "teams" ? (_createShowTeammateCards ? "ON" : "OFF") : "DEFAULT";
            }
            if (_createSpectatorsText != null)
            {
                _createSpectatorsText.text = _createAllowSpectators ? "ALLOWED" : "OFF";
            }
            if (_createMaxPlayersText != null)
            {
                _createMaxPlayersText.text = _createMaxPlayers.ToString();
            }
            if (_createLivesText != null)
            {
                // Shows lives minus one as hearts plus "H"; for example, 5 lives shows "4♥ + H".
                _createLivesText.text = (_createLives - 1) + "♥ + H";
            }
            if (_createDifficultyText != null)
            {
                _createDifficultyText.text = _createDifficulty.ToUpperInvariant();
            }
            if (_createBotCountText != null)
            {
                // Zero shows "NO BOTS", one shows "1 BOT", and larger counts show the number
                // followed by "BOTS".
                _createBotCountText.text = _createBotCount == 0 ? "NO BOTS" : _createBotCount == 1 ? "1 BOT" : _createBotCount + " BOTS";
            }
        }

        private static void ClearChildren(Transform parent)
        {
            if (parent == null)
            {
                return;
            }
            // Walks from the last child to the first. Unity's Destroy takes effect at the end of
            // the frame, so the children stay in place while the loop runs.
            for (int i = parent.childCount - 1; i >= 0; i--)
            {
                Destroy(parent.GetChild(i).gameObject);
            }
        }
    }
}
