/*
 * Drives the in-match animations and sound cues. Coroutines animate the deal, opponents' moves
 * (replayed from the server's history or inferred from state changes), the local player's own
 * actions and the end-of-match confetti. Each incoming game state is compared with the fields
 * SaveMatchSnapshot stored from the previous one (phase, round, stock count, face-up card,
 * message), so the transition checks only see a change if they run before the snapshot is
 * overwritten. The shared flags _matchActionAnimating and _remoteTransitionAnimating block new
 * animations and actions while one is running. Every routine clears those flags when it ends and
 * re-renders from _room.game, the latest state. Team play is a small armed state that
 * ToggleTeamPlay sets and CancelTeamPlay resets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace Showdown31 {
  public sealed partial class ShowdownOnlinePanel : MonoBehaviour {
    /// <summary>
    /// Spawns at most 110 pieces at about 82 per second during the first 1.6 seconds. The cap is
    /// reached near 1.34 s, since 82 × 1.6 ≈ 131. It then keeps simulating until every piece has
    /// passed its 3.6 to 5.2 second lifetime. The routine clears _confettiRoutine only when it
    /// finishes on its own; StopMatchConfetti handles an early stop.
    /// </summary>
    private IEnumerator PlayMatchConfetti() {
      if (_confettiLayer == null) {
        yield break;
      }

      yield return null;

      var pieces = new List<ConfettiPiece>();
      var colors = new[] {
        new Color32(255, 193, 67, 255),
        new Color32(67, 224, 164, 255),
        new Color32(239, 76, 92, 255),
        new Color32(64, 144, 236, 255),
        new Color32(177, 103, 231, 255),
        new Color32(255, 255, 255, 255),
      };
      const float spawnTime = 1.6f;
      var elapsed = 0f;
      var spawnAccumulator = 0f;
      var spawned = 0;

      // Runs while the spawn window is open or any piece is still alive, so an empty list after
      // the window ends the routine.
      while (elapsed < spawnTime || pieces.Count > 0) {
        // Uses unscaled time so confetti keeps moving when Time.timeScale is zero; the 1 ms floor
        // guarantees each frame advances age and spawning.
        var dt = Mathf.Max(Time.unscaledDeltaTime, 0.001f);
        elapsed += dt;

        if (elapsed < spawnTime && spawned < 110) {
          // The accumulator turns the rate into whole spawns. At 60 fps, dt ≈ 0.0167 adds ≈ 1.37,
          // so one piece spawns and 0.37 carries over; a long frame can spawn several pieces in
          // the inner loop.
          spawnAccumulator += dt * 82f;
          while (spawnAccumulator >= 1f && spawned < 110) {
            spawnAccumulator -= 1f;
            spawned++;
            var go = new GameObject("Confetti", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            go.transform.SetParent(_confettiLayer, false);
            var rect = go.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(UnityEngine.Random.Range(8f, 18f), UnityEngine.Random.Range(14f, 30f));
            // The half extents are floored at 700 and 430, so pieces cover a wide band even on a
            // small layer; y starts 20 to 110 units above the top edge.
            var halfWidth = Mathf.Max(700f, _confettiLayer.rect.width * 0.5f);
            var halfHeight = Mathf.Max(430f, _confettiLayer.rect.height * 0.5f);
            rect.anchoredPosition = new Vector2(
              UnityEngine.Random.Range(-halfWidth, halfWidth),
              halfHeight + UnityEngine.Random.Range(20f, 110f));
            rect.localRotation = Quaternion.Euler(0f, 0f, UnityEngine.Random.Range(0f, 360f));
            var image = go.GetComponent<Image>();
            image.color = colors[UnityEngine.Random.Range(0, colors.Length)];
            // Turning off raycasts keeps the confetti from catching clicks meant for the panel
            // beneath.
            image.raycastTarget = false;
            pieces.Add(new ConfettiPiece {
              Rect = rect,
              Image = image,
              Velocity = new Vector2(UnityEngine.Random.Range(-95f, 95f), UnityEngine.Random.Range(-430f, -275f)),
              Spin = UnityEngine.Random.Range(-520f, 520f),
              WobbleSpeed = UnityEngine.Random.Range(4f, 9f),
              WobbleAmount = UnityEngine.Random.Range(16f, 48f),
              Lifetime = UnityEngine.Random.Range(3.6f, 5.2f),
            });
          }
        }

        // Iterates backwards so RemoveAt doesn't shift an unvisited piece into the current index.
        for (var index = pieces.Count - 1; index >= 0; index--) {
          var piece = pieces[index];
          // A RectTransform destroyed elsewhere compares equal to null under Unity's overloaded
          // equality, so its entry is dropped without touching it.
          if (piece.Rect == null) {
            pieces.RemoveAt(index);
            continue;
          }
          piece.Age += dt;
          // Gravity of 42 units/s² is added on top of the initial 275 to 430 units/s fall speed.
          piece.Velocity.y -= 42f * dt;
          var drift = piece.Velocity * dt;
          // The sideways sway is a sine of the piece's age scaled per frame, so pieces weave
          // around their straight drift.
          drift.x += Mathf.Sin(piece.Age * piece.WobbleSpeed) * piece.WobbleAmount * dt;
          piece.Rect.anchoredPosition += drift;
          piece.Rect.Rotate(0f, 0f, piece.Spin * dt);
          // Fading starts at 72% of the lifetime. For a 5 s lifetime, alpha falls linearly from 1
          // at 3.6 s to 0 at 5 s; the 0.01 floor guards the division.
          var fadeStart = piece.Lifetime * 0.72f;
          if (piece.Age > fadeStart && piece.Image != null) {
            var color = piece.Image.color;
            color.a = Mathf.Clamp01(1f - (piece.Age - fadeStart) / Mathf.Max(0.01f, piece.Lifetime - fadeStart));
            piece.Image.color = color;
          }
          if (piece.Age >= piece.Lifetime) {
            Destroy(piece.Rect.gameObject);
            pieces.RemoveAt(index);
          }
        }

        yield return null;
      }

      _confettiRoutine = null;
    }

    /// <summary>
    /// Stops the confetti routine and destroys every child of the layer, including pieces the
    /// routine had not yet expired.
    /// </summary>
    private void StopMatchConfetti() {
      if (_confettiRoutine != null) {
        StopCoroutine(_confettiRoutine);
        _confettiRoutine = null;
      }
      if (_confettiLayer == null) {
        return;
      }
      for (var index = _confettiLayer.childCount - 1; index >= 0; index--) {
        Destroy(_confettiLayer.GetChild(index).gameObject);
      }
    }

    /// <summary>
    /// Plays at most one knock, one round-result and one match-result cue per round number, by
    /// remembering the round each cue last fired for, so repeated polls of the same state stay
    /// silent. It reads _previousPhase as the prior state's phase, so it must run before
    /// SaveMatchSnapshot stores this state.
    /// </summary>
    private void TryPlayMatchTransitionSounds(OnlineGameState game) {
      if (game == null) {
        return;
      }

      var audio = ShowdownAudioManager.EnsureExists();
      // The knock cue fires on entering final_turns, or on the first snapshot if the match is
      // already in that phase.
      if (game.phase == "final_turns"
        && (!_hasMatchSnapshot || _previousPhase != "final_turns")
        && _lastKnockSoundRound != game.round_number) {
        _lastKnockSoundRound = game.round_number;
        audio.PlayKnock();
      }

      // Chooses one round cue in priority order: a win, then a lost life, otherwise a neutral
      // result cue.
      if (game.phase == "round_over" && _lastRoundResultSoundRound != game.round_number) {
        _lastRoundResultSoundRound = game.round_number;
        var userId = _account.Profile?.id;
        var me = game.players?.FirstOrDefault(player => player.user_id == userId);
        var myResult = me == null ? null : game.result?.players?.FirstOrDefault(player => player.seat == me.seat);
        var bestScore = game.result?.players == null || game.result.players.Length == 0 ? 0 : game.result.players.Max(player => player.score);
        var winnerSeats = game.result?.winner_seats;
        // Winner seats from the server take precedence. Only when they are missing are all seats
        // tied at the best score treated as winners; scores 27, 31, 31 make both seats with 31
        // winners.
        if (winnerSeats == null || winnerSeats.Length == 0) {
          winnerSeats = game.result?.players?.Where(player => player.score == bestScore).Select(player => player.seat).ToArray();
        }
        var iWon = me != null && winnerSeats != null && winnerSeats.Contains(me.seat);
        if (iWon) {
          // A win with a best score of exactly 31 gets its own cue.
          if (bestScore == 31) {
            audio.PlayBigWin31();
          } else {
            audio.PlayWonRound();
          }
        } else if (myResult != null && myResult.lives_after < myResult.lives_before) {
          // Dropping to exactly one life gets a distinct cue from any other life loss.
          if (myResult.lives_after == 1) {
            audio.PlayHonorFinalLife();
          } else {
            audio.PlayLifeLoss();
          }
        } else {
          audio.PlayRoundResult();
        }
      }

      // Also keyed by round number. If the local user has no seat among the players, me is null
      // and the losing cue plays.
      if (game.phase == "match_over" && _lastMatchResultSoundRound != game.round_number) {
        _lastMatchResultSoundRound = game.round_number;
        var userId = _account.Profile?.id;
        var me = game.players?.FirstOrDefault(player => player.user_id == userId);
        if (me != null && me.seat == game.winner_seat) {
          audio.PlayWonGame();
        } else {
          audio.PlayLostGame();
        }
      }

      // Clears the knock marker when play resumes after round_over, so the knock check above is no
      // longer held by the previous round.
      if (game.phase == "playing" && _previousPhase == "round_over") {
        _lastKnockSoundRound = -1;
      }
    }

    /// <summary>
    /// Maps single-letter suit codes case-insensitively to full names. Any other token is returned
    /// unchanged in its original casing, and null becomes empty.
    /// </summary>
    private static string SuitName(string token) {
      var value = token ?? string.Empty;
      switch (value.ToUpperInvariant()) {
        case "C": return "CLUBS";
        case "D": return "DIAMONDS";
        case "H": return "HEARTS";
        case "S": return "SPADES";
        default: return value;
      }
    }

    /// <summary>
    /// Builds rich text for lives. Zero or fewer gives a dash; n lives gives n − 1 red heart glyphs
    /// followed by one marker in a different colour. For 3 lives that is two hearts and then the
    /// marker.
    /// </summary>
    private static string FormatLives(int lives) {
      if (lives <= 0) {
        return "-";
      }
      if (lives == 1) {
        return "<color=#FFC143>H</color>";
      }

      return string.Join(" ", Enumerable.Repeat("<color=#EF4C5C>♥</color>", lives - 1)) + "  <color=#FFC143>H</color>";
    }

    /// <summary>
    /// Teams 1 to 26 map to letters (1 → A, 3 → C); higher ids fall back to the number and
    /// non-positive ids to a question mark.
    /// </summary>
    private static string TeamLabel(int teamId) {
      if (teamId <= 0) {
        return "?";
      }
      if (teamId <= 26) {
        return ((char)('A' + teamId - 1)).ToString();
      }
      return teamId.ToString();
    }

    /// <summary>
    /// Starts the deal only for a playing state whose round differs from the snapshot's, or follows
    /// a round_over or waiting phase, or arrives with no snapshot. _lastDealAnimationRound stops
    /// later polls of the same round from restarting it.
    /// </summary>
    private void TryStartDealAnimation(OnlineGameState game) {
      if (game == null || game.phase != "playing" || game.round_number <= 0 || game.players == null || game.players.Length == 0 || _lastDealAnimationRound == game.round_number) {
        return;
      }

      var isNewRound = !_hasMatchSnapshot || _previousRoundNumber != game.round_number
        || _previousPhase == "round_over" || _previousPhase == "waiting";
      if (!isNewRound) {
        return;
      }

      _lastDealAnimationRound = game.round_number;
      // Turns on the deal mask with every seat's shown count at zero; AnimateRoundDeal raises each
      // count after a card lands and re-renders after each raise.
      _dealVisualMaskActive = true;
      _dealVisualRound = game.round_number;
      _dealShownCardsBySeat.Clear();
      foreach (var player in game.players) {
        _dealShownCardsBySeat[player.seat] = 0;
      }
      // Clearing the signature here, and after every dealt card, makes the next RenderOwnHand call
      // see the hand as changed.
      _lastOwnHandRenderSignature = string.Empty;

      // A deal already in progress is stopped so only one routine writes the deal state.
      if (_dealAnimationRoutine != null) {
        StopCoroutine(_dealAnimationRoutine);
      }
      _dealAnimationRoutine = StartCoroutine(AnimateRoundDeal(game));
    }

    /// <summary>
    /// Holds _matchActionAnimating for the whole deal and plays the deal sound. It then flies three
    /// cards round-robin in seat order (card 0 to every active seat, then card 1, and so on),
    /// skipping seats holding fewer cards or without an on-screen target. At the end it drops the
    /// mask and renders _room.game, the newest state, not the game it was started with.
    /// </summary>
    private IEnumerator AnimateRoundDeal(OnlineGameState game) {
      _matchActionAnimating = true;
      RenderMatchActions(game);
      var audio = ShowdownAudioManager.EnsureExists();
      audio.PlayDeal();
      yield return new WaitForSecondsRealtime(0.28f);

      var canvas = GetComponentInParent<Canvas>();
      var players = game.players
        .Where(player => !player.eliminated && !player.left)
        .OrderBy(player => player.seat)
        .ToArray();

      for (var cardIndex = 0; cardIndex < 3; cardIndex++) {
        foreach (var player in players) {
          if (player.hand_count <= cardIndex || !_matchTargetsBySeat.TryGetValue(player.seat, out var target)) {
            continue;
          }
          audio.PlayDraw();
          // Each card takes 0.23 s plus a 0.055 s gap, so dealing 12 cards to four players lasts
          // about 0.28 + 12 × 0.285 ≈ 3.7 s.
          yield return CardMotionAnimator.Move(
            canvas,
            _matchDeck.RectTransform,
            target,
            null,
            player.card_back_key,
            0.23f,
            new Vector2(76f, 108f));
          // The shown count rises only after the flight has landed.
          _dealShownCardsBySeat[player.seat] = cardIndex + 1;
          _lastOwnHandRenderSignature = string.Empty;
          RenderMatchPlayers(game);
          RenderOwnHand(game);
          yield return new WaitForSecondsRealtime(0.055f);
        }
      }

      _dealVisualMaskActive = false;
      _dealVisualRound = -1;
      _dealShownCardsBySeat.Clear();
      _lastOwnHandRenderSignature = string.Empty;
      _matchActionAnimating = false;
      _dealAnimationRoutine = null;
      if (_room?.game != null) {
        RenderMatchPlayers(_room.game);
        RenderOwnHand(_room.game);
        RenderMatchActions(_room.game);
      }
    }

    /// <summary>
    /// A stopped coroutine never reaches its own cleanup, so this resets every flag the deal and
    /// replay routines would have reset, then clears all card motions still in flight.
    /// </summary>
    private void StopDealAnimation() {
      if (_dealAnimationRoutine != null) {
        StopCoroutine(_dealAnimationRoutine);
        _dealAnimationRoutine = null;
      }
      if (_remoteTransitionRoutine != null) {
        StopCoroutine(_remoteTransitionRoutine);
        _remoteTransitionRoutine = null;
      }
      _remoteTransitionAnimating = false;
      _dealVisualMaskActive = false;
      _dealVisualRound = -1;
      _dealShownCardsBySeat.Clear();
      _lastOwnHandRenderSignature = string.Empty;
      _matchActionAnimating = false;
      CardMotionAnimator.ClearAll();
    }

    /// <summary>
    /// Returns true only when it starts a replay coroutine; that coroutine calls RefreshMatch when
    /// it ends. It refuses while any animation runs, when the snapshot is missing or from another
    /// room, or when the previous phase wasn't playing or final_turns.
    /// </summary>
    private bool TryAnimateRemoteTransition(OnlineGameState game) {
      if (!_hasMatchSnapshot || _matchActionAnimating || _remoteTransitionAnimating || _snapshotRoomCode != _room?.code
        || game == null || game.players == null || !IsActiveMatchPhase(_previousPhase)) {
        return false;
      }

      // Animate the actions recorded by the server first; opponents only ever see card backs
      // for stock draws.
      if (!string.Equals(_actionSequenceRoomCode, _room?.code, StringComparison.OrdinalIgnoreCase)) {
        _actionSequenceRoomCode = _room?.code;
        _lastAnimatedActionSequence = 0;
      }
      var recordedActions = game.recent_actions ?? Array.Empty<OnlineGameAction>();
      var hasRecordedActionHistory = game.action_seq > 0 || recordedActions.Length > 0;
      var myUserId = _account.Profile?.id;
      // Only the first qualifying new action starts a coroutine. The mark also advances past every
      // action examined before it, so the local player's own actions, knocks and seats without a
      // target are consumed without animation. Later actions stay above the mark for a later call.
      foreach (var action in recordedActions
        .Where(action => action.sequence > _lastAnimatedActionSequence)
        .OrderBy(action => action.sequence)) {
        _lastAnimatedActionSequence = action.sequence;
        var actor = game.players.FirstOrDefault(player => player.seat == action.seat);
        var actorIsMe = actor != null && !actor.is_bot && string.Equals(actor.user_id, myUserId, StringComparison.Ordinal);
        // "knock" moves the round into final_turns and is not a card transfer.
        var isRoundTransitionAction = string.Equals(action.action, "knock", StringComparison.OrdinalIgnoreCase);
        if (actorIsMe || isRoundTransitionAction || !_matchTargetsBySeat.TryGetValue(action.seat, out var actionTarget)) {
          continue;
        }

        _remoteTransitionAnimating = true;
        _remoteTransitionRoutine = StartCoroutine(AnimateRecordedActionRoutine(action, actionTarget));
        return true;
      }

      // With a server action history, never infer actions from the deck/discard changes.
      if (hasRecordedActionHistory) {
        return false;
      }

      // Inference from the snapshot runs only when the server sends no action history at all.
      if (!IsActiveMatchPhase(game.phase)) {
        return false;
      }

      var stockChanged = game.stock_count < _previousStockCount;
      var discardChanged = !string.Equals(game.face_up_card, _previousFaceUpCard, StringComparison.OrdinalIgnoreCase);
      var messageChanged = !string.Equals(game.message ?? string.Empty, _previousGameMessage ?? string.Empty, StringComparison.Ordinal);
      OnlineGamePlayer actingPlayer = null;
      // The actor is the first player whose name equals the message, or starts it followed by a
      // colon or a space; otherwise the first non-eliminated player is assumed.
      if (messageChanged && !String.IsNullOrWhiteSpace(game.message)) {
        actingPlayer = game.players.FirstOrDefault(player => {
          if (String.IsNullOrWhiteSpace(player.name)) {
            return false;
          }
          var text = game.message ?? string.Empty;
          var name = player.name;
          return string.Equals(text, name, StringComparison.Ordinal)
            || text.StartsWith(name + ":", StringComparison.Ordinal)
            || text.StartsWith(name + " ", StringComparison.Ordinal);
        });
      }
      if (actingPlayer == null) {
        actingPlayer = game.players.FirstOrDefault(player => !player.eliminated);
      }
      if (actingPlayer == null || actingPlayer.eliminated) {
        return false;
      }
      // A message mentioning discard forces the discard flight even when the face-up card string
      // is unchanged.
      var forceDiscardAnimation = messageChanged
        && (game.message ?? string.Empty).IndexOf("discard", StringComparison.OrdinalIgnoreCase) >= 0;
      if (!stockChanged && !discardChanged && !forceDiscardAnimation) {
        return false;
      }

      if (!actingPlayer.is_bot && string.Equals(actingPlayer.user_id, myUserId, StringComparison.Ordinal)) {
        return false;  // Do not replay our card over our locally rendered hand.
      }
      if (!_matchTargetsBySeat.TryGetValue(actingPlayer.seat, out var target)) {
        return false;
      }

      _remoteTransitionAnimating = true;
      _remoteTransitionRoutine = StartCoroutine(AnimateRemoteTransitionRoutine(
        actingPlayer,
        target,
        stockChanged,
        discardChanged,
        forceDiscardAnimation,
        _previousFaceUpCard,
        game.face_up_card));
      return true;
    }

    /// <summary>
    /// Replays one server action. draw_stock flies a card back from the deck; take_discard flies
    /// the parsed card from the pile. discard flies the card from the seat to the pile and then
    /// shows it there. Other action names, or cards that fail to parse, only wait. The flags are
    /// cleared before RefreshMatch so a following TryAnimateRemoteTransition check isn't refused.
    /// </summary>
    private IEnumerator AnimateRecordedActionRoutine(OnlineGameAction action, RectTransform target) {
      _matchActionAnimating = true;
      if (_room?.game != null) {
        RenderMatchActions(_room.game);
      }
      yield return new WaitForSecondsRealtime(0.10f);

      var canvas = GetComponentInParent<Canvas>();
      // Without a parent Canvas nothing can be drawn, so the flags are released; the action's
      // sequence has already been consumed.
      if (canvas == null) {
        _matchActionAnimating = false;
        _remoteTransitionAnimating = false;
        _remoteTransitionRoutine = null;
        yield break;
      }

      var audio = ShowdownAudioManager.EnsureExists();
      if (string.Equals(action.action, "draw_stock", StringComparison.OrdinalIgnoreCase)) {
        audio.PlayDraw();
        yield return CardMotionAnimator.Move(
          canvas,
          _matchDeck.RectTransform,
          target,
          null,
          action.card_back_key,
          0.34f,
          new Vector2(96f, 136f));
      } else if (string.Equals(action.action, "take_discard", StringComparison.OrdinalIgnoreCase)
        && OnlineCardCodec.TryParse(action.card, out var discardCard)) {
        audio.PlayDraw();
        yield return CardMotionAnimator.Move(
          canvas,
          _matchDiscard.RectTransform,
          target,
          discardCard,
          null,
          0.34f,
          new Vector2(96f, 136f));
      } else if (string.Equals(action.action, "discard", StringComparison.OrdinalIgnoreCase)
        && OnlineCardCodec.TryParse(action.card, out var discardedCard)) {
        audio.PlayDraw();
        yield return CardMotionAnimator.Move(
          canvas,
          target,
          _matchDiscard.RectTransform,
          discardedCard,
          null,
          0.31f,
          new Vector2(92f, 130f));
        _matchDiscard.ShowCard(discardedCard);
      }

      yield return new WaitForSecondsRealtime(0.08f);
      _matchActionAnimating = false;
      _remoteTransitionAnimating = false;
      _remoteTransitionRoutine = null;
      if (_room?.game != null) {
        RefreshMatch();
      }
    }

    /// <summary>
    /// Replays an inferred move in two legs. If the stock shrank, a card back flies from the deck
    /// to the seat; otherwise the previous face-up card flies from the pile. If the face-up card
    /// changed or the message mentions discard, the new face-up card then flies from the seat to
    /// the pile.
    /// </summary>
    private IEnumerator AnimateRemoteTransitionRoutine(
      OnlineGamePlayer actor,
      RectTransform target,
      bool stockChanged,
      bool discardChanged,
      bool forceDiscardAnimation,
      string previousFaceUp,
      string newFaceUp) {
      _matchActionAnimating = true;
      if (_room?.game != null) {
        RenderMatchActions(_room.game);
      }
      yield return new WaitForSecondsRealtime(0.10f);
      var canvas = GetComponentInParent<Canvas>();
      if (canvas == null) {
        _matchActionAnimating = false;
        _remoteTransitionAnimating = false;
        _remoteTransitionRoutine = null;
        yield break;
      }

      if (stockChanged || discardChanged || forceDiscardAnimation) {
        ShowdownAudioManager.EnsureExists().PlayDraw();
        // For example, stock unchanged but face-up changed means the actor took the old face-up
        // card; if that card fails to parse, the deck flight is used instead.
        if (!stockChanged && OnlineCardCodec.TryParse(previousFaceUp, out var pickedDiscard)) {
          yield return CardMotionAnimator.Move(
            canvas,
            _matchDiscard.RectTransform,
            target,
            pickedDiscard,
            null,
            0.25f,
            new Vector2(92f, 130f));
        } else {
          yield return CardMotionAnimator.Move(
            canvas,
            _matchDeck.RectTransform,
            target,
            null,
            actor.card_back_key,
            0.25f,
            new Vector2(92f, 130f));
        }
        // Short pause before the card flies on to the discard pile.
        yield return new WaitForSecondsRealtime(0.08f);
      }

      if ((discardChanged || forceDiscardAnimation) && OnlineCardCodec.TryParse(newFaceUp, out var discardedCard)) {
        ShowdownAudioManager.EnsureExists().PlayDraw();
        yield return CardMotionAnimator.Move(
          canvas,
          target,
          _matchDiscard.RectTransform,
          discardedCard,
          null,
          0.22f,
          new Vector2(86f, 122f));
        _matchDiscard.ShowCard(discardedCard);
      }

      _matchActionAnimating = false;
      _remoteTransitionAnimating = false;
      _remoteTransitionRoutine = null;
      if (_room?.game != null) {
        RefreshMatch();
      }
    }

    /// <summary>
    /// Stores the fields the next state is compared against, together with the room code, which
    /// TryAnimateRemoteTransition checks before comparing.
    /// </summary>
    private void SaveMatchSnapshot(OnlineGameState game) {
      if (game == null) {
        return;
      }
      _hasMatchSnapshot = true;
      _snapshotRoomCode = _room?.code;
      _previousStockCount = game.stock_count;
      _previousFaceUpCard = game.face_up_card;
      _previousCurrentSeat = game.current_seat;
      _previousPhase = game.phase;
      _previousRoundNumber = game.round_number;
      _previousGameMessage = game.message ?? string.Empty;
    }

    private static bool IsActiveMatchPhase(string phase) {
      return phase == "playing" || phase == "final_turns";
    }

    /// <summary>
    /// Animates the local player's move before sending it. discard flies from the clicked card (or
    /// the hand root) to the pile, take_discard flies the face-up card from the pile to the hand,
    /// and any other action flies a card back from the deck. The request is sent only after the
    /// motion finishes. The flag blocks other animations and repeated actions until the request
    /// routine returns.
    /// </summary>
    private IEnumerator SendAnimatedAction(string action, string card = null, CardView sourceView = null) {
      // Returns without sending anything while busy or animating, so a second click during a move
      // is dropped.
      if (_busy || _matchActionAnimating || _room == null || _room.game == null) {
        yield break;
      }

      _matchActionAnimating = true;
      RenderMatchActions(_room.game);
      RectTransform source;
      RectTransform destination;
      Card? preview = null;

      if (action == "discard") {
        source = sourceView != null ? sourceView.RectTransform : _matchHandRoot;
        destination = _matchDiscard.RectTransform;
        if (OnlineCardCodec.TryParse(card, out var discardCard)) {
          preview = discardCard;
        }
      } else if (action == "take_discard") {
        source = _matchDiscard.RectTransform;
        destination = _matchHandRoot;
        if (OnlineCardCodec.TryParse(_room.game.face_up_card, out var faceUpCard)) {
          preview = faceUpCard;
        }
      } else {
        source = _matchDeck.RectTransform;
        destination = _matchHandRoot;
      }

      ShowdownAudioManager.EnsureExists().PlayDraw();
      yield return CardMotionAnimator.Move(
        GetComponentInParent<Canvas>(),
        source,
        destination,
        preview,
        ShowdownVisuals.SelectedCardBackKey,
        0.25f,
        null);

      yield return RoomRequestRoutine(callback => _api.Action(_account.AccessToken, _room.code, action, card, callback), "ACTION SENT");
      _matchActionAnimating = false;
      if (_room?.game != null) {
        RefreshMatch();
      }
    }

    /// <summary>
    /// Identifies the local player by room member id, whereas the sound and replay code match on
    /// user id.
    /// </summary>
    private OnlineGamePlayer FindMatchMe(OnlineGameState game) {
      if (game?.players == null || _room == null) {
        return null;
      }
      return game.players.FirstOrDefault(player => player != null && player.member_id == _room.my_member_id);
    }

    /// <summary>
    /// Lists the teammates eligible for a swap: same positive team, not the local player, not
    /// eliminated or gone, ordered by seat. The list is empty when the local player has no team.
    /// </summary>
    private OnlineGamePlayer[] ActiveTeamPlayTargets(OnlineGameState game) {
      var me = FindMatchMe(game);
      if (me == null || me.team_id <= 0 || game?.players == null) {
        return Array.Empty<OnlineGamePlayer>();
      }

      return game.players
        .Where(player => player != null
          && player.member_id != me.member_id
          && !player.eliminated
          && !player.left
          && player.team_id == me.team_id)
        .OrderBy(player => player.seat)
        .ToArray();
    }

    /// <summary>
    /// Toggling while armed cancels. Arming needs teams mode, the local player's turn in the
    /// discard stage with four cards (after drawing), an active phase, an unused trade this round
    /// and at least one eligible teammate. When blocked, the already-used message shows whenever
    /// the trade is used; every other cause shows the draw-first hint.
    /// </summary>
    private void ToggleTeamPlay() {
      var game = _room?.game;
      if (game == null) {
        return;
      }
      if (_teamPlayArmed) {
        CancelTeamPlay();
        SetGlobalStatus("TEAM PLAY CANCELLED");
        return;
      }

      var me = FindMatchMe(game);
      var canUse = ShowdownModes.IsTeams(_room?.game_mode)
        && IsMyTurn(game)
        && game.stage == "discard"
        && (game.own_hand?.Length ?? 0) == 4
        && IsActiveMatchPhase(game.phase)
        && me != null
        && !me.team_trade_used
        && ActiveTeamPlayTargets(game).Length > 0;
      if (!canUse) {
        SetGlobalStatus(me != null && me.team_trade_used
          ? "TEAM PLAY ALREADY USED THIS ROUND"
          : "DRAW OR TAKE A CARD FIRST, THEN USE TEAM PLAY");
        return;
      }

      _teamPlayArmed = true;
      _teamPlayRound = game.round_number;
      _teamPlayTurnSeat = game.current_seat;
      _teamPlaySelectedOwnCard = string.Empty;
      _teamPlaySelectedTargetCardIndex = -1;
      _teamPlayMode = "swap";
      var targets = ActiveTeamPlayTargets(game);
      // The target defaults to the teammate in the lowest seat.
      _teamPlayTargetMemberId = targets.Length > 0 ? targets[0].member_id : string.Empty;
      if (_teamPlayPanel != null) {
        _teamPlayPanel.SetActive(false);
      }
      SetGlobalStatus("TEAM PLAY: CLICK THE TEAMMATE CARD YOU WANT");
      RefreshTeamPlayPanel(game);
      RenderMatchActions(game);
      RenderMatchPlayers(game);
      // A null signature makes the next RenderOwnHand call see the hand as changed, so it redraws
      // in the armed state.
      _lastOwnHandRenderSignature = null;
      RenderOwnHand(game);
    }

    /// <summary>
    /// Steps the target one place with wraparound: with 3 targets at index 0, direction −1 gives (0
    /// − 1 + 3) % 3 = 2. A target no longer eligible restarts from index 0. Both card selections
    /// reset because they belonged to the previous teammate.
    /// </summary>
    private void CycleTeamPlayTarget(int direction) {
      var game = _room?.game;
      var targets = ActiveTeamPlayTargets(game);
      if (!_teamPlayArmed || targets.Length == 0) {
        return;
      }

      var index = Array.FindIndex(targets, player => player.member_id == _teamPlayTargetMemberId);
      if (index < 0) {
        index = 0;
      }
      var next = (index + (direction >= 0 ? 1 : -1) + targets.Length) % targets.Length;
      _teamPlayTargetMemberId = targets[next].member_id;
      _teamPlaySelectedTargetCardIndex = -1;
      _teamPlaySelectedOwnCard = string.Empty;
      RefreshTeamPlayPanel(game);
      RenderMatchPlayers(game);
      _lastOwnHandRenderSignature = null;
      RenderOwnHand(game);
    }

    /// <summary>
    /// While armed, any request leaves the mode at swap and refreshes the panel; when not armed it
    /// does nothing.
    /// </summary>
    private void SetTeamPlayMode(string mode) {
      if (!_teamPlayArmed) {
        return;
      }
      _teamPlayMode = "swap";
      RefreshTeamPlayPanel(_room?.game);
    }

    /// <summary>
    /// Returns every team play field to its disarmed value (empty strings, and −1 for the card
    /// index, round and seat), hides the panel and redraws the hand, players and actions from the
    /// current game.
    /// </summary>
    private void CancelTeamPlay() {
      _teamPlayArmed = false;
      _teamPlayTargetMemberId = string.Empty;
      _teamPlayMode = string.Empty;
      _teamPlaySelectedOwnCard = string.Empty;
      _teamPlaySelectedTargetCardIndex = -1;
      _teamPlayRound = -1;
      _teamPlayTurnSeat = -1;
      if (_teamPlayPanel != null) {
        _teamPlayPanel.SetActive(false);
      }
      _lastOwnHandRenderSignature = null;
      if (_room?.game != null) {
        RenderOwnHand(_room.game);
        RenderMatchPlayers(_room.game);
        RenderMatchActions(_room.game);
      }
    }
  }
}
