/*
 * Draws the online table panel from the latest room snapshot: the lobby view (seats, readiness or
 * ranked votes, team choice, host controls) and the match view (round header, deck and discard,
 * your own hand area, and up to nine other seats with their cards). Both refresh methods read the
 * shared _room state and only set widget text, colour, visibility and interactability.
 * RefreshMatch has a fixed order: it may hand off to a transition animation, then captures the
 * turn timer, hides every timer frame, and lets RenderMatchPlayers choose which timer bars are
 * active. GetSeatOutcome and ApplyPlayerOutline turn phase results into win/loss outlines for
 * every seat.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Showdown31
{
    public sealed partial class ShowdownOnlinePanel : MonoBehaviour
    {
        /// <summary>
        /// Rebuilds every lobby widget from _room. It reads the room and never changes it, so it
        /// can be called again after any room update.
        /// </summary>
        void RefreshLobby()
        {
            if (_room == null)
            {
                return;
            }

            // A null member list is treated as an empty room. Spectators are left out of seated,
            // so seat counts and readiness count players only.
            OnlineRoomMember[] members = _room.members ?? Array.Empty<OnlineRoomMember>();
            OnlineRoomMember[] seated = members
                .Where(member => !member.is_spectator)
                .OrderBy(member => member.seat_index)
                .ToArray();
            OnlineRoomMember me = FindMyMember();
            // Either the room flag or the game mode can mark a room ranked.
            bool ranked = _room.is_ranked || ShowdownModes.IsRanked(_room.game_mode);
            // Non-team rooms with exactly 5 starting lives are labelled STANDARD, and any other
            // lives count is labelled CUSTOM.
            string variant = ShowdownModes.IsTeams(_room.game_mode)
                ? "TEAMS"
                : _room.starting_lives == 5 ? "STANDARD" : "CUSTOM";
            // The ranked title drops the visibility part. Both titles count seated players only,
            // for example "TEAMS  •  PUBLIC  •  3 / 6 PLAYERS".
            _lobbyTitle.text = ranked
                ? (ShowdownModes.IsTeams(_room.game_mode) ? "RANKED TEAMS" : "RANKED STANDARD") +
                  "  •  " + seated.Length + " / " + _room.max_players + " PLAYERS"
                : variant + "  •  " + _room.visibility.ToUpperInvariant() +
                  "  •  " + seated.Length + " / " + _room.max_players + " PLAYERS";
            _lobbyDetails.text = ranked
                ? "4♥ + H  •  NO BOTS  •  SERVER MATCHMAKING  •  IRP RANKED"
                : "STARTING LIVES: " + (_room.starting_lives - 1) + "♥ + H  •  BOTS: " +
                  _room.bot_difficulty.ToUpperInvariant() +
                  (ShowdownModes.IsTeams(_room.game_mode)
                      ? "  •  " + _room.team_size + " PER TEAM  •  " +
                        (_room.team_assignment ?? "random").ToUpperInvariant()
                      : string.Empty);

            // Bots never count toward readiness. allReady needs at least one seated human, so a
            // table of only bots is never "all ready".
            int humanSeated = seated.Count(member => !member.is_bot);
            int readyHumans = seated.Count(member => !member.is_bot && member.ready);
            bool allReady = humanSeated > 0 && readyHumans == humanSeated;
            bool teams = ShowdownModes.IsTeams(_room.game_mode);
            // A team table needs at least twice the team size, and never fewer than 4. With
            // team_size 3 the minimum is 6: six seated players form complete groups, eight do not,
            // because 8 % 3 is not 0.
            int minimumPlayers = teams ? Mathf.Max(4, _room.team_size * 2) : 2;
            // && binds tighter than ||, so a non-team room always counts as complete and the size
            // checks apply only to team rooms.
            bool completeGroups = !teams || seated.Length >= minimumPlayers &&
                                  seated.Length % Mathf.Max(2, _room.team_size) == 0;
            // True only in pick-assignment team rooms while you are seated with no team yet
            // (team_id 0 or below).
            bool choosingTeam = teams &&
                                string.Equals(_room.team_assignment, "pick",
                                    StringComparison.OrdinalIgnoreCase) &&
                                me != null && !me.is_spectator && me.team_id <= 0;
            // Status priority: ranked rooms show a player minimum or the vote tally. Other rooms
            // show, in this order, team picking, incomplete groups, too few players, all ready,
            // and finally a ready count.
            _lobbyStatus.text = ranked
                ? seated.Length < minimumPlayers
                    ? "WAITING FOR AT LEAST " + minimumPlayers + " PLAYERS"
                    : _room.ranked_vote_yes + " / " + _room.ranked_vote_required + " VOTES TO START"
                : choosingTeam
                    ? "PICK YOUR TEAM BEFORE STARTING"
                    : !completeGroups
                        ? "TEAMS NEED " + minimumPlayers + "+ PLAYERS IN COMPLETE GROUPS OF " +
                          Mathf.Max(2, _room.team_size)
                        : seated.Length < 2
                            ? "WAITING FOR AT LEAST 2 PLAYERS"
                            : allReady
                                ? "EVERYONE IS READY"
                                : readyHumans + " / " + humanSeated + " PLAYERS READY";

            int spectatorCount = members.Count(member =>
                member != null && member.is_spectator);
            if (_lobbySpectatorText != null)
            {
                _lobbySpectatorText.text = "◉ " + spectatorCount + " WATCHING";
                // The spectator count is hidden in ranked rooms.
                _lobbySpectatorText.gameObject.SetActive(!ranked);
            }

            if (_teamButton != null)
            {
                // Shown only to seated players in team rooms. It can be pressed only in pick mode
                // and while no request is in flight (_busy).
                bool showTeamButton = teams && me != null && !me.is_spectator;
                _teamButton.gameObject.SetActive(showTeamButton);
                if (showTeamButton)
                {
                    bool canPick = string.Equals(_room.team_assignment, "pick",
                        StringComparison.OrdinalIgnoreCase);
                    _teamButton.interactable = canPick && !_busy;
                    _teamButton.GetComponentInChildren<Text>().text = canPick
                        ? (me.team_id > 0 ? "PICK TEAM: " + TeamLabel(me.team_id) + "  ▶" : "PICK TEAM  ▶")
                        : ranked ? "YOUR TEAM: " + TeamLabel(me.team_id) : "TEAMS RANDOMIZE AT START";
                }
            }
            // Walks every seat slot. The seat arrays must hold at least 10 entries, and slots at
            // or past max_players are hidden.
            for (int i = 0; i < 10; i++)
            {
                Image panel = _lobbySeatPanels[i];
                if (panel == null)
                {
                    continue;
                }

                bool visible = i < _room.max_players;
                panel.gameObject.SetActive(visible);
                if (!visible)
                {
                    continue;
                }

                panel.rectTransform.anchoredPosition =
                    GetLobbySeatPosition(i, _room.max_players);
                // Matched by seat_index, so a seat with no seated member is drawn as open.
                OnlineRoomMember member = seated.FirstOrDefault(item => item.seat_index == i);
                Button seatButton = _lobbySeatButtons[i];
                if (member == null)
                {
                    panel.color = new Color32(18, 27, 37, 225);
                    _lobbySeatNames[i].text = "SEAT " + (i + 1) + " - OPEN";
                    _lobbySeatStatus[i].text = "CLICK TO MOVE HERE";
                    _lobbySeatStatus[i].color = UIFactory.Accent;
                    // Any seated human can move to an open seat that is not their own, and
                    // spectators and bots cannot.
                    seatButton.interactable = me != null && !me.is_bot && !me.is_spectator &&
                                              me.seat_index != i;
                    continue;
                }

                bool isMe = me != null && member.member_id == me.member_id;
                panel.color = isMe ? new Color32(31, 106, 81, 255) :
                              member.is_bot ? new Color32(34, 48, 61, 247) :
                              new Color32(18, 27, 37, 247);
                // Team tags appear next to names only in ranked or pick rooms, because
                // random-assignment teams are not shown before the start.
                _lobbySeatNames[i].text =
                    "SEAT " + (i + 1) + " - " + (isMe ? "YOU • " : string.Empty) +
                    member.display_name +
                    (teams && (ranked || string.Equals(_room.team_assignment, "pick",
                         StringComparison.OrdinalIgnoreCase)) && member.team_id > 0
                        ? "  <color=#5DB7FF>TEAM " + TeamLabel(member.team_id) + "</color>"
                        : string.Empty) +
                    (member.is_host ? "  <color=#FFC143>HOST</color>" :
                     member.is_bot ? "  <color=#8EA4B9>BOT</color>" : string.Empty);
                // A seated human can swap into a bot's seat, but not into another human's seat.
                bool canSwapSeat = member.is_bot && me != null && !me.is_bot &&
                                   !me.is_spectator && me.seat_index != i;
                // Ranked rooms show each seat's start vote instead of ready state. Bots always
                // read as READY.
                _lobbySeatStatus[i].text = ranked
                    ? member.ranked_start_vote ? "VOTED TO START" : "WAITING FOR VOTE"
                    : canSwapSeat ? "CLICK TO SWAP WITH BOT" :
                      member.is_bot || member.ready ? "READY" : "NOT READY";
                _lobbySeatStatus[i].color = ranked
                    ? member.ranked_start_vote ? UIFactory.Gold : UIFactory.Muted
                    : canSwapSeat ? UIFactory.Gold : member.is_bot || member.ready
                        ? UIFactory.Accent : UIFactory.Danger;
                // Occupied seats can be clicked only for a bot swap, never in ranked rooms, and
                // not while _busy.
                seatButton.interactable = !ranked && canSwapSeat && !_busy;
            }

            // Spectators and bots get no ready button. In ranked rooms the same button casts or
            // removes a start vote.
            bool canReady = me != null && !me.is_bot && !me.is_spectator;
            _readyButton.gameObject.SetActive(canReady);
            _readyButton.interactable = canReady && !_busy;
            if (_readyButtonText != null && canReady)
            {
                _readyButtonText.text = ranked
                    ? (me.ranked_start_vote ? "REMOVE VOTE" : "VOTE TO START")
                    : me.ready ? "UNREADY" : "READY UP";
            }

            bool host = _room.is_host;
            bool hasBotSeat = seated.Any(member => member.is_bot);
            bool canAddBot = seated.Length < _room.max_players;
            // Table settings and the bot buttons are host-only and never appear in ranked rooms.
            // Settings left open are closed when this stops being true.
            bool canConfigureTable = host && !ranked;
            if (_tableSettingsButton != null)
            {
                _tableSettingsButton.gameObject.SetActive(canConfigureTable);
                _tableSettingsButton.interactable = canConfigureTable && !_busy;
            }
            if (!canConfigureTable)
            {
                CloseTableSettings();
            }
            _addBotButton.gameObject.SetActive(canConfigureTable);
            _addBotButton.interactable = canConfigureTable && canAddBot && !_busy;
            _removeBotButton.gameObject.SetActive(canConfigureTable);
            _removeBotButton.interactable = canConfigureTable && hasBotSeat && !_busy;
            RefreshTableSettingsValues();
            _startButton.gameObject.SetActive(host && !ranked);
            // The same complete-groups rule as above, for example team_size 2 needs 4, 6 or 8
            // seated players.
            bool teamReady = !teams ||
                             seated.Length >= minimumPlayers &&
                             seated.Length % Mathf.Max(2, _room.team_size) == 0;
            // Start also needs every seated human ready. Force start skips the readiness check but
            // keeps the seat and team rules.
            _startButton.interactable = host && teamReady &&
                                        seated.Length >= 2 && allReady && !_busy;
            _forceStartButton.gameObject.SetActive(host && !ranked);
            _forceStartButton.interactable = host && teamReady &&
                                             seated.Length >= 2 && !_busy;
        }

        /// <summary>
        /// Returns null when there is no room, no member list, or no member whose id matches
        /// my_member_id.
        /// </summary>
        OnlineRoomMember FindMyMember()
        {
            if (_room?.members == null)
            {
                return null;
            }

            return _room.members.FirstOrDefault(member =>
                member.member_id == _room.my_member_id);
        }

        /// <summary>
        /// Redraws the match view from _room.game. It does nothing while a remote transition
        /// animation is running, and it returns early if a new one starts.
        /// </summary>
        void RefreshMatch()
        {
            OnlineGameState game = _room?.game;
            if (game == null || _remoteTransitionAnimating)
            {
                return;
            }

            // Refreshes the account profile once per room version after the match ends, so
            // repeated redraws of the same snapshot do not request it again.
            if (game.phase == "match_over" && _profileRefreshVersion != _room.version)
            {
                _profileRefreshVersion = _room.version;
                _account.RefreshProfile();
            }

            if (TryAnimateRemoteTransition(game))
            {
                return;
            }

            // Timer frames are captured and all hidden before seats are drawn. RenderMatchPlayers
            // then picks the one set of bars that belongs to the seat whose turn it is.
            CaptureTurnTimer(game);
            HideAllTurnTimerFrames();
            RefreshTeamPlayState(game);
            // The phase is shown in words, for example "round_over" becomes "ROUND OVER", and a
            // null phase shows "WAITING".
            _matchTitle.text = "ROUND " + game.round_number + "  •  " +
                               (game.phase ?? "WAITING").Replace('_', ' ').ToUpperInvariant();
            OnlineGamePlayer currentPlayer = game.players?.FirstOrDefault(player =>
                player.seat == game.current_seat);
            _matchTurn.text = game.phase == "round_over" ? "ROUND COMPLETE" :
                              game.phase == "match_over" ? "MATCH COMPLETE" :
                              currentPlayer == null ? "WAITING" :
                              currentPlayer.name + "'S TURN";
            _matchTurn.color = IsActiveMatchPhase(game.phase) ? UIFactory.Gold : UIFactory.Accent;
            _matchMessage.text = game.message ?? string.Empty;
            int spectatorCount = (_room?.members ?? Array.Empty<OnlineRoomMember>()).Count(member =>
                member != null && member.is_spectator);
            if (_matchSpectatorText != null)
            {
                _matchSpectatorText.text = "◉ " + spectatorCount + " WATCHING";
                _matchSpectatorText.gameObject.SetActive(_room != null && !(_room.is_ranked || ShowdownModes.IsRanked(_room.game_mode)));
            }
            _deckCount.text = game.stock_count + " CARDS";
            _matchDeck.ShowBack();
            // A face-up card string that does not parse leaves the discard pile empty.
            if (OnlineCardCodec.TryParse(game.face_up_card, out Card faceUpCard))
            {
                _matchDiscard.ShowCard(faceUpCard);
            }
            else
            {
                _matchDiscard.ShowEmpty();
            }

            // Deal animation and seat rendering run before the result, outcome pulse, sounds and
            // snapshot, which come after the seats and hands are drawn.
            TryStartDealAnimation(game);
            RenderMatchPlayers(game);
            RenderOwnHand(game);
            RenderMatchActions(game);
            RenderResult(game);
            TryStartOutcomePulse(game);
            TryPlayMatchTransitionSounds(game);
            SaveMatchSnapshot(game);
            RefreshInspectButton();
        }

        /// <summary>
        /// Reports whether a seat won or lost for outline styling. Both stay false outside
        /// "match_over" and "round_over", and when game is null.
        /// </summary>
        static void GetSeatOutcome(OnlineGameState game, int seat, out bool won, out bool lost)
        {
            won = false;
            lost = false;
            if (game == null)
            {
                return;
            }

            // At match end every seat is either won or lost. Team matches compare the seat's
            // team_id with winner_team_id, and other matches compare the seat with winner_seat.
            if (game.phase == "match_over")
            {
                if (game.winner_team_id > 0 && game.players != null)
                {
                    OnlineGamePlayer seatPlayer = game.players.FirstOrDefault(item =>
                        item.seat == seat);
                    won = seatPlayer != null && seatPlayer.team_id == game.winner_team_id;
                }
                else
                {
                    won = seat == game.winner_seat;
                }
                lost = !won;
                return;
            }

            if (game.phase != "round_over" || game.result?.players == null)
            {
                return;
            }

            // With no explicit winners, every seat tied at the best score wins. For scores 30, 31
            // and 31, both 31 seats are winners.
            int[] winnerSeats = game.result.winner_seats ?? Array.Empty<int>();
            if (winnerSeats.Length == 0 && game.result.players.Length > 0)
            {
                int bestScore = game.result.players.Max(player => player.score);
                winnerSeats = game.result.players.Where(player =>
                    player.score == bestScore).Select(player => player.seat).ToArray();
            }
            won = winnerSeats.Contains(seat);
            OnlineResultPlayer result = game.result.players.FirstOrDefault(player =>
                player.seat == seat);
            // In a round, lost means the seat's lives dropped. It is set separately from won, so
            // one seat can be both.
            lost = result != null && result.lives_after < result.lives_before;
        }

        /// <summary>
        /// Sets one outline with the priority lost, then won, then current turn. Lost and won use a
        /// wider 5-unit offset, and with none of the three the outline is disabled.
        /// </summary>
        static void ApplyPlayerOutline(Outline outline, bool currentTurn, bool won, bool lost)
        {
            if (outline == null)
            {
                return;
            }

            if (lost)
            {
                outline.enabled = true;
                outline.effectColor = new Color32(239, 76, 92, 245);
                outline.effectDistance = new Vector2(5f, -5f);
                return;
            }

            if (won)
            {
                outline.enabled = true;
                outline.effectColor = new Color32(55, 231, 158, 245);
                outline.effectDistance = new Vector2(5f, -5f);
                return;
            }

            outline.enabled = currentTurn;
            outline.effectColor = new Color32(255, 193, 67, 245);
            outline.effectDistance = new Vector2(4f, -4f);
        }

        /// <summary>
        /// Fills the own-hand area and up to nine other seat panels. It also rebuilds
        /// _matchTargetsBySeat, which maps each seat to the RectTransform that stands for it on
        /// screen.
        /// </summary>
        void RenderMatchPlayers(OnlineGameState game)
        {
            if (game.players == null)
            {
                return;
            }
            // Runs after the null-players check, so when there are no players the previous seat
            // targets and panels stay as they were.
            _matchTargetsBySeat.Clear();

            // Slots 1 to 9 are for other players. Your own seat uses _matchHandRoot rather than a
            // panel slot.
            for (int i = 1; i < 10; i++)
            {
                if (_matchSeatPanels[i] != null)
                {
                    _matchSeatPanels[i].gameObject.SetActive(false);
                }
            }

            OnlineGamePlayer me = FindMatchMe(game);
            if (me != null)
            {
                _matchTargetsBySeat[me.seat] = _matchHandRoot;
                _matchOwnName.text = me.name + (me.team_id > 0
                    ? "  <color=#5DB7FF>TEAM " + TeamLabel(me.team_id) + "</color>" : string.Empty);
                _matchOwnLives.text = FormatLives(me.lives);
                _matchOwnLives.color = me.lives == 1 ? UIFactory.Gold : Color.white;
                // The best-hand figure comes from the tokens of your hand that are visible, not
                // from a server score.
                int bestScore = CalculateBestHandValue(GetVisibleOwnHandTokens(game));
                _matchOwnScore.text = "BEST HAND: " + bestScore;
                bool isOwnTurn = !me.eliminated && me.seat == game.current_seat &&
                                 IsActiveMatchPhase(game.phase);
                GetSeatOutcome(game, me.seat, out bool ownWon, out bool ownLost);
                ApplyPlayerOutline(_matchOwnTurnGlow, isOwnTurn, ownWon, ownLost);
                ApplyPlayerOutline(_matchHandResultGlow, false, ownWon, ownLost);
                // Turn timer bars are claimed only when the captured timer belongs to this seat
                // during its active turn.
                if (isOwnTurn && _turnTimerSeat == me.seat)
                {
                    _activeTurnTimerBars = _matchOwnTurnTimerBars;
                }
                // Status priority: eliminated, then current turn, then dealer, otherwise READY.
                _matchOwnStatus.text = me.eliminated ? "SPECTATING" :
                                       me.seat == game.current_seat ? "YOUR TURN" :
                                       me.seat == game.dealer_seat ? "DEALER" : "READY";
                _matchOwnStatus.color = me.lives == 1 ? UIFactory.Gold :
                                        me.seat == game.current_seat ? UIFactory.Gold :
                                        UIFactory.Muted;
            }
            else
            {
                if (_matchOwnTurnGlow != null)
                {
                    _matchOwnTurnGlow.enabled = false;
                }
                if (_matchHandResultGlow != null)
                {
                    _matchHandResultGlow.enabled = false;
                }
                // With no matching player, the viewer is shown as a spectator and both own-hand
                // outlines are switched off.
                _matchOwnName.text = _account.DisplayName + " - SPECTATOR";
                _matchOwnLives.text = string.Empty;
                _matchOwnScore.text = "WAITING FOR THE NEXT MATCH";
                _matchOwnStatus.text = "SPECTATING";
                _matchOwnStatus.color = UIFactory.Gold;
            }

            // Other players are matched by member_id, ordered by seat and capped at nine, so the
            // i-th entry fills panel i+1.
            OnlineGamePlayer[] others = game.players
                .Where(player => me == null || player.member_id != me.member_id)
                .OrderBy(player => player.seat)
                .Take(9)
                .ToArray();
            for (int i = 0; i < others.Length; i++)
            {
                int panelIndex = i + 1;
                OnlineGamePlayer player = others[i];
                Image panel = _matchSeatPanels[panelIndex];
                panel.gameObject.SetActive(true);
                panel.rectTransform.anchoredPosition = GetMatchSeatPosition(i, others.Length);
                _matchTargetsBySeat[player.seat] = panel.rectTransform;

                bool isTurn = player.seat == game.current_seat && !player.eliminated &&
                              IsActiveMatchPhase(game.phase);
                GetSeatOutcome(game, player.seat, out bool otherWon, out bool otherLost);
                ApplyPlayerOutline(_matchSeatTurnGlows[panelIndex], isTurn, otherWon, otherLost);
                if (isTurn && _turnTimerSeat == player.seat)
                {
                    _activeTurnTimerBars = _matchSeatTurnTimerBars[panelIndex];
                }
                panel.color = isTurn ? new Color32(104, 77, 24, 255) :
                              player.eliminated ? new Color32(35, 38, 44, 225) :
                              new Color32(18, 27, 37, 247);
                // Teammate marking needs team mode and a shared team id above 0, because team_id 0
                // means no team.
                bool isMyTeammate = me != null && me.team_id > 0 && player.team_id == me.team_id &&
                                    ShowdownModes.IsTeams(_room?.game_mode);
                // The armed team-play target gets a larger 9-unit glow, while other teammates get
                // 7 units.
                bool teamTargetActive = _teamPlayArmed && player.member_id == _teamPlayTargetMemberId;
                Outline teammateGlow = _matchSeatTeammateGlows[panelIndex];
                if (teammateGlow != null)
                {
                    teammateGlow.enabled = isMyTeammate;
                    teammateGlow.effectColor = teamTargetActive
                        ? new Color32(55, 231, 158, 250) : new Color32(70, 190, 255, 235);
                    teammateGlow.effectDistance = teamTargetActive
                        ? new Vector2(9f, -9f) : new Vector2(7f, -7f);
                }
                _matchSeatNames[panelIndex].text =
                    (isMyTeammate ? "★ " : string.Empty) + player.name +
                    (player.team_id > 0 ? "  <color=#5DB7FF>TEAM " + TeamLabel(player.team_id) + "</color>" : string.Empty) +
                    (player.is_bot ? "  <color=#8EA4B9>BOT</color>" : string.Empty);
                _matchSeatLives[panelIndex].text = FormatLives(player.lives);
                _matchSeatLives[panelIndex].color = player.lives == 1 ? UIFactory.Gold : Color.white;
                string status = player.eliminated ? "SPECTATING" :
                                isTurn ? "TAKING TURN" :
                                player.seat == game.dealer_seat ? "DEALER" : "READY";
                _matchSeatStatus[panelIndex].text = isMyTeammate ? "★ YOUR TEAMMATE  •  " + status : status;
                _matchSeatStatus[panelIndex].color = isTurn ? UIFactory.Gold :
                                                    player.lives == 1 ? UIFactory.Gold :
                                                    UIFactory.Muted;

                // At round or match end the server's result hand reveals each player's cards.
                OnlineResultPlayer revealedPlayer = (game.phase == "round_over" || game.phase == "match_over") ?
                    game.result?.players?.FirstOrDefault(item => item.seat == player.seat) : null;
                // During active phases a teammate's hand may come from teammate_hands. It is
                // matched by member_id, not by seat.
                OnlineVisibleHand visibleHand = IsActiveMatchPhase(game.phase) ?
                    game.teammate_hands?.FirstOrDefault(item =>
                        item != null && item.member_id == player.member_id) : null;
                // Each seat panel shows at most four card slots.
                for (int cardIndex = 0; cardIndex < 4; cardIndex++)
                {
                    CardView cardView = _matchSeatCards[panelIndex, cardIndex];
                    bool hasRevealedCard = false;
                    Card revealedCard = default;
                    bool hasVisibleTeammateCard = false;
                    Card teammateCard = default;
                    // A revealed card takes precedence. The teammate hand is checked only when
                    // that slot has no revealed card.
                    if (revealedPlayer?.hand != null && cardIndex < revealedPlayer.hand.Length)
                    {
                        hasRevealedCard = OnlineCardCodec.TryParse(revealedPlayer.hand[cardIndex], out revealedCard);
                    }
                    if (!hasRevealedCard && visibleHand?.hand != null && cardIndex < visibleHand.hand.Length)
                    {
                        hasVisibleTeammateCard = OnlineCardCodec.TryParse(visibleHand.hand[cardIndex], out teammateCard);
                    }
                    int count = player.hand_count;
                    // While the deal animation is masking this round, a slot shows only if it has
                    // been dealt on screen. With hand_count 3 and shownCount 1, only slot 0 is
                    // active, and a seat missing from the dictionary shows none.
                    if (_dealVisualMaskActive &&
                        _dealVisualRound == game.round_number &&
                        IsActiveMatchPhase(game.phase))
                    {
                        _dealShownCardsBySeat.TryGetValue(player.seat, out int shownCount);
                        count = Mathf.Min(count, shownCount);
                    }
                    // Revealed cards show even for eliminated players and beyond the hand count.
                    // Other slots need a live player and an index below the count.
                    bool active = hasRevealedCard ||
                                  (!player.eliminated && cardIndex < count);
                    cardView.gameObject.SetActive(active);
                    cardView.SetInspectable(active,
                        _teamPlayArmed && isMyTeammate ? 3.25f : 2.7f);
                    RectTransform cardTransform = cardView.RectTransform;
                    // Default slot spacing is 62 units, starting at -93, so x is -93, -31, 31 and
                    // 93.
                    cardTransform.anchoredPosition = new Vector2(-93f + cardIndex * 62f, 8f);
                    if (hasRevealedCard)
                    {
                        cardView.ShowCard(revealedCard);
                        // Revealed hands are centred at 72-unit spacing. For 3 cards, startX is
                        // -72, giving -72, 0 and 72. A null hand falls back to 3, and the count
                        // never goes below 1.
                        int handCount = Mathf.Max(1, revealedPlayer.hand?.Length ?? 3);
                        float spacing = 72f;
                        float startX = -((handCount - 1) * spacing) * 0.5f;
                        cardTransform.anchoredPosition = new Vector2(startX + cardIndex * spacing, 5f);
                        cardView.SetBaseScale(1.34f);
                    }
                    else if (hasVisibleTeammateCard && active)
                    {
                        cardView.ShowCard(teammateCard);
                        cardView.SetBaseScale(_teamPlayArmed && isMyTeammate ? 1.28f : 1.12f);
                    }
                    else if (active)
                    {
                        cardView.SetMiniBackVisual(player.card_back_key);
                        cardView.SetBaseScale(1f);
                    }
                    // The for-loop variable is shared by every iteration's lambda, so the index is
                    // copied to keep each click and drop bound to its own slot.
                    int capturedCardIndex = cardIndex;
                    bool canSelectCard = CanSelectTeamTargetCard(
                        game, player, cardIndex, active);
                    cardView.SetClickAction(canSelectCard,
                        canSelectCard
                            ? new Action(() => SelectTeamTargetCard(player.member_id, capturedCardIndex))
                            : null);
                    if (canSelectCard)
                    {
                        // The card can be dropped on the own-hand area's parent to select the same
                        // target as a click. Cards that cannot be selected have their drag setup
                        // cleared.
                        cardView.ConfigureDropTargets(
                            () => SelectTeamTargetCard(player.member_id, capturedCardIndex),
                            new[] { _matchHandRoot.parent as RectTransform });
                    }
                    else
                    {
                        cardView.ClearDrag();
                    }
                    // Highlights the chosen slot only while team play is armed on this player and
                    // this exact card index.
                    bool teamTargetCard = _teamPlayArmed &&
                        player.member_id == _teamPlayTargetMemberId &&
                        cardIndex == _teamPlaySelectedTargetCardIndex;
                    ApplyTeamCardSelection(cardView, teamTargetCard);
                }
            }
        }
    }
}
