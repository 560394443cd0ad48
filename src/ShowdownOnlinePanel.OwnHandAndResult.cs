/*
 * Renders the local player's side of an online 31 match from each OnlineGameState snapshot: the
 * own hand, the action buttons, the deck and discard click and drag handlers, and the round or
 * match result panel. Card clicks and drops start SendAnimatedAction coroutines. The shared flags
 * _busy, _matchActionAnimating and _teamPlayArmed gate every interactive control, so a re-render
 * after they change is what turns input on or off. When a round or match ends, RenderResult writes
 * a rich-text summary, and TryStartOutcomePulse and TriggerMatchConfetti animate the winners. Each
 * animation is guarded by a key string, so repeated snapshots of the same outcome do not restart
 * it.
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
        /// Rebuilds the card views under _matchHandRoot only when something that affects them has
        /// changed. Each card is wired either for team-play selection or for discarding, never
        /// both.
        /// </summary>
        private void RenderOwnHand(OnlineGameState game)
        {
            var tokens = GetVisibleOwnHandTokens(game);
            // After a round or the match ends, the hand reported for my seat in the result
            // replaces the visible tokens, but only when the result has one.
            if (game.phase == "round_over" || game.phase == "match_over")
            {
                var me = FindMatchMe(game);
                var result = me == null ? null : game.result?.players?
                    .FirstOrDefault(player => player.seat == me.seat);
                if (result?.hand != null)
                {
                    tokens = result.hand;
                }
            }
            bool canSelectTeamCard = CanSelectTeamOwnCard(game);
            // Plain discarding needs my turn, the discard stage and no running request or
            // animation. It is also switched off while team play is armed, because those clicks
            // then belong to team selection.
            bool normalCardsActive = !_busy
                && !_matchActionAnimating
                && IsMyTurn(game)
                && game.stage == "discard"
                && !_teamPlayArmed;
            // The signature joins every input that changes what gets built, and the child-count
            // check catches a hand root whose children no longer match the tokens. Either
            // difference forces a full rebuild. Otherwise views are kept, so hover and drag state
            // survive frequent refreshes.
            string renderSignature = string.Join("|", tokens) + "::" + normalCardsActive + "::TEAM=" + canSelectTeamCard + "::MODE=" + (_teamPlayMode ?? string.Empty) + "::SELECTED=" + (_teamPlaySelectedOwnCard ?? string.Empty) + "::" + game.phase + "::" + game.stage;
            if (string.Equals(renderSignature, _lastOwnHandRenderSignature, StringComparison.Ordinal)
                && _matchHandRoot.childCount == tokens.Length)
            {
                return;
            }
            _lastOwnHandRenderSignature = renderSignature;
            ClearChildren(_matchHandRoot);
            foreach (var token in tokens)
            {
                var captured = token;
                // Every slot gets a fixed 126x174 card with hover zoom 1.11 and inspect zoom 1.62,
                // whether or not it is interactive.
                var view = CardView.Create(_matchHandRoot, new Vector2(126, 174), "Card " + token);
                view.SetHoverZoom(true, 1.11f);
                view.SetInspectable(true, 1.62f);
                if (OnlineCardCodec.TryParse(token, out var card))
                {
                    // Team selection takes precedence over discarding. Clicking the card or
                    // dropping it on the selected teammate's target both call SelectTeamOwnCard
                    // with this token.
                    view.ShowCard(card, normalCardsActive || canSelectTeamCard);
                    if (canSelectTeamCard)
                    {
                        view.SetClickAction(true, () => SelectTeamOwnCard(captured));
                        view.ConfigureDropTargets(() => SelectTeamOwnCard(captured), SelectedTeammateDropTarget(game));
                        ApplyTeamCardSelection(view, string.Equals(captured, _teamPlaySelectedOwnCard, StringComparison.Ordinal));
                    }
                    else
                    {
                        // The click handler is set even when inactive, with its enabled flag
                        // false. A drop onto the discard pile is wired only while discarding is
                        // allowed.
                        view.SetClickAction(normalCardsActive, () => StartCoroutine(SendAnimatedAction("discard", captured, view)));
                        if (normalCardsActive)
                        {
                            view.ConfigureDropTargets(() => StartCoroutine(SendAnimatedAction("discard", captured, view)), _matchDiscard.RectTransform);
                        }
                    }
                }
                else
                {
                    // A token that does not parse still takes a slot, shown empty, so the layout
                    // keeps one view per token.
                    view.ShowEmpty();
                }
            }
        }

        /// <summary>
        /// While a deal animation is masking the current round during active play, only the cards
        /// already dealt to my seat are returned. For example, with three tokens in own_hand and a
        /// shown count of 2, only the first two are returned. Outside the mask, own_hand is
        /// returned unchanged, or an empty array for a null game or hand.
        /// </summary>
        private string[] GetVisibleOwnHandTokens(OnlineGameState game)
        {
            var tokens = game?.own_hand ?? Array.Empty<string>();
            if (!_dealVisualMaskActive
                || game == null
                || _dealVisualRound != game.round_number
                || !IsActiveMatchPhase(game.phase))
            {
                return tokens;
            }

            var me = FindMatchMe(game);
            if (me == null)
            {
                // During the mask, an unknown local player shows no cards at all.
                return Array.Empty<string>();
            }
            // A seat with no entry leaves shownCount at 0, which hides the whole hand.
            _dealShownCardsBySeat.TryGetValue(me.seat, out int shownCount);
            // The clamp keeps the count inside the hand: a count of 5 with three tokens takes
            // three, and a negative count takes none.
            return tokens.Take(Mathf.Clamp(shownCount, 0, tokens.Length)).ToArray();
        }

        /// <summary>
        /// Tokens that fail to parse are skipped, and a null sequence is evaluated as an empty
        /// hand. The score is whatever HandEvaluator reports for the parsed cards.
        /// </summary>
        private static int CalculateBestHandValue(IEnumerable<string> tokens)
        {
            var cards = new List<Card>();
            if (tokens != null)
            {
                foreach (var token in tokens)
                {
                    if (OnlineCardCodec.TryParse(token, out var card))
                    {
                        cards.Add(card);
                    }
                }
            }
            return HandEvaluator.Evaluate(cards).Value;
        }

        private void RenderMatchActions(OnlineGameState game)
        {
            bool mine = IsMyTurn(game);
            // Drawing needs my turn in the draw stage of an active phase, with no request or
            // animation running.
            bool drawEnabled = !_busy && !_matchActionAnimating && mine && game.stage == "draw" && (game.phase == "playing" || game.phase == "final_turns");
            bool activePlay = game.phase == "playing" || game.phase == "final_turns";
            // Draw, take and knock stay visible throughout active play and are only greyed out
            // when unusable.
            _drawButton.gameObject.SetActive(activePlay);
            _takeButton.gameObject.SetActive(activePlay);
            _knockButton.gameObject.SetActive(activePlay);
            var me = FindMatchMe(game);
            bool isTeams = ShowdownModes.IsTeams(_room?.game_mode);
            // Team play is offered only in the discard stage while own_hand holds exactly four
            // cards.
            bool teamTurnReady = !_busy && !_matchActionAnimating && mine && game.stage == "discard" && (game.own_hand?.Length ?? 0) == 4;
            // It also needs a teams mode, an unused team trade for this player and at least one
            // valid target.
            bool canOfferTeamPlay = isTeams && teamTurnReady && me != null && !me.team_trade_used && ActiveTeamPlayTargets(game).Length > 0;
            if (_teamTradeButton != null)
            {
                _teamTradeButton.gameObject.SetActive(activePlay && isTeams);
                // The button stays enabled while armed so the same press can cancel team play.
                bool teamButtonActive = canOfferTeamPlay || _teamPlayArmed;
                SetActionButtonState(_teamTradeButton, teamButtonActive, _teamPlayArmed ? UIFactory.Danger : (Color)new Color32(52, 111, 187, 255));
                var teamText = _teamTradeButton.GetComponentInChildren<Text>();
                if (teamText != null)
                {
                    teamText.text = _teamPlayArmed ? "CANCEL TEAM PLAY" : "TEAM PLAY";
                }
            }
            // Taking the discard also needs a face-up card that is not blank.
            bool pickupEnabled = drawEnabled && !string.IsNullOrWhiteSpace(game.face_up_card);
            // Knocking is limited to the playing phase, so it is unavailable in final_turns and
            // while team play is armed.
            bool knockEnabled = drawEnabled && ! _teamPlayArmed && game.phase == "playing";
            SetActionButtonState(_drawButton, drawEnabled, UIFactory.Accent);
            SetActionButtonState(_takeButton, pickupEnabled, new Color32(48, 122, 205, 255));
            SetActionButtonState(_knockButton, knockEnabled, UIFactory.Danger);
            _matchDeck.SetClickAction(drawEnabled, () => StartCoroutine(SendAnimatedAction("draw_stock")));
            if (drawEnabled)
            {
                // Dragging the deck onto the hand's parent rect triggers the draw. When drawing is
                // off, the drag is cleared so no old handler can fire.
                _matchDeck.ConfigureDropTargets(() => StartCoroutine(SendAnimatedAction("draw_stock")), _matchHandRoot.parent as RectTransform);
            }
            else
            {
                _matchDeck.ClearDrag();
            }
            _matchDiscard.SetClickAction(pickupEnabled, () => StartCoroutine(SendAnimatedAction("take_discard")));
            if (pickupEnabled)
            {
                _matchDiscard.ConfigureDropTargets(() => StartCoroutine(SendAnimatedAction("take_discard")), _matchHandRoot.parent as RectTransform);
            }
            else
            {
                _matchDiscard.ClearDrag();
            }
            // The next-round button appears only for the host, and only after a round is over.
            bool showNext = game.phase == "round_over" && _room.is_host;
            _nextRoundButton.gameObject.SetActive(showNext);
            SetActionButtonState(_nextRoundButton, showNext, UIFactory.Gold);

            bool matchComplete = game.phase == "match_over";
            // A room counts as ranked through either its is_ranked flag or a ranked game mode.
            bool roomIsRanked = _room != null && (_room.is_ranked || ShowdownModes.IsRanked(_room.game_mode));
            // After the match, an unranked host gets New Game. Every player in a ranked room gets
            // Search Again and Main Menu instead. Every button's interactable state also waits for
            // _busy to clear.
            bool showNewGame = matchComplete && !roomIsRanked && _room != null && _room.is_host;
            bool showRankedAfterMatch = matchComplete && roomIsRanked;
            if (_postMatchActionsRoot != null)
            {
                _postMatchActionsRoot.SetActive(showNewGame || showRankedAfterMatch);
            }
            if (_newGameButton != null)
            {
                _newGameButton.gameObject.SetActive(showNewGame);
                _newGameButton.interactable = showNewGame && !_busy;
            }
            if (_searchAgainButton != null)
            {
                _searchAgainButton.gameObject.SetActive(showRankedAfterMatch);
                _searchAgainButton.interactable = showRankedAfterMatch && !_busy;
            }
            if (_mainMenuButton != null)
            {
                _mainMenuButton.gameObject.SetActive(showRankedAfterMatch);
                _mainMenuButton.interactable = showRankedAfterMatch && !_busy;
            }
        }

        /// <summary>
        /// A null button is ignored. A disabled button gets a fixed grey fill and grey text, and
        /// its hover effect is switched off. An enabled button hovers with its active color blended
        /// 30% toward UIFactory.Accent.
        /// </summary>
        private static void SetActionButtonState(Button button, bool enabled, Color activeColor)
        {
            if (button == null)
            {
                return;
            }
            button.interactable = enabled;
            var image = button.GetComponent<Image>();
            if (image != null)
            {
                image.color = enabled ? activeColor : (Color)new Color32(58, 65, 73, 235);
            }
            var text = button.GetComponentInChildren<Text>();
            if (text != null)
            {
                text.color = enabled
                    ? Color.white
                    : (Color)new Color32(162, 170, 178, 255);
            }
            var hover = button.GetComponent<ButtonHoverEffect>();
            if (hover != null)
            {
                hover.enabled = enabled;
                if (enabled)
                {
                    hover.Configure(activeColor, Color.Lerp(activeColor, UIFactory.Accent, 0.3f));
                }
            }
            var outline = button.GetComponent<Outline>();
            // Disabling turns the outline off. Enabling leaves the outline as it is.
            if (!enabled && outline != null)
            {
                outline.enabled = false;
            }
        }

        /// <summary>
        /// On the mobile layout this resets the canvas pinch zoom instead of toggling global card
        /// inspect.
        /// </summary>
        private void ToggleCardInspect()
        {
            if (ShowdownMobileLayout.Enabled)
            {
                GetComponentInParent<ShowdownSafeCanvas>()?.ResetZoom();
                return;
            }
            CardView.ToggleGlobalInspect();
            RefreshInspectButton();
        }

        /// <summary>
        /// The label shows the mobile zoom hint or the current global inspect state. The fill color
        /// follows CardView.GlobalInspectEnabled in both layouts.
        /// </summary>
        private void RefreshInspectButton()
        {
            if (_inspectButton == null)
            {
                return;
            }
            bool enabled = CardView.GlobalInspectEnabled;
            if (_inspectButtonText != null)
            {
                _inspectButtonText.text = ShowdownMobileLayout.Enabled
                    ? "PINCH TO ZOOM | RESET"
                    : enabled ? "CARD ZOOM: ON  •  HOLD ALT" : "CARD ZOOM: OFF  •  HOLD ALT";
            }
            var image = _inspectButton.GetComponent<Image>();
            if (image != null)
            {
                image.color = enabled
                    ? (Color)new Color32(27, 109, 82, 255)
                    : UIFactory.PanelSoft;
            }
        }

        /// <summary>
        /// Finds the player whose user_id matches the signed-in profile. An eliminated player never
        /// has the turn, even when the current seat is theirs.
        /// </summary>
        private bool IsMyTurn(OnlineGameState game)
        {
            var userId = _account.Profile?.id;
            var me = game.players?.FirstOrDefault(player => player.user_id == userId);
            return me != null && !me.eliminated && me.seat == game.current_seat;
        }

        /// <summary>
        /// Each call first hides and clears the panel, so it shows only when the phase calls for
        /// it. Leaving match_over also drops the confetti key and stops the confetti, which lets a
        /// later match end play it again.
        /// </summary>
        private void RenderResult(OnlineGameState game)
        {
            if (_resultText == null || _resultPanel == null)
            {
                return;
            }
            _resultPanel.SetActive(false);
            _resultText.text = string.Empty;
            if (_resultPanelImage != null)
            {
                _resultPanelImage.color = new Color32(13, 21, 29, 242);
            }
            if (game.phase != "match_over" && !string.IsNullOrEmpty(_lastConfettiKey))
            {
                _lastConfettiKey = null;
                StopMatchConfetti();
            }
            // During final turns the panel stays hidden.
            if (game.phase == "final_turns")
            {
                return;
            }
            var me = FindMatchMe(game);
            if (game.phase == "round_over" && game.result?.players != null)
            {
                // The team layout is used only when the mode is teams and team totals were sent.
                bool teams = ShowdownModes.IsTeams(_room?.game_mode) && game.result.team_totals != null && game.result.team_totals.Length > 0;
                int bestScore = game.result.players.Max(item => item.score);
                int[] winnerSeats = game.result.winner_seats;
                // If the server names no winners, every seat tied on the best score wins. For
                // example, scores 27, 31 and 31 give two winning seats.
                if (winnerSeats == null || winnerSeats.Length == 0)
                {
                    winnerSeats = game.result.players.Where(item => item.score == bestScore).Select(item => item.seat).ToArray();
                }
                // Lists only players whose lives dropped, each written as "name: 3 → 2", joined by
                // bullets.
                string losses = string.Join("  •  ", game.result.players.Where(item => item.lives_after < item.lives_before).Select(item => $"{item.name}: {item.lives_before} → " + $"{item.lives_after}"));
                bool iWon;
                string headline;
                string scoreLine;
                if (teams)
                {
                    int highestTeamTotal = game.result.team_totals.Max(item => item.total_score);
                    // Winning teams fall back the same way to every team tied on the highest
                    // total.
                    int[] winningTeams = game.result.winner_team_ids != null && game.result.winner_team_ids.Length > 0
                        ? game.result.winner_team_ids
                        : game.result.team_totals.Where(item => item.total_score == highestTeamTotal).Select(item => item.team_id).ToArray();
                    iWon = me != null && winningTeams.Contains(me.team_id);
                    string winner = string.Join(" / ", winningTeams.Select(teamId => "TEAM " + TeamLabel(teamId)));
                    var totalsLine = string.Join("  •  ", game.result.team_totals.OrderBy(item => item.team_id).Select(item => "TEAM " + TeamLabel(item.team_id) + ": " + item.total_score));
                    headline = iWon ? "<size=36><color=#43E0A4><b>" + winner + " WINS THE ROUND!</b></color></size>" : "<size=32><color=#FFC143><b>" + winner + " WINS THE ROUND</b></color></size>";
                    scoreLine = "<size=19><b>TEAM TOTALS:</b> " + totalsLine + "</size>";
                }
                else
                {
                    iWon = me != null && winnerSeats.Contains(me.seat);
                    string winner = string.Join(", ", game.result.players.Where(item => winnerSeats.Contains(item.seat)).Select(item => item.name));
                    // The perfect-31 headline needs both my win and a best score of exactly 31.
                    headline = iWon
                        ? bestScore == 31
                            ? "<size=38><color=#FFC143><b>PERFECT 31 - YOU WIN!</b></color></size>"
                            : "<size=36><color=#43E0A4><b>YOU WIN THE ROUND!</b></color></size>"
                        : "<size=30><color=#FFC143><b>" + winner + " WINS THE ROUND</b></color></size>";
                    scoreLine = $"<size=19>BEST HAND: {bestScore}</size>";
                }
                // The text has three lines: headline, score line, then either the life losses or a
                // note that none were lost.
                _resultText.text = headline + "\n" + scoreLine + "\n" + (string.IsNullOrWhiteSpace(losses) ? "NO LIFE LOST THIS ROUND" : "<color=#EF4C5C><b>LIFE LOST:</b></color> " + losses);
                if (_resultPanelImage != null)
                {
                    _resultPanelImage.color = iWon ? new Color32(12, 67, 51, 247) : new Color32(36, 27, 31, 247);
                }
                _resultPanel.SetActive(true);
            }
            else if (game.phase == "match_over")
            {
                var winner = game.players?.FirstOrDefault(player => player.seat == game.winner_seat);
                bool teams = ShowdownModes.IsTeams(_room?.game_mode);
                // In team mode, a team id of 0 never counts as a win, even when winner_team_id is
                // also 0.
                bool iWon = me != null && (teams ? me.team_id > 0 && me.team_id == game.winner_team_id : me.seat == game.winner_seat);
                string winnerLabel = teams
                    ? game.winner_team_id > 0 ? "TEAM " + TeamLabel(game.winner_team_id) + " WINS THE MATCH" : "NO WINNER"
                    : winner != null ? winner.name + " WINS THE MATCH" : "NO WINNER";
                _resultText.text = iWon
                    ? "<size=42><color=#FFC143><b>YOU WIN THE MATCH!</b></color></size>\n<size=22><color=#43E0A4><b>CONGRATULATIONS!</b></color></size>\n<size=18>CHAMPION OF 31 SHOWDOWN</size>"
                    : "<size=34><color=#EF4C5C><b>MATCH OVER</b></color></size>\n<size=23><color=#FFC143>" + winnerLabel + "</color></size>\n<size=18>CONGRATULATIONS!</size>";
                // The rating line depends on the room's is_ranked flag alone, not on the mode, and
                // needs a ranked entry for this profile. A delta of 15 shows "+15" in the win
                // color. A delta of -12 shows "-12" in the loss color.
                if (_room != null && _room.is_ranked && game.ranked_results != null && _account.Profile != null)
                {
                    var rankedResult = game.ranked_results.FirstOrDefault(item => item != null && item.user_id == _account.Profile.id);
                    if (rankedResult != null)
                    {
                        string sign = rankedResult.rating_delta >= 0 ? "+" : string.Empty;
                        string color = rankedResult.rating_delta >= 0 ? "#43E0A4" : "#EF4C5C";
                        _resultText.text += $"\n<size=21><color={color}><b>IRP {sign}{rankedResult.rating_delta}</b></color>  •  {rankedResult.irp_after} IRP  •  PLACE #{rankedResult.placement}</size>";
                    }
                }
                if (_resultPanelImage != null)
                {
                    _resultPanelImage.color = iWon ? new Color32(77, 58, 12, 250) : new Color32(58, 22, 28, 248);
                }
                _resultPanel.SetActive(true);
                // This is called on every match_over render. The key check inside
                // TriggerMatchConfetti keeps the confetti from restarting.
                TriggerMatchConfetti(game);
            }
        }



        /// <summary>
        /// At match end, only the winner seat pulses, 14 times. At round end, the round winners
        /// pulse twice, with the same best-score fallback as the result panel. The key joins room
        /// code, round, phase and seats, so an unchanged outcome is not pulsed again.
        /// </summary>
        private void TryStartOutcomePulse(OnlineGameState game)
        {
            if (game == null || (game.phase != "round_over" && game.phase != "match_over"))
            {
                return;
            }
            int[] winnerSeats;
            int pulseCount;
            if (game.phase == "match_over")
            {
                winnerSeats = new[] { game.winner_seat };
                pulseCount = 14;
            }
            else
            {
                winnerSeats = game.result?.winner_seats ?? Array.Empty<int>();
                if (winnerSeats.Length == 0 && game.result?.players != null)
                {
                    int best = game.result.players.Max(item => item.score);
                    winnerSeats = game.result.players.Where(item => item.score == best).Select(item => item.seat).ToArray();
                }
                pulseCount = 2;
            }
            string key = (_room?.code ?? string.Empty) + ":" + game.round_number + ":" + game.phase + ":" + string.Join(",", winnerSeats);
            if (string.Equals(_lastOutcomePulseKey, key, StringComparison.Ordinal))
            {
                return;
            }
            _lastOutcomePulseKey = key;
            // Any running pulse is stopped before targets are replaced, so its partly scaled
            // targets are reset rather than left enlarged.
            StopOutcomePulse();
            _outcomePulseTargets.Clear();
            var userId = _account.Profile?.id;
            var me = game.players?.FirstOrDefault(player => player.user_id == userId);
            foreach (var seat in winnerSeats)
            {
                // My own seat pulses both my HUD and the hand container. Other seats pulse their
                // table target, and seats without one are skipped.
                if (me != null && me.seat == seat)
                {
                    if (_matchOwnHud != null)
                    {
                        _outcomePulseTargets.Add(_matchOwnHud.rectTransform);
                    }
                    if (_matchHandRoot != null && _matchHandRoot.parent is RectTransform handHost)
                    {
                        _outcomePulseTargets.Add(handHost);
                    }
                }
                else if (_matchTargetsBySeat.TryGetValue(seat, out var target) && target != null)
                {
                    _outcomePulseTargets.Add(target);
                }
            }
            if (_outcomePulseTargets.Count > 0)
            {
                _outcomePulseRoutine = StartCoroutine(PulseOutcomeTargets(pulseCount));
            }
        }

        /// <summary>
        /// Base scales are recorded once per target. Each pulse grows to 1.055 times the base over
        /// 0.12 s, shrinks back over 0.12 s, then waits 0.05 s. That is about 0.29 s per pulse, so
        /// 14 pulses take about 4.1 s. The timing uses real time, so time scale does not affect it,
        /// and the exact base scales are restored at the end.
        /// </summary>
        private IEnumerator PulseOutcomeTargets(int pulseCount)
        {
            var baseScales = new Dictionary<RectTransform, Vector3>();
            foreach (var target in _outcomePulseTargets)
            {
                if (target != null && !baseScales.ContainsKey(target))
                {
                    baseScales[target] = target.localScale;
                }
            }
            for (int pulse = 0; pulse < pulseCount; pulse++)
            {
                yield return AnimateOutcomeScale(baseScales, 1.055f, 0.12f);
                yield return AnimateOutcomeScale(baseScales, 1f, 0.12f);
                yield return new WaitForSecondsRealtime(0.05f);
            }
            foreach (var pair in baseScales)
            {
                if (pair.Key != null)
                {
                    pair.Key.localScale = pair.Value;
                }
            }
            _outcomePulseRoutine = null;
            _outcomePulseTargets.Clear();
        }

        /// <summary>
        /// Each phase starts from the current scale and eases toward base times multiplier with
        /// SmoothStep. The loop ends on the frame where elapsed reaches the duration, so the final
        /// frame lands at t = 1. The 0.01 floor avoids dividing by zero.
        /// </summary>
        private static IEnumerator AnimateOutcomeScale(Dictionary<RectTransform, Vector3> baseScales, float multiplier, float duration)
        {
            float elapsed = 0f;
            // Unity's overloaded equality treats destroyed transforms as null, so their recorded
            // base scale is used as the start.
            var starts = baseScales.ToDictionary(pair => pair.Key, pair => pair.Key != null ? pair.Key.localScale : pair.Value);
            while (elapsed < duration)
            {
                elapsed += Time.unscaledDeltaTime;
                float t = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elapsed / Mathf.Max(0.01f, duration)));
                foreach (var pair in baseScales)
                {
                    if (pair.Key == null)
                    {
                        continue;
                    }
                    var target = pair.Value * multiplier;
                    pair.Key.localScale = Vector3.Lerp(starts[pair.Key], target, t);
                }
                yield return null;
            }
        }

        /// <summary>
        /// Stopping sets every remaining target to unit scale, not to the base scales the pulse
        /// recorded.
        /// </summary>
        private void StopOutcomePulse()
        {
            if (_outcomePulseRoutine != null)
            {
                StopCoroutine(_outcomePulseRoutine);
                _outcomePulseRoutine = null;
            }
            foreach (var target in _outcomePulseTargets)
            {
                if (target != null)
                {
                    target.localScale = Vector3.one;
                }
            }
            _outcomePulseTargets.Clear();
        }

        /// <summary>
        /// The key joins room code, round number and winner seat. An unchanged key returns early. A
        /// new key stops any current confetti before starting another run.
        /// </summary>
        private void TriggerMatchConfetti(OnlineGameState game)
        {
            if (_confettiLayer == null || game == null)
            {
                return;
            }
            string key = (_room?.code ?? string.Empty) + ":" + game.round_number + ":" + game.winner_seat;
            if (string.Equals(_lastConfettiKey, key, StringComparison.Ordinal))
            {
                return;
            }
            _lastConfettiKey = key;
            StopMatchConfetti();
            _confettiRoutine = StartCoroutine(PlayMatchConfetti());
        }
    }
}
