/*
 * Builds the online match screen once as a hidden UI tree and drives a per-turn countdown from
 * server state. BuildMatch creates the table, texts, piles, hand area, action buttons, result
 * panel and post-match buttons, keeping references in shared fields for later updates. It returns
 * the panel inactive. For the timer, CaptureTurnTimer turns each server snapshot's deadline into a
 * local realtime deadline. UpdateTurnTimerVisuals reads that deadline and drains whichever
 * four-bar frame _activeTurnTimerBars points at. Nothing shows until CaptureTurnTimer has stored a
 * positive deadline and the active bars are set; HideAllTurnTimerFrames clears every frame and
 * drops the active reference.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Showdown31
{
    public sealed partial class ShowdownOnlinePanel : MonoBehaviour
    {
        private GameObject BuildMatch()
        {
            // The root stretches over the whole parent with a fully transparent color. It serves
            // only as a container that can be shown or hidden as one unit.
            var panel = UIFactory.CreatePanel(_root, "Online Match", new Color(0, 0, 0, 0), Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);

            // Keep the table itself centered regardless of the player's monitor aspect ratio.
            var table = UIFactory.CreatePanel(panel.transform, "Table Border", new Color(0.01f, 0.11f, 0.08f, 0.92f), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(-870f, -395f), new Vector2(870f, 315f));
            if (ShowdownVisuals.TableBackground != null)
            {
                // The art is inset 16 units on every side, so the table's own border color stays
                // visible as a frame around it.
                var tableArt = UIFactory.CreateSpriteImage(table.transform, "In Game Table Art", ShowdownVisuals.TableBackground, Color.white, Vector2.zero, Vector2.one, new Vector2(16f, 16f), new Vector2(-16f, -16f), false);
                tableArt.raycastTarget = false;
            }
            // Created after the art so it draws on top and tints it. It has the same 16-unit
            // inset, and raycasts are off so this full-size overlay does not catch pointer events.
            var tableTint = UIFactory.CreatePanel(table.transform, "Table Tint", new Color(0.02f, 0.28f, 0.21f, 0.46f), Vector2.zero, Vector2.one, new Vector2(16f, 16f), new Vector2(-16f, -16f));
            tableTint.raycastTarget = false;

            _matchTitle = UIFactory.CreateText(panel.transform, "Round", "ROUND 1", 20, UIFactory.Muted, TextAnchor.MiddleLeft, FontStyle.Bold);
            UIFactory.SetCenteredRect(_matchTitle.rectTransform, new Vector2(-620f, 410f), new Vector2(500f, 42f));
            _matchTurn = UIFactory.CreateText(panel.transform, "Turn", string.Empty, 22, UIFactory.Accent, TextAnchor.MiddleCenter, FontStyle.Bold);
            UIFactory.SetCenteredRect(_matchTurn.rectTransform, new Vector2(0f, 428f), new Vector2(760f, 42f));
            _matchTimerText = UIFactory.CreateText(panel.transform, "Turn Timer", string.Empty, 17, UIFactory.Gold, TextAnchor.MiddleRight, FontStyle.Bold);
            UIFactory.SetCenteredRect(_matchTimerText.rectTransform, new Vector2(535f, 428f), new Vector2(210f, 38f));
            // Hidden until UpdateTurnTimerVisuals finds a running timer and turns it back on.
            _matchTimerText.gameObject.SetActive(false);
            _inspectButton = UIFactory.CreateButton(panel.transform, "CARD ZOOM: OFF  •  HOLD ALT", ToggleCardInspect, UIFactory.PanelSoft, new Vector2(245, 38));
            var inspectRect = _inspectButton.GetComponent<RectTransform>();
            // Anchors and pivot all sit at the bottom-right corner, so the anchored position (-26,
            // 24) is an inset from that corner. The sizeDelta on the next line sets the final size
            // of 255 by 38.
            inspectRect.anchorMin = inspectRect.anchorMax = inspectRect.pivot = new Vector2(1f, 0f);
            inspectRect.anchoredPosition = new Vector2(-26f, 24f);
            inspectRect.sizeDelta = new Vector2(255f, 38f);
            // The lookup can return null, so the font change is guarded. RefreshInspectButton runs
            // only after this reference is cached.
            _inspectButtonText = _inspectButton.GetComponentInChildren<Text>();
            if (_inspectButtonText != null) _inspectButtonText.fontSize = 13;
            RefreshInspectButton();

            var msgBg = UIFactory.CreatePanel(panel.transform, "Event Log Bar", new Color32(13, 21, 29, 238), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
            UIFactory.SetCenteredRect(msgBg.rectTransform, new Vector2(0f, 380f), new Vector2(1120f, 44f));
            // A full server line such as "<Player> shuffled the deck for round 18, target 121." is useful
            // reconciliation, but it burned vertical room on constrained/first-person screens and obscured play.
            _matchMessage = UIFactory.CreateText(msgBg.transform, "Latest Event", string.Empty, 20, new Color32(225, 232, 237, 255), TextAnchor.MiddleCenter, FontStyle.Bold);
            // Insets the text 16 units left and right and 2 units top and bottom inside the
            // 44-unit bar. Wrapping plus vertical truncation keeps long lines inside that height.
            _matchMessage.rectTransform.offsetMin = new Vector2(16f, 2f);
            _matchMessage.rectTransform.offsetMax = new Vector2(-16f, -2f);
            _matchMessage.horizontalOverflow = HorizontalWrapMode.Wrap;
            _matchMessage.verticalOverflow = VerticalWrapMode.Truncate;

            // Seats are parented to the table rather than the full-screen panel, so they keep
            // their offsets when the table is centered.
            BuildOnlineMatchSeats(table.transform);

            var piles = UIFactory.CreateRect(table.transform, "Piles", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
            UIFactory.SetCenteredRect(piles, new Vector2(0f, 55f), new Vector2(365f, 230f));
            // The layout only positions children; width and height control are off, so each card
            // keeps its fixed 126 by 178 size. The same setup is repeated for the hand, action and
            // post-match rows.
            var pileLayout = piles.gameObject.AddComponent<HorizontalLayoutGroup>();
            pileLayout.spacing = 32f;
            pileLayout.childAlignment = TextAnchor.MiddleCenter;
            pileLayout.childControlWidth = false;
            pileLayout.childControlHeight = false;

            var deckColumn = CreatePileColumn(piles, "DECK", out _deckCount);
            _matchDeck = CardView.Create(deckColumn, new Vector2(126f, 178f), "Online Deck");
            _matchDeck.ShowBack(null, false, null);
            _matchDeck.SetInspectable(true, 1.48f);
            // The discard column's count text is discarded with out _, so only the deck keeps a
            // count reference.
            var discardColumn = CreatePileColumn(piles, "FACE UP", out _);
            _matchDiscard = CardView.Create(discardColumn, new Vector2(126f, 178f), "Online Discard");
            _matchDiscard.ShowEmpty();
            _matchDiscard.SetInspectable(true, 1.48f);

            BuildOnlineOwnHud(panel.transform);

            // The rectangle is set through offsets from the anchors rather than a centered
            // position.
            _matchSpectatorText = UIFactory.CreateText(panel.transform, "Match Spectator Count", "◉ 0 WATCHING", 15, UIFactory.Muted, TextAnchor.UpperRight, FontStyle.Bold);
            _matchSpectatorText.rectTransform.offsetMin = new Vector2(1450f, 835f);
            _matchSpectatorText.rectTransform.offsetMax = new Vector2(-35f, -155f);

            var handBg = UIFactory.CreatePanel(panel.transform, "Your Hand", new Color32(13, 21, 29, 248), new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(-380f, 18f), new Vector2(380f, 245f));
            // An Outline on the hand background acts as a result highlight and starts disabled.
            // Because useGraphicAlpha is false, its alpha is not multiplied by the panel's own
            // alpha.
            _matchHandResultGlow = handBg.gameObject.AddComponent<Outline>();
            _matchHandResultGlow.effectColor = new Color32(55, 231, 158, 245);
            _matchHandResultGlow.effectDistance = new Vector2(5f, -5f);
            _matchHandResultGlow.useGraphicAlpha = false;
            _matchHandResultGlow.enabled = false;
            var label = UIFactory.CreateText(handBg.transform, "Label", "YOUR HAND - TAP A CARD OR DRAG IT ONTO THE DISCARD PILE", 16, UIFactory.Muted, TextAnchor.UpperCenter, FontStyle.Bold);
            label.rectTransform.offsetMin = new Vector2(10f, 190f);
            label.rectTransform.offsetMax = new Vector2(-10f, -8f);
            _matchHandRoot = UIFactory.CreateRect(handBg.transform, "Cards", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
            UIFactory.SetCenteredRect(_matchHandRoot, new Vector2(0f, -8f), new Vector2(710f, 182f));
            var handLayout = _matchHandRoot.gameObject.AddComponent<HorizontalLayoutGroup>();
            handLayout.spacing = 12f;
            handLayout.childAlignment = TextAnchor.MiddleCenter;
            handLayout.childControlWidth = false;
            handLayout.childControlHeight = false;

            var actions = UIFactory.CreateRect(panel.transform, "Actions", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
            UIFactory.SetCenteredRect(actions, new Vector2(0f, -270f), new Vector2(850f, 52f));
            var actionsLayout = actions.gameObject.AddComponent<HorizontalLayoutGroup>();
            actionsLayout.spacing = 8f;
            actionsLayout.childAlignment = TextAnchor.MiddleCenter;
            actionsLayout.childControlWidth = false;
            actionsLayout.childControlHeight = false;
            // Draw and take go through the SendAnimatedAction coroutine, while next round and new
            // match call SendAction directly.
            _drawButton = UIFactory.CreateButton(actions, "DRAW DECK", () => StartCoroutine(SendAnimatedAction("draw_stock", null, null)), UIFactory.Accent, new Vector2(170, 46));
            _takeButton = UIFactory.CreateButton(actions, "TAKE DISCARD", () => StartCoroutine(SendAnimatedAction("take_discard", null, null)), new Color32(48, 122, 205, 255), new Vector2(182, 46));
            _knockButton = UIFactory.CreateButton(actions, "KNOCK", KnockPressed, UIFactory.Danger, new Vector2(138, 46));
            _teamTradeButton = UIFactory.CreateButton(actions, "TEAM PLAY", ToggleTeamPlay, new Color32(52, 111, 187, 255), new Vector2(150, 46));
            // The team button is created in the action row but hidden until something enables it.
            _teamTradeButton.gameObject.SetActive(false);
            // Built between button creations and parented to the table, not to the action row.
            BuildTeamPlayPanel(table.transform);
            _nextRoundButton = UIFactory.CreateButton(actions, "NEXT ROUND", () => SendAction("next_round", null), UIFactory.Gold, new Vector2(182, 46));

            // Created after the seats and piles on the table, so it draws above them when active.
            var resultBg = UIFactory.CreatePanel(table.transform, "Result Panel", new Color32(13, 21, 29, 235), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(-450f, -140f), new Vector2(450f, 80f));
            _resultPanel = resultBg.gameObject;
            _resultPanelImage = resultBg;
            _resultText = UIFactory.CreateText(resultBg.transform, "Result", string.Empty, 20, new Color32(225, 232, 237, 255), TextAnchor.MiddleCenter, FontStyle.Bold);
            _resultText.rectTransform.offsetMin = new Vector2(16f, 10f);
            _resultText.rectTransform.offsetMax = new Vector2(-16f, -10f);
            // Match-ending rounds can legitimately contain every seat's score,
            // reconciliation data, and "Match Over" copy. Keep the complete result
            // readable instead of ending with misleading ellipsis.
            _resultText.verticalOverflow = VerticalWrapMode.Overflow;
            // Starts hidden, like the post-match row below.
            _resultPanel.SetActive(false);

            var postMatchActions = UIFactory.CreateRect(table.transform, "Post Match Actions", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
            UIFactory.SetCenteredRect(postMatchActions, new Vector2(0f, -180f), new Vector2(720f, 54f));
            var postMatchLayout = postMatchActions.gameObject.AddComponent<HorizontalLayoutGroup>();
            postMatchLayout.spacing = 12f;
            postMatchLayout.childAlignment = TextAnchor.MiddleCenter;
            postMatchLayout.childControlWidth = false;
            postMatchLayout.childControlHeight = false;
            _postMatchActionsRoot = postMatchActions.gameObject;
            _newGameButton = UIFactory.CreateButton(postMatchActions, "START NEW GAME", () => SendAction("new_match", null), UIFactory.Accent, new Vector2(230f, 48f));
            _searchAgainButton = UIFactory.CreateButton(postMatchActions, "SEARCH AGAIN", SearchAgainPressed, new Color32(48, 122, 205, 255), new Vector2(210f, 48f));
            _mainMenuButton = UIFactory.CreateButton(postMatchActions, "GO TO MAIN MENU", GoToMainMenuPressed, UIFactory.PanelSoft, new Vector2(230f, 48f));
            _postMatchActionsRoot.SetActive(false);

            // Lightweight client-only confetti layer for celebrations, drawn above the table.
            _confettiLayer = UIFactory.CreateRect(panel.transform, "Match Celebration Confetti", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            // Unity UI draws later siblings on top, so moving this layer last puts it over
            // everything created in the panel before it.
            _confettiLayer.SetAsLastSibling();

            // Returned inactive; every part is built, but nothing shows until a caller activates
            // it.
            panel.gameObject.SetActive(false);
            return panel.gameObject;
        }

        /// <summary>
        /// Maps an opponent's index to a fixed seat offset for the given opponent count. Both
        /// inputs are clamped first, so any int returns a position. A count of 12 is treated as 9,
        /// and index 10 then becomes 8, giving (555, -255). Since the count is never below 1, the
        /// null entry at index 0 is never read. For 3 opponents, index 1 is (0, 292), the top
        /// center. From 7 opponents up, extra seats use y = -255 in the lower corners. The table is
        /// rebuilt on every call.
        /// </summary>
        private static Vector2 GetMatchSeatPosition(int opponentIndex, int opponentCount)
        {
            opponentCount = Mathf.Clamp(opponentCount, 1, 9);
            opponentIndex = Mathf.Clamp(opponentIndex, 0, opponentCount - 1);
            // Up to nine opponent seats wrap around the table in a stable order.
            // At two players, the top seat is directly across.
            Vector2[][] layouts =
            {
                null,
                new[] { new Vector2(0f, 292f) },
                new[] { new Vector2(-710f, 145f), new Vector2(710f, 145f) },
                new[] { new Vector2(-710f, 145f), new Vector2(0f, 292f), new Vector2(710f, 145f) },
                new[] { new Vector2(-710f, 145f), new Vector2(-260f, 292f), new Vector2(260f, 292f), new Vector2(710f, 145f) },
                new[] { new Vector2(-710f, 65f), new Vector2(-710f, 245f), new Vector2(0f, 292f), new Vector2(710f, 245f), new Vector2(710f, 65f) },
                new[] { new Vector2(-710f, 65f), new Vector2(-710f, 245f), new Vector2(-260f, 292f), new Vector2(260f, 292f), new Vector2(710f, 245f), new Vector2(710f, 65f) },
                new[] { new Vector2(-710f, 65f), new Vector2(-710f, 245f), new Vector2(-260f, 292f), new Vector2(260f, 292f), new Vector2(710f, 245f), new Vector2(710f, 65f), new Vector2(555f, -255f) },
                new[] { new Vector2(-555f, -255f), new Vector2(-710f, 45f), new Vector2(-710f, 235f), new Vector2(-250f, 292f), new Vector2(250f, 292f), new Vector2(710f, 235f), new Vector2(710f, 45f), new Vector2(555f, -255f) },
                new[] { new Vector2(-555f, -255f), new Vector2(-710f, 20f), new Vector2(-710f, 205f), new Vector2(-420f, 292f), new Vector2(0f, 292f), new Vector2(420f, 292f), new Vector2(710f, 205f), new Vector2(710f, 20f), new Vector2(555f, -255f) }
            };
            return layouts[opponentCount][opponentIndex];
        }

        // Turn timer presentation: the active-turn frame depletes one edge at a
        // time (top, right, bottom, left) and reaches zero as server expiry becomes due.
        private static Image[] CreateTurnTimerFrame(Transform parent)
        {
            // The bars follow the order top, right, bottom, left. SetTurnTimerFrameProgress relies
            // on that order when it sets bars[0] to bars[3].
            var bars = new Image[4];
            string[] names = { "Top", "Right", "Bottom", "Left" };
            for (int i = 0; i < bars.Length; i++)
            {
                var go = new GameObject("Turn Timer " + names[i], typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
                go.transform.SetParent(parent, false);
                var image = go.GetComponent<Image>();
                image.color = UIFactory.Gold;
                // Decoration only, so it never blocks clicks on the seat or hand under it.
                image.raycastTarget = false;
                bars[i] = image;
            }
            // A progress of 0 hides all four bars, so a new frame starts invisible until a timer
            // drives it.
            SetTurnTimerFrameProgress(bars, 0f);
            return bars;
        }

        /// <summary>
        /// Progress 1 means full time left. Scaled to 0..4, the left bar fills over the first
        /// quarter, then bottom, right and top. As time drains, top empties first and left last. At
        /// 0.6, scaled is 2.4, so left and bottom are full, right is 0.4 and top is 0. Null or
        /// short arrays are ignored.
        /// </summary>
        private static void SetTurnTimerFrameProgress(Image[] bars, float progress)
        {
            if (bars == null || bars.Length < 4) return;
            progress = Mathf.Clamp01(progress);
            float scaled = progress * 4f;
            float left = Mathf.Clamp01(scaled);
            float bottom = Mathf.Clamp01(scaled - 1f);
            float right = Mathf.Clamp01(scaled - 2f);
            float top = Mathf.Clamp01(scaled - 3f);
            SetTurnTimerBar(bars[0], 0, top);      // top
            SetTurnTimerBar(bars[1], 1, right);    // right
            SetTurnTimerBar(bars[2], 2, bottom);   // bottom
            SetTurnTimerBar(bars[3], 3, left);     // left
        }

        /// <summary>
        /// Lays one bar 5 units thick along its edge, covering the given fraction of that side.
        /// Edges 0 to 2 are handled explicitly; any other value falls to the left-edge case.
        /// </summary>
        private static void SetTurnTimerBar(Image image, int edge, float amount)
        {
            if (image == null) return;
            amount = Mathf.Clamp01(amount);
            // Amounts at or below 0.001 deactivate the bar and return early, so hidden bars are
            // never re-laid out or reordered.
            image.gameObject.SetActive(amount > 0.001f);
            if (!image.gameObject.activeSelf) return;
            RectTransform rt = image.rectTransform;
            switch (edge)
            {
                case 0: // top, depleting from right toward left
                    rt.anchorMin = new Vector2(0f, 1f);
                    // With anchorMax.x equal to the amount, the bar keeps its left end fixed at
                    // the top-left corner and shrinks from the right.
                    rt.anchorMax = new Vector2(amount, 1f);
                    rt.offsetMin = new Vector2(0f, -5f);
                    rt.offsetMax = new Vector2(0f, 0f);
                    break;
                case 1: // right, depleting from bottom toward top
                    // The bar stays pinned to the top and loses its lower end first. Together with
                    // the other cases, the remaining strip stays joined at each corner as it
                    // drains.
                    rt.anchorMin = new Vector2(1f, 1f - amount);
                    rt.anchorMax = new Vector2(1f, 1f);
                    rt.offsetMin = new Vector2(-5f, 0f);
                    rt.offsetMax = new Vector2(0f, 0f);
                    break;
                case 2: // bottom, depleting from left toward right
                    rt.anchorMin = new Vector2(1f - amount, 0f);
                    rt.anchorMax = new Vector2(1f, 0f);
                    rt.offsetMin = new Vector2(0f, 0f);
                    rt.offsetMax = new Vector2(0f, 5f);
                    break;
                default: // left, depleting from top toward bottom
                    rt.anchorMin = new Vector2(0f, 0f);
                    rt.anchorMax = new Vector2(0f, amount);
                    rt.offsetMin = new Vector2(0f, 0f);
                    rt.offsetMax = new Vector2(5f, 0f);
                    break;
            }
            // Active-turn glow should sit in front of the fixed border art/content.
            image.transform.SetAsLastSibling();
        }

        private void HideAllTurnTimerFrames()
        {
            // _matchSeatTurnTimerBars must be non-null because its Length is read. Individual null
            // entries are skipped by the check in SetTurnTimerFrameProgress.
            SetTurnTimerFrameProgress(_matchOwnTurnTimerBars, 0f);
            for (int i = 0; i < _matchSeatTurnTimerBars.Length; i++) SetTurnTimerFrameProgress(_matchSeatTurnTimerBars[i], 0f);
            // Clearing the active reference makes UpdateTurnTimerVisuals hide the countdown text
            // and stop driving any frame.
            _activeTurnTimerBars = null;
        }

        /// <summary>
        /// Turns a server snapshot into a local deadline on the realtime clock. That clock does not
        /// follow Time.timeScale.
        /// </summary>
        private void CaptureTurnTimer(OnlineGameState game)
        {
            // A missing deadline or timeout resets all timer state. The zero local deadline makes
            // UpdateTurnTimerVisuals hide the text.
            if (game == null || game.turn_deadline_at <= 0 || game.turn_timeout_seconds <= 0)
            {
                _turnDeadlineUnix = 0L;
                _turnTimeoutSeconds = 0;
                _turnTimerSeat = -1;
                _turnLocalDeadlineRealtime = 0f;
                _capturedTurnDeadlineUnix = 0L;
                _capturedTurnTimeoutSeconds = 0;
                return;
            }

            // The seat is compared before _turnTimerSeat is overwritten below. A snapshot that
            // repeats the same deadline, timeout and seat keeps the existing local deadline, so
            // repeated updates do not restart the countdown.
            bool newTurn = _capturedTurnDeadlineUnix != game.turn_deadline_at || _capturedTurnTimeoutSeconds != game.turn_timeout_seconds
                || _turnTimerSeat != game.current_seat || _turnLocalDeadlineRealtime <= 0f;
            _turnDeadlineUnix = game.turn_deadline_at;
            _turnTimeoutSeconds = game.turn_timeout_seconds;
            _turnTimerSeat = game.current_seat;
            if (!newTurn) return;

            _capturedTurnDeadlineUnix = game.turn_deadline_at;
            _capturedTurnTimeoutSeconds = game.turn_timeout_seconds;
            // The server's own clock is used when present, so the time left depends on server
            // time, not local clock skew. Otherwise the local UTC clock is the fallback.
            _serverUnixAtReceipt = game.server_unix_time > 0 ? game.server_unix_time : DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            _timerReceiptRealtime = Time.realtimeSinceStartup;
            // The time left is clamped between 0 and max(1, timeout). For example, deadline 1000,
            // server time 970 and timeout 45 give 30 seconds. A server time past the deadline
            // gives 0.
            float remaining = Mathf.Clamp((float)(game.turn_deadline_at - _serverUnixAtReceipt), 0f, Mathf.Max(1f, game.turn_timeout_seconds));
            _turnLocalDeadlineRealtime = Time.realtimeSinceStartup + remaining;
        }

        private void UpdateTurnTimerVisuals()
        {
            if (_matchRoot == null || !_matchRoot.activeInHierarchy || _activeTurnTimerBars == null ||
                _turnLocalDeadlineRealtime <= 0f || _turnTimeoutSeconds <= 0)
            {
                if (_matchTimerText != null) _matchTimerText.gameObject.SetActive(false);
                return;
            }
            // Time left counts down from the captured local deadline and never goes below 0.
            float remaining = Mathf.Max(0f, _turnLocalDeadlineRealtime - Time.realtimeSinceStartup);
            // Progress is the fraction of the full timeout still left, with the divisor at least
            // 1. For a timeout of 45 and 30.4 seconds left, progress is about 0.676. That fills
            // left and bottom, puts right at about 0.70 and leaves top empty.
            float progress = Mathf.Clamp01(remaining / Mathf.Max(1f, _turnTimeoutSeconds));
            SetTurnTimerFrameProgress(_activeTurnTimerBars, progress);
            if (_matchTimerText != null)
            {
                // Rounding up shows 0:31 for 30.4 seconds left and reaches 0:00 only when no time
                // is left. 90 seconds shows as 1:30.
                int whole = Mathf.CeilToInt(remaining);
                _matchTimerText.text = "TURN TIMER  " + (whole / 60).ToString("0") + ":" + (whole % 60).ToString("00");
                // The text switches to the danger color once 15 or fewer whole seconds remain.
                _matchTimerText.color = whole <= 15 ? UIFactory.Danger : UIFactory.Gold;
                _matchTimerText.gameObject.SetActive(true);
            }
        }
    }
}
