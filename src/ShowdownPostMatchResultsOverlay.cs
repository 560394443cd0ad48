/*
 * Shows a full-screen results overlay whenever the room's game reaches the match_over phase, and
 * hides it again when the phase changes or the player presses Continue. Build creates the UI tree
 * once and leaves it hidden. Update polls the panel's room state every frame and builds a key for
 * the finished match, so each match is shown once and stays closed after dismissal. Show fills in
 * the headline, standings, personal stats and ranked panel from the same room and game snapshot.
 * It then starts one coroutine that fades the overlay in and, for ranked results, animates the
 * rating bar from its before value to its after value, including any rank promotion.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Showdown31
{
    /// <summary>
    /// End-of-match summary shown while the server reports the match_over state.
    /// </summary>
    public sealed class ShowdownPostMatchResultsOverlay : MonoBehaviour
    {
        /// <summary>
        /// Assigned by Build; Update does nothing while _panel or _overlay is still null, so Build
        /// must run first.
        /// </summary>
        private RectTransform _root;
        private ShowdownOnlinePanel _panel;
        private ShowdownAccountManager _account;
        /// <summary>
        /// Full-screen backdrop that parents the whole card; toggling it shows or hides everything
        /// at once.
        /// </summary>
        private GameObject _overlay;
        /// <summary>
        /// Drives the fade-in: Show resets alpha to 0 and AnimateOpen raises it to 1.
        /// </summary>
        private CanvasGroup _canvasGroup;

        private Text _headline;
        private Text _subtitle;
        private RectTransform _standingsRoot;
        private Text _statsText;
        private GameObject _rankedPanel;
        private Image _rankImage;
        private Text _rankLabel;
        private Image _rankProgressFill;
        private Text _rankProgressText;
        private Text _rankDeltaText;
        private Text _rankStatusText;
        private Text _breakdownText;
        /// <summary>
        /// Only one open animation runs at a time; Show and Dismiss both stop the previous one
        /// before changing the overlay.
        /// </summary>
        private Coroutine _animationRoutine;

        /// <summary>
        /// Key of the match currently on screen; Update compares against it so Show runs once per
        /// finished match rather than every frame.
        /// </summary>
        private string _shownKey = string.Empty;
        /// <summary>
        /// Key of the match the player closed; while the game stays on that match, Update returns
        /// early and the overlay is not reopened.
        /// </summary>
        private string _dismissedKey = string.Empty;

        /// <summary>
        /// Creates the backdrop, the centred card, the three content panels and the Continue
        /// button, then leaves the overlay inactive with zero alpha until Update sees a finished
        /// match.
        /// </summary>
        public void Build(RectTransform root, ShowdownOnlinePanel panel)
        {
            _root = root;
            _panel = panel;
            _account = ShowdownAccountManager.EnsureExists();

            // Anchors zero to one with zero offsets stretch the backdrop over the whole root.
            var backdrop = UIFactory.CreatePanel(root, "Post Match Results Backdrop", new Color(0f, 0f, 0f, 0.84f), Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            _overlay = backdrop.gameObject;
            _canvasGroup = backdrop.gameObject.AddComponent<CanvasGroup>();
            _canvasGroup.alpha = 0f;
            // A raycast target on the full-screen backdrop catches clicks, so UI beneath the
            // overlay cannot be used while it is open.
            backdrop.raycastTarget = true;

            var card = UIFactory.CreatePanel(backdrop.transform, "Post Match Results", new Color32(11, 23, 28, 252), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
            UIFactory.SetCenteredRect(card.rectTransform, Vector2.zero, new Vector2(1580f, 870f));
            var glow = card.gameObject.AddComponent<Outline>();
            glow.effectColor = new Color32(44, 224, 162, 105);
            glow.effectDistance = new Vector2(2f, -2f);

            var title = UIFactory.CreateText(card.transform, "Title", "MATCH RESULTS", 40, UIFactory.Gold, TextAnchor.MiddleCenter, FontStyle.Bold);
            UIFactory.SetCenteredRect(title.rectTransform, new Vector2(0f, 382f), new Vector2(900f, 58f));

            _headline = UIFactory.CreateText(card.transform, "Headline", string.Empty, 30, Color.white, TextAnchor.MiddleCenter, FontStyle.Bold);
            UIFactory.SetCenteredRect(_headline.rectTransform, new Vector2(0f, 327f), new Vector2(1300f, 56f));

            _subtitle = UIFactory.CreateText(card.transform, "Subtitle", string.Empty, 17, UIFactory.Muted, TextAnchor.MiddleCenter, FontStyle.Bold);
            UIFactory.SetCenteredRect(_subtitle.rectTransform, new Vector2(0f, 287f), new Vector2(1300f, 38f));

            BuildStandings(card.transform);
            BuildStats(card.transform);
            BuildRanked(card.transform);

            // Continue is the only control that closes the overlay before the phase changes.
            var continueButton = UIFactory.CreateButton(card.transform, "CONTINUE", Dismiss, UIFactory.Accent, new Vector2(250f, 56f));
            UIFactory.SetCenteredRect(continueButton.GetComponent<RectTransform>(), new Vector2(0f, -392f), new Vector2(250f, 56f));

            _overlay.SetActive(false);
        }

        /// <summary>
        /// Builds the left column; rows are added later by RenderStandings under _standingsRoot.
        /// </summary>
        private void BuildStandings(Transform parent)
        {
            var panel = UIFactory.CreatePanel(parent, "Final Standings Panel", new Color(1f, 1f, 1f, 0.045f), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
            UIFactory.SetCenteredRect(panel.rectTransform, new Vector2(-515f, -38f), new Vector2(470f, 610f));
            var header = UIFactory.CreateText(panel.transform, "Standings Title", "FINAL STANDINGS", 22, Color.white, TextAnchor.MiddleCenter, FontStyle.Bold);
            UIFactory.SetCenteredRect(header.rectTransform, new Vector2(0f, 270f), new Vector2(420f, 44f));
            // The row container is inset 20 on each side, 24 from the bottom and 62 from the top,
            // leaving room for the header above it.
            _standingsRoot = UIFactory.CreateRect(panel.transform, "Standings Rows", Vector2.zero, Vector2.one, new Vector2(20f, 24f), new Vector2(-20f, -62f));
            var layout = _standingsRoot.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.spacing = 6f;
            layout.padding = new RectOffset(0, 0, 0, 0);
            layout.childAlignment = TextAnchor.UpperCenter;
            // The layout group stretches each row to the container width but leaves row heights to
            // the rows themselves.
            layout.childControlWidth = true;
            layout.childForceExpandWidth = true;
            layout.childControlHeight = false;
            layout.childForceExpandHeight = false;
        }

        /// <summary>
        /// Builds the middle column whose single text element RenderStats fills with rich-text
        /// lines.
        /// </summary>
        private void BuildStats(Transform parent)
        {
            var panel = UIFactory.CreatePanel(parent, "Personal Stats Panel", new Color(1f, 1f, 1f, 0.045f), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
            UIFactory.SetCenteredRect(panel.rectTransform, new Vector2(-15f, -38f), new Vector2(480f, 610f));
            var header = UIFactory.CreateText(panel.transform, "Stats Title", "YOUR MATCH STATS", 22, Color.white, TextAnchor.MiddleCenter, FontStyle.Bold);
            UIFactory.SetCenteredRect(header.rectTransform, new Vector2(0f, 270f), new Vector2(430f, 44f));
            _statsText = UIFactory.CreateText(panel.transform, "Stats", string.Empty, 19, new Color32(225, 236, 240, 255), TextAnchor.UpperLeft, FontStyle.Bold);
            UIFactory.SetCenteredRect(_statsText.rectTransform, new Vector2(0f, -20f), new Vector2(400f, 510f));
            // Wrapping plus vertical overflow lets long stat blocks spill below the rect instead
            // of being clipped.
            _statsText.horizontalOverflow = HorizontalWrapMode.Wrap;
            _statsText.verticalOverflow = VerticalWrapMode.Overflow;
            _statsText.lineSpacing = 1.14f;
        }

        /// <summary>
        /// Builds the right column, shown only for ranked matches; its elements start in an
        /// unranked state until RenderRankedPanel fills them.
        /// </summary>
        private void BuildRanked(Transform parent)
        {
            var panel = UIFactory.CreatePanel(parent, "Ranked Result Panel", new Color(1f, 1f, 1f, 0.045f), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
            _rankedPanel = panel.gameObject;
            UIFactory.SetCenteredRect(panel.rectTransform, new Vector2(505f, -38f), new Vector2(500f, 610f));
            var header = UIFactory.CreateText(panel.transform, "Ranked Title", "RANKED / IRP", 22, UIFactory.Gold, TextAnchor.MiddleCenter, FontStyle.Bold);
            UIFactory.SetCenteredRect(header.rectTransform, new Vector2(0f, 270f), new Vector2(440f, 44f));

            _rankImage = UIFactory.CreateSpriteImage(panel.transform, "Rank Icon", ShowdownRankedArt.Load("Ranks/Unranked"), Color.white, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero, true);
            UIFactory.SetCenteredRect(_rankImage.rectTransform, new Vector2(-145f, 172f), new Vector2(122f, 122f));
            _rankImage.raycastTarget = false;
            _rankLabel = UIFactory.CreateText(panel.transform, "Rank Label", "UNRANKED", 22, Color.white, TextAnchor.MiddleLeft, FontStyle.Bold);
            UIFactory.SetCenteredRect(_rankLabel.rectTransform, new Vector2(75f, 190f), new Vector2(280f, 62f));
            _rankDeltaText = UIFactory.CreateText(panel.transform, "IRP Delta", string.Empty, 28, UIFactory.Accent, TextAnchor.MiddleLeft, FontStyle.Bold);
            UIFactory.SetCenteredRect(_rankDeltaText.rectTransform, new Vector2(75f, 145f), new Vector2(280f, 52f));

            var track = UIFactory.CreatePanel(panel.transform, "IRP Progress Background", new Color32(5, 12, 17, 245), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
            UIFactory.SetCenteredRect(track.rectTransform, new Vector2(0f, 83f), new Vector2(420f, 34f));
            // The fill's anchors start at zero width on the track's left edge; SetProgress widens
            // it by moving anchorMax.x.
            _rankProgressFill = UIFactory.CreateFlatImage(track.transform, "IRP Fill", UIFactory.Accent, new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(3f, 3f), new Vector2(3f, -3f));
            _rankProgressFill.raycastTarget = false;
            _rankProgressText = UIFactory.CreateText(panel.transform, "IRP Progress Text", string.Empty, 17, Color.white, TextAnchor.MiddleCenter, FontStyle.Bold);
            UIFactory.SetCenteredRect(_rankProgressText.rectTransform, new Vector2(0f, 45f), new Vector2(430f, 34f));
            _rankStatusText = UIFactory.CreateText(panel.transform, "Rank Status", string.Empty, 17, UIFactory.Gold, TextAnchor.MiddleCenter, FontStyle.Bold);
            UIFactory.SetCenteredRect(_rankStatusText.rectTransform, new Vector2(0f, -5f), new Vector2(440f, 66f));
            _rankStatusText.horizontalOverflow = HorizontalWrapMode.Wrap;
            _breakdownText = UIFactory.CreateText(panel.transform, "IRP Breakdown", string.Empty, 15, new Color32(192, 207, 214, 255), TextAnchor.UpperLeft, FontStyle.Bold);
            UIFactory.SetCenteredRect(_breakdownText.rectTransform, new Vector2(0f, -155f), new Vector2(430f, 220f));
            _breakdownText.horizontalOverflow = HorizontalWrapMode.Wrap;
            _breakdownText.verticalOverflow = VerticalWrapMode.Overflow;
            _breakdownText.lineSpacing = 1.08f;
        }

        /// <summary>
        /// Polls the room state every frame: it hides and resets when the game is not in
        /// match_over, and otherwise shows the overlay once per distinct match key.
        /// </summary>
        private void Update()
        {
            if (_panel == null || _overlay == null)
            {
                return;
            }

            var room = _panel.CurrentRoomState;
            var game = room?.game;
            // Any phase other than match_over, or no game at all, clears both keys so the next
            // finished match is shown even if it produces the same key.
            if (game == null || !string.Equals(game.phase, "match_over", StringComparison.OrdinalIgnoreCase))
            {
                if (_overlay.activeSelf)
                {
                    _overlay.SetActive(false);
                }
                _shownKey = string.Empty;
                _dismissedKey = string.Empty;
                return;
            }

            // The key is the room code plus the match id, or round number and winner seat when no
            // match id is sent; for example room ABC with no match id, round 7 and winner seat 2
            // gives "ABC|7:2".
            var key = (room.code ?? string.Empty) + "|" + (!string.IsNullOrWhiteSpace(game.match_id) ? game.match_id : game.round_number + ":" + game.winner_seat);
            // The dismissed check comes before the shown check, so a closed match stays closed for
            // as long as the server reports it.
            if (string.Equals(_dismissedKey, key, StringComparison.Ordinal))
            {
                return;
            }

            if (!string.Equals(_shownKey, key, StringComparison.Ordinal))
            {
                _shownKey = key;
                Show(room, game);
            }
        }

        /// <summary>
        /// Rebuilds all panel contents from one snapshot and restarts the open animation; Update
        /// calls it only when the match key changes.
        /// </summary>
        private void Show(OnlineRoomState room, OnlineGameState game)
        {
            // Stopping the old coroutine keeps two animations from writing alpha, the bar and the
            // rank icon at the same time.
            if (_animationRoutine != null)
            {
                StopCoroutine(_animationRoutine);
                _animationRoutine = null;
            }

            _overlay.SetActive(true);
            // Moving the overlay to last sibling draws it above the other children of its parent.
            _overlay.transform.SetAsLastSibling();
            _canvasGroup.alpha = 0f;
            var me = FindLocalPlayer(room, game);
            var rankedResult = FindRankedResult(game, me);
            var teams = ShowdownModes.IsTeams(room.game_mode);
            // A match counts as ranked if either the room flag or the game mode says so.
            var isRanked = room.is_ranked || ShowdownModes.IsRanked(room.game_mode);
            // In team modes the local player wins only with a positive team id equal to the
            // winning team, so players without a team never count as winners.
            var localWinner = teams
                ? me != null && me.team_id > 0 && me.team_id == game.winner_team_id
                : me != null && me.seat == game.winner_seat;

            // Team headlines name the winning team by letter from TeamLabel; solo headlines look
            // up the winner's name by seat, and both fall back to a no-winner line.
            if (teams)
            {
                var winningTeam = game.winner_team_id > 0 ? "TEAM " + TeamLabel(game.winner_team_id) : "NO TEAM";
                _headline.text = localWinner ? "YOUR TEAM WINS THE MATCH!" : game.winner_team_id > 0 ? winningTeam + " WINS THE MATCH" : "MATCH COMPLETE - NO WINNER";
                _subtitle.text = "TEAM RESULT • HIGHEST COMBINED HAND TOTALS DECIDED EACH ROUND";
            }
            else
            {
                var winner = game.players?.FirstOrDefault(item => item.seat == game.winner_seat);
                _headline.text = localWinner ? "YOU WIN THE MATCH!" : winner != null ? winner.name + " WINS THE MATCH" : "MATCH COMPLETE - NO WINNER";
                _subtitle.text = isRanked
                    ? "RANKED STANDARD • FINAL RESULTS"
                    : "STANDARD • FINAL RESULTS";
            }
            // The ranked panel is rendered in its before-match state; AnimateOpen then moves it to
            // the after-match state.
            RenderStandings(room, game);
            RenderStats(me, rankedResult, game, teams, localWinner);
            RenderRankedPanel(isRanked, rankedResult);
            _animationRoutine = StartCoroutine(AnimateOpen(rankedResult));
        }

        /// <summary>
        /// Rebuilds the standings rows, choosing one of three orderings depending on whether the
        /// server sent ranked results and whether the mode is team play.
        /// </summary>
        private void RenderStandings(OnlineRoomState room, OnlineGameState game)
        {
            ClearChildren(_standingsRoot);
            var players = game.players ?? Array.Empty<OnlineGamePlayer>();
            var results = game.ranked_results ?? Array.Empty<RankedMatchResult>();
            IEnumerable<OnlineGamePlayer> ordered;
            // With ranked results, players are sorted by server placement; anyone missing from the
            // results gets 99 and sinks to the bottom, with seat breaking ties.
            if (results.Length > 0)
            {
                var placements = results
                    .Where(item => item != null)
                    .GroupBy(item => item.user_id ?? string.Empty)
                    .ToDictionary(group => group.Key, group => group.First().placement);
                // Bots are left out only when the room itself is flagged ranked.
                ordered = players
                    .Where(item => !item.is_bot || !room.is_ranked)
                    .OrderBy(item => placements.TryGetValue(item.user_id ?? string.Empty, out var placement) ? placement : 99)
                    .ThenBy(item => item.seat);
            }
            else if (ShowdownModes.IsTeams(room.game_mode))
            {
                // Team play without ranked results lists the winning team first, then the other
                // teams by id, each by seat.
                ordered = players
                    .OrderBy(item => item.team_id == game.winner_team_id ? 0 : 1)
                    .ThenBy(item => item.team_id)
                    .ThenBy(item => item.seat);
            }
            else
            {
                // Solo play without ranked results lists the winner first, then higher
                // eliminated_order values first, so players knocked out later rank above earlier
                // ones.
                ordered = players
                    .OrderBy(item => item.seat == game.winner_seat ? 0 : 1)
                    .ThenByDescending(item => item.eliminated_order)
                    .ThenBy(item => item.seat);
            }
            // The running counter numbers rows in display order; at most ten rows are drawn.
            var place = 1;
            foreach (var player in ordered.Take(10))
            {
                var actualPlace = place++;
                // When a ranked result exists for the player, its placement replaces the counter,
                // raised to at least 1 so zero or negative values still show as #1.
                var result = results.FirstOrDefault(item => item != null && string.Equals(item.user_id, player.user_id, StringComparison.Ordinal));
                if (result != null)
                {
                    actualPlace = Mathf.Max(1, result.placement);
                }
                var winner = ShowdownModes.IsTeams(room.game_mode)
                    ? player.team_id > 0 && player.team_id == game.winner_team_id
                    : player.seat == game.winner_seat;
                var teamText = player.team_id > 0 ? "  •  TEAM " + TeamLabel(player.team_id) : string.Empty;
                // The number prefix appears only when ranked results exist; otherwise winners get
                // a star and everyone else blank padding.
                var prefix = results.Length > 0 ? "#" + actualPlace + "  " : winner ? "★  " : "    ";
                // Each row is a button with no callback, made non-interactive so it serves only as
                // a styled label.
                var button = UIFactory.CreateButton(_standingsRoot, prefix + player.name + teamText, null, winner ? new Color32(28, 107, 79, 245) : UIFactory.PanelSoft, new Vector2(410f, 48f));
                button.interactable = false;
                // The LayoutElement is added only when the button lacks one, then given a fixed
                // 48-unit height.
                var layout = button.GetComponent<LayoutElement>();
                if (layout == null)
                {
                    layout = button.gameObject.AddComponent<LayoutElement>();
                }
                layout.preferredHeight = 48f;
                layout.minHeight = 48f;
                var text = button.GetComponentInChildren<Text>();
                if (text != null)
                {
                    text.fontSize = 14;
                    text.alignment = TextAnchor.MiddleLeft;
                }
            }
        }

        /// <summary>
        /// Writes the personal stats block, preferring the server's ranked result counters and
        /// falling back to the live player record; highest hand always comes from the player
        /// record.
        /// </summary>
        private void RenderStats(OnlineGamePlayer me, RankedMatchResult rankedResult, OnlineGameState game, bool teams, bool localWinner)
        {
            // With no local player found, the viewer is treated as a spectator and gets no stats.
            if (me == null)
            {
                _statsText.text = "SPECTATING\n\nNo personal player stats for this match.";
                return;
            }
            var roundWins = rankedResult != null ? rankedResult.round_wins : me.round_wins;
            var thirties = rankedResult != null ? rankedResult.thirties : me.thirties;
            var perfect = rankedResult != null ? rankedResult.perfect_thirty_ones : me.perfect_thirty_ones;
            var inflicted = rankedResult != null ? rankedResult.lives_inflicted : me.lives_inflicted;
            var lost = rankedResult != null ? rankedResult.lives_lost : me.lives_lost;
            var eliminations = rankedResult != null ? rankedResult.eliminations : me.eliminations;
            var good = rankedResult != null ? rankedResult.successful_knocks : me.successful_knocks;
            var bad = rankedResult != null ? rankedResult.bad_knocks : me.bad_knocks;
            var afk = rankedResult != null ? rankedResult.afk_turns : me.afk_turns;
            // With a ranked result the finish reads placement over field size: the number of
            // distinct positive team ids in team mode, otherwise player_count, so placement 2 of 6
            // gives "#2 / 6".
            var finish = rankedResult != null ? "#" + rankedResult.placement + " / " + (teams ? game.players.Where(p => p.team_id > 0).Select(p => p.team_id).Distinct().Count() + " TEAMS" : rankedResult.player_count.ToString()) : localWinner ? "WINNER" : "MATCH COMPLETE";

            _statsText.text = "FINISH\n" + Highlight(finish) + "\n\n" +
                              StatLine("ROUNDS WON", roundWins) +
                              StatLine("30 HANDS", thirties) +
                              StatLine("PERFECT 31s", perfect) +
                              StatLine("LIVES TAKEN", inflicted) +
                              StatLine("LIVES LOST", lost) +
                              StatLine("ELIMINATIONS", eliminations) +
                              StatLine("GOOD KNOCKS", good) +
                              StatLine("BAD KNOCKS", bad) +
                              StatLine("AFK TURNS", afk) +
                              StatLine("HIGHEST HAND", me.highest_score);
        }

        /// <summary>
        /// Shows or hides the ranked column and fills it for the state before any animation:
        /// pending, placement progress, just placed, Champion, or regular progress toward 100 IRP.
        /// </summary>
        private void RenderRankedPanel(bool ranked, RankedMatchResult result)
        {
            _rankedPanel.SetActive(ranked);
            if (!ranked)
            {
                return;
            }

            // A ranked match without a matching result shows a pending message and an empty bar.
            if (result == null)
            {
                _rankImage.sprite = ShowdownRankedArt.Load("Ranks/Unranked");
                _rankLabel.text = "RANKED RESULT PENDING";
                _rankDeltaText.text = string.Empty;
                _rankStatusText.text = "THE SERVER DID NOT RETURN AN IRP RESULT FOR THIS MATCH.";
                _breakdownText.text = string.Empty;
                SetProgress(0f);
                _rankProgressText.text = string.Empty;
                return;
            }

            // The icon and label start at the before rank; AnimateOpen swaps them to the after
            // rank once the bar finishes.
            var beforeKey = string.IsNullOrWhiteSpace(result.rank_key_before) ? "Unranked" : result.rank_key_before;
            _rankImage.sprite = ShowdownRankedArt.Load("Ranks/" + beforeKey);
            _rankLabel.text = string.IsNullOrWhiteSpace(result.rank_label_before) ? "UNRANKED" : result.rank_label_before.ToUpperInvariant();
            // Zero counts as non-negative, so no change shows as "IRP +0" in the accent colour.
            var sign = result.rating_delta >= 0 ? "+" : string.Empty;
            _rankDeltaText.text = "IRP " + sign + result.rating_delta;
            _rankDeltaText.color = result.rating_delta >= 0 ? UIFactory.Accent : UIFactory.Danger;
            // Component returns an empty string for zero values, so the breakdown lists only the
            // parts that changed the rating.
            _breakdownText.text = "IRP BREAKDOWN\n" +
                                   Component("PLACEMENT", result.placement_points) +
                                   Component("MATCH WIN", result.win_points) +
                                   Component("ROUND WINS", result.round_points) +
                                   Component("LIVES", result.life_points) +
                                   Component("30 / 31 HANDS", result.hand_points) +
                                   Component("KNOCKS", result.knock_points) +
                                   Component("STREAK", result.streak_points) +
                                   Component("OPPONENT STRENGTH", result.strength_points) +
                                   Component("AFK", result.afk_points) +
                                   Component("PERFORMANCE", result.underperformance_points) +
                                   Component("VARIANCE", result.variance_points);

            // Still in placements: the bar shows completed over required matches, for example 3 of
            // 5 gives 0.6 and "PLACEMENTS 3 / 5". Required is at least 1, which keeps the division
            // defined.
            if (result.placement_match && !result.placed)
            {
                var required = Mathf.Max(1, result.placement_matches_required);
                var doneCount = Mathf.Clamp(result.placement_matches_after, 0, required);
                SetProgress(doneCount / (float)required);
                _rankProgressText.text = "PLACEMENTS " + doneCount + " / " + required;
                _rankStatusText.text = "COMPLETE YOUR PLACEMENT MATCHES TO RECEIVE A RANK";
                return;
            }

            // Just placed: the new rank and its IRP are shown immediately rather than animated.
            if (result.placed)
            {
                var rankKey = string.IsNullOrWhiteSpace(result.rank_key_after) ? "Unranked" : result.rank_key_after;
                _rankImage.sprite = ShowdownRankedArt.Load("Ranks/" + rankKey);
                _rankLabel.text = (result.rank_label_after ?? "RANKED").ToUpperInvariant();
                SetProgress(Mathf.Clamp01(result.irp_after / 100f));
                _rankProgressText.text = result.irp_after + " / 100 IRP";
                _rankStatusText.text = "PLACEMENTS COMPLETE • " + (result.rank_label_after ?? "RANKED").ToUpperInvariant();
                return;
            }

            // A Champion result has no 100-point ceiling, so the bar is shown full and the raw
            // points are printed.
            if (string.Equals(result.rank_key_after, "Champion", StringComparison.OrdinalIgnoreCase))
            {
                SetProgress(1f);
                _rankProgressText.text = "CHAMPION POINTS  " + result.irp_after;
                _rankStatusText.text = result.promoted ? "PROMOTED TO CHAMPION!" : "CHAMPION • TOP 2500 LADDER";
                return;
            }

            // Regular ranks start the bar at the before value, clamped to 0 to 100; AnimateOpen
            // later runs it to the after value.
            SetProgress(Mathf.Clamp01(result.irp_before / 100f));
            _rankProgressText.text = Mathf.Clamp(result.irp_before, 0, 100) + " / 100 IRP";
            if (result.promoted)
            {
                _rankStatusText.text = "PROMOTION WIN • RANKING UP...";
                return;
            }

            if (result.promotion_ready_after)
            {
                _rankStatusText.text = "PROMOTION READY • WIN YOUR NEXT RANKED MATCH TO RANK UP";
                return;
            }

            _rankStatusText.text = "PROGRESS TO 100 IRP • THEN WIN A PROMOTION MATCH";
        }

        /// <summary>
        /// Fades the overlay in, then, for a non-placement ranked result, runs the bar from before
        /// to after and finishes with the after rank, pulsing the icon first on promotion.
        /// </summary>
        private IEnumerator AnimateOpen(RankedMatchResult result)
        {
            var fadeDuration = 0.22f;
            var elapsed = 0f;
            while (elapsed < fadeDuration)
            {
                // Unscaled time keeps the fade and bar moving even when Time.timeScale is zero.
                elapsed += Time.unscaledDeltaTime;
                _canvasGroup.alpha = Mathf.Clamp01(elapsed / fadeDuration);
                yield return null;
            }
            _canvasGroup.alpha = 1f;

            // No result, or a placement match, leaves the panel exactly as RenderRankedPanel set
            // it.
            if (result == null || result.placement_match)
            {
                yield break;
            }
            // && binds tighter than ||, so this reads: before rank is Champion, or after rank is
            // Champion without a promotion. Both cases skip the bar and only swap to the after
            // rank.
            if (string.Equals(result.rank_key_before, "Champion", StringComparison.OrdinalIgnoreCase) || string.Equals(result.rank_key_after, "Champion", StringComparison.OrdinalIgnoreCase) && !result.promoted)
            {
                _rankImage.sprite = ShowdownRankedArt.Load("Ranks/" + (string.IsNullOrWhiteSpace(result.rank_key_after) ? "Champion" : result.rank_key_after));
                _rankLabel.text = (result.rank_label_after ?? "CHAMPION").ToUpperInvariant();
                yield break;
            }

            var start = Mathf.Clamp(result.irp_before, 0, 100);
            // A promotion always fills to 100 whatever irp_after holds, so the bar completes
            // before the rank changes.
            var target = result.promoted ? 100 : Mathf.Clamp(result.irp_after, 0, 100);
            var duration = 1.15f;
            elapsed = 0f;
            while (elapsed < duration)
            {
                elapsed += Time.unscaledDeltaTime;
                // SmoothStep eases the motion, and rounding keeps the bar on whole IRP values;
                // from 40 to 70, the midpoint t of 0.5 shows 55.
                var t = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elapsed / duration));
                var value = Mathf.RoundToInt(Mathf.Lerp(start, target, t));
                SetProgress(value / 100f);
                _rankProgressText.text = value + " / 100 IRP";
                yield return null;
            }

            // Setting the target after the loop leaves bar and text on the exact end value however
            // the last frame fell.
            SetProgress(target / 100f);
            _rankProgressText.text = target + " / 100 IRP";
            if (result.promoted)
            {
                // The pulse runs to completion before the icon changes, so the new rank appears
                // after the pulse.
                yield return PulseRankIcon();
                var newRank = string.IsNullOrWhiteSpace(result.rank_key_after) ? "Unranked" : result.rank_key_after;
                _rankImage.sprite = ShowdownRankedArt.Load("Ranks/" + newRank);
                _rankLabel.text = (result.rank_label_after ?? "RANKED").ToUpperInvariant();
                // A promotion into Champion keeps the bar full with raw points; any other new rank
                // restarts the bar at 0.
                if (string.Equals(newRank, "Champion", StringComparison.OrdinalIgnoreCase))
                {
                    SetProgress(1f);
                    _rankProgressText.text = "CHAMPION POINTS  " + result.irp_after;
                }
                else
                {
                    SetProgress(0f);
                    _rankProgressText.text = "0 / 100 IRP";
                }
                _rankStatusText.text = "PROMOTED TO " + (result.rank_label_after ?? "NEXT RANK").ToUpperInvariant() + "!";
            }
            else
            {
                var currentRank = string.IsNullOrWhiteSpace(result.rank_key_after) ? "Unranked" : result.rank_key_after;
                _rankImage.sprite = ShowdownRankedArt.Load("Ranks/" + currentRank);
                _rankLabel.text = (result.rank_label_after ?? "RANKED").ToUpperInvariant();
                // Without a promotion, the ready message replaces the status text only when
                // promotion_ready_after is set.
                if (result.promotion_ready_after)
                {
                    _rankStatusText.text = "100 / 100 • PROMOTION READY • WIN YOUR NEXT RANKED MATCH TO RANK UP";
                }
            }
        }

        /// <summary>
        /// Scales the rank icon up and back once over 0.48 seconds, peaking at 1.22 times its size
        /// midway because sine of 0 to π rises to 1 and returns to 0.
        /// </summary>
        private IEnumerator PulseRankIcon()
        {
            if (_rankImage == null)
            {
                yield break;
            }
            var rect = _rankImage.rectTransform;
            var original = rect.localScale;
            var duration = 0.48f;
            var elapsed = 0f;
            while (elapsed < duration)
            {
                elapsed += Time.unscaledDeltaTime;
                var pulse = Mathf.Sin(Mathf.Clamp01(elapsed / duration) * Mathf.PI);
                rect.localScale = original * (1f + pulse * 0.22f);
                yield return null;
            }
            // Restoring the saved scale leaves the icon at its exact original size.
            rect.localScale = original;
        }

        /// <summary>
        /// Sets the bar's width as a fraction of the track; 0.6 puts the fill's right anchor at 60
        /// percent, with 3-unit insets on every side.
        /// </summary>
        private void SetProgress(float progress)
        {
            if (_rankProgressFill == null)
            {
                return;
            }
            var amount = Mathf.Clamp01(progress);
            // Values at or below 0.001 hide the fill entirely instead of drawing an empty or
            // inverted strip inside the insets.
            _rankProgressFill.gameObject.SetActive(amount > 0.001f);
            if (amount <= 0.001f)
            {
                return;
            }
            var rect = _rankProgressFill.rectTransform;
            rect.anchorMin = new Vector2(0f, 0f);
            rect.anchorMax = new Vector2(amount, 1f);
            rect.offsetMin = new Vector2(3f, 3f);
            rect.offsetMax = new Vector2(-3f, -3f);
        }

        /// <summary>
        /// Records the shown key as dismissed, so Update keeps the overlay closed for this match,
        /// and stops any animation where it stands.
        /// </summary>
        private void Dismiss()
        {
            _dismissedKey = _shownKey;
            if (_animationRoutine != null)
            {
                StopCoroutine(_animationRoutine);
                _animationRoutine = null;
            }
            if (_overlay != null)
            {
                _overlay.SetActive(false);
            }
        }

        /// <summary>
        /// Finds the viewer's player entry, first by the room's member id and then by the signed-in
        /// account's user id; it returns null when neither matches.
        /// </summary>
        private OnlineGamePlayer FindLocalPlayer(OnlineRoomState room, OnlineGameState game)
        {
            if (game?.players == null)
            {
                return null;
            }
            if (!string.IsNullOrWhiteSpace(room?.my_member_id))
            {
                var byMember = game.players.FirstOrDefault(item => item != null && string.Equals(item.member_id, room.my_member_id, StringComparison.Ordinal));
                if (byMember != null)
                {
                    return byMember;
                }
            }
            var userId = _account?.Profile?.id;
            if (!string.IsNullOrWhiteSpace(userId))
            {
                return game.players.FirstOrDefault(item => item != null && string.Equals(item.user_id, userId, StringComparison.Ordinal));
            }
            return null;
        }

        /// <summary>
        /// Matches the local player's ranked result by user id when the player has one, or by seat;
        /// the first match in array order wins.
        /// </summary>
        private RankedMatchResult FindRankedResult(OnlineGameState game, OnlineGamePlayer me)
        {
            if (game?.ranked_results == null || me == null)
            {
                return null;
            }
            return game.ranked_results.FirstOrDefault(item =>
                item != null && ((!string.IsNullOrWhiteSpace(me.user_id) && string.Equals(item.user_id, me.user_id, StringComparison.Ordinal)) || item.seat == me.seat));
        }

        /// <summary>
        /// Pads labels to 18 characters so values line up in a column, with the value coloured
        /// through Unity rich text.
        /// </summary>
        private static string StatLine(string label, int value)
        {
            return label.PadRight(18) + "<color=#43E0A4>" + value + "</color>\n";
        }

        private static string Highlight(string text)
        {
            return "<size=27><color=#FFC143><b>" + text + "</b></color></size>";
        }

        /// <summary>
        /// Formats one breakdown line: zero returns an empty string, positive values get a plus
        /// sign and green, and negative values keep their minus sign and turn red.
        /// </summary>
        private static string Component(string label, int value)
        {
            if (value == 0)
            {
                return string.Empty;
            }
            var sign = value > 0 ? "+" : string.Empty;
            var color = value > 0 ? "#43E0A4" : "#EF4C5C";
            return label.PadRight(20) + "<color=" + color + "><b>" + sign + value + "</b></color>\n";
        }

        /// <summary>
        /// Maps team ids to letters, 1 to A and 2 to B; ids above 26 clamp to Z and non-positive
        /// ids return "?".
        /// </summary>
        private static string TeamLabel(int teamId)
        {
            if (teamId <= 0)
            {
                return "?";
            }
            var clamped = Mathf.Clamp(teamId - 1, 0, 25);
            return ((char)('A' + clamped)).ToString();
        }

        /// <summary>
        /// Destroys all existing standings rows, walking indices from the end, before
        /// RenderStandings adds the new ones.
        /// </summary>
        private static void ClearChildren(Transform parent)
        {
            if (parent == null)
            {
                return;
            }
            for (var i = parent.childCount - 1; i >= 0; i--)
            {
                Destroy(parent.GetChild(i).gameObject);
            }
        }
    }
}
