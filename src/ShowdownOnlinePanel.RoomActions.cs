/*
 * Lobby panel logic that formats room summaries into Unity rich-text labels and drives every room
 * action through coroutines against the room API. Each action returns early while `_busy` is set
 * or no `_room` exists, then starts a request. If the request fails with 401 for a non-guest
 * account, the coroutine renews the session once and repeats the same request. A successful
 * response replaces `_room` with the server's state before the view is redrawn. Table settings are
 * edited in the `_table*` fields: `OpenTableSettings` seeds them from `_room`, the cycle and
 * adjust methods change them and call `RefreshTableSettingsValues`, and `ApplyTableSettings` sends
 * them all in one update.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace Showdown31
{
public sealed partial class ShowdownOnlinePanel : MonoBehaviour
{
    /// <summary>
    /// Combines visibility and lock state into a key such as "public-open" or "private-locked". A
    /// null room or a blank visibility counts as "public". Only a non-null room with
    /// `password_required` gets "-locked".
    /// </summary>
    private static string GetRoomPrivacyKey(OnlineRoomSummary room)
    {
        var visibility = room == null || string.IsNullOrWhiteSpace(room.visibility) ? "public" : room.visibility;
        return visibility + (room != null && room.password_required ? "-locked" : "-open");
    }

    /// <summary>
    /// Builds a two-line rich-text mode label. For example, casual mode, 5 starting lives, "hard"
    /// bots and no spectators in a waiting room gives "STANDARD  •  4♥ + H" and then "HARD" on a
    /// smaller second line. Teams mode always reads "TEAMS"; otherwise any life count other than 5
    /// reads "CUSTOM".
    /// </summary>
    private static string GetRoomGameMode(OnlineRoomSummary room)
    {
        if (room == null) return "CASUAL";
        var mode = string.IsNullOrWhiteSpace(room.game_mode) ? "casual" : room.game_mode;
        var difficulty = string.IsNullOrWhiteSpace(room.bot_difficulty) ? "normal" : room.bot_difficulty;
        // Lives are floored at 2, so the heart count shown as `lives - 1` is never below 1.
        var lives = Mathf.Max(2, room.starting_lives);
        // The status comparison is exact and case-sensitive, so only the value "playing" adds the
        // in-progress line.
        var inProgress = room.status == "playing" ? "\n<size=13><color=#FFC143>ROUND 1 IN PROGRESS</color></size>" : string.Empty;
        var layout = ShowdownModes.IsTeams(mode) ? "TEAMS" : lives == 5 ? "STANDARD" : "CUSTOM";
        // Team size is floored at 2, so a room reporting 0 shows "2v2".
        var teamInfo = ShowdownModes.IsTeams(mode) ? "  •  " + Mathf.Max(2, room.team_size) + "v" + Mathf.Max(2, room.team_size) : string.Empty;
        return layout + teamInfo + "  •  " + (lives - 1) + "♥ + H\n<size=13>" + difficulty.ToUpperInvariant() +
               (room.allow_spectators ? "  •  SPECTATORS" : string.Empty) + "</size>" + inProgress;
    }

    /// <summary>
    /// Reads a room member by name through reflection. Each name is tried in order, first as a
    /// public instance field and then as a property, ignoring case. The first non-null value is
    /// returned as text. A null room, null names or no match all give an empty string.
    /// </summary>
    private static string GetOptionalRoomValue(OnlineRoomSummary room, params string[] memberNames)
    {
        object source = room;
        if (source == null || memberNames == null) return string.Empty;
        var type = source.GetType();
        foreach (var name in memberNames)
        {
            var field = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
            if (field != null)
            {
                var fieldValue = field.GetValue(source);
                if (fieldValue != null) return fieldValue.ToString();
            }

            var property = type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
            // Indexed properties are skipped because they cannot be read without arguments.
            if (property != null && property.GetIndexParameters().Length == 0)
            {
                var propertyValue = property.GetValue(source, null);
                if (propertyValue != null) return propertyValue.ToString();
            }
        }
        return string.Empty;
    }

    /// <summary>
    /// Picks the first non-blank player name, falls back to the host name, and then to "Guest". The
    /// result goes through `SafeRoomText`.
    /// </summary>
    private static string BuildShortPlayerPreview(OnlineRoomSummary room)
    {
        if (room != null && room.player_names != null)
        {
            var firstPlayer = room.player_names.FirstOrDefault(name => !string.IsNullOrWhiteSpace(name));
            if (!string.IsNullOrWhiteSpace(firstPlayer)) return SafeRoomText(firstPlayer, "Guest");
        }
        return SafeRoomText(room != null ? room.host_name : null, "Guest");
    }

    /// <summary>
    /// Blank input falls back to `fallback`. Angle brackets are swapped for look-alike characters
    /// so a name cannot open or close rich-text tags in a label.
    /// </summary>
    private static string SafeRoomText(string value, string fallback)
    {
        return (string.IsNullOrWhiteSpace(value) ? fallback : value).Replace("<", "‹").Replace(">", "›");
    }

    /// <summary>
    /// The room must be non-null, since its members are read without a check. Up to four non-blank
    /// names are joined with commas.
    /// </summary>
    private static string BuildRoomPlayerPreview(OnlineRoomSummary room)
    {
        if (room.player_names != null && room.player_names.Length > 0)
        {
            var names = room.player_names.Where(name => !string.IsNullOrWhiteSpace(name)).Take(4);
            var preview = string.Join(", ", names);
            if (!string.IsNullOrWhiteSpace(preview)) return "Players: " + preview;
        }

        // With no usable names the preview counts from `player_count` instead. For example, host
        // "Ana" and a count of 3 gives "Players: Ana + 2 more"; a count of 0 or 1 shows only the
        // host.
        var first = SafeRoomText(room.host_name, "Guest");
        var remaining = Mathf.Max(0, room.player_count - 1);
        return remaining <= 0 ? "Players: " + first : $"Players: {first} + {remaining} more";
    }

    // --- Actions ---

    private void CreateRoom()
    {
        if (_busy) return;
        // Without a signed-in account the panel shows a status and opens the account overlay
        // instead of sending a request.
        if (!_account.IsSignedIn)
        {
            SetGlobalStatus("SIGN IN OR PLAY AS GUEST BEFORE CREATING A ROOM");
            ShowdownAccountOverlay.Instance?.OpenAccount();
            return;
        }
        // A blank room name is rejected here. The name is trimmed only when the request is built.
        if (string.IsNullOrWhiteSpace(_createName.text))
        {
            SetGlobalStatus("ENTER A ROOM NAME");
            return;
        }

        var request = new OnlineCreateRoomRequest
        {
            name = _createName.text.Trim(),
            visibility = _createVisibility,
            password = _createPassword.text,
            max_players = _createMaxPlayers,
            starting_lives = _createLives,
            bot_difficulty = _createDifficulty,
            game_mode = _createGameMode,
            team_size = _createTeamSize,
            team_assignment = _createTeamAssignment,
            allow_spectators = _createAllowSpectators,
            show_teammate_cards = _createShowTeammateCards,
            card_back_key = ShowdownVisuals.SelectedCardBackKey
        };
        StartCoroutine(CreateRoomRoutine(request));
    }

    /// <summary>
    /// Creates the room and then adds `_createBotCount` bots one at a time. Each bot request is
    /// awaited before the next, and each successful response replaces `_room`. A failed bot add is
    /// skipped without a message.
    /// </summary>
    private IEnumerator CreateRoomRoutine(OnlineCreateRoomRequest request)
    {
        SetBusy(true, "CREATING ROOM...");
        OnlineApiResult<OnlineRoomState> result = default(OnlineApiResult<OnlineRoomState>);
        yield return _api.CreateRoom(_account.AccessToken, request, value => { result = value; });
        if (!result.Success && result.StatusCode == 401 && !_account.IsGuest)
        {
            bool renewed = false;
            SetGlobalStatus("RECONNECTING ACCOUNT SESSION...");
            yield return _account.RenewSessionRoutine(value => { renewed = value; });
            // If renewal fails, `result` still holds the 401 failure, and its error message is
            // what `SetBusy` shows below.
            if (renewed) yield return _api.CreateRoom(_account.AccessToken, request, value => { result = value; });
        }

        if (result.Success)
        {
            _room = result.Value;
            // Add bots sequentially
            for (int i = 0; i < _createBotCount; i++)
            {
                OnlineApiResult<OnlineRoomState> botResult = default(OnlineApiResult<OnlineRoomState>);
                // Each call reads `_room.code` from the latest state. These bot requests are sent
                // without the session-renewal retry.
                yield return _api.AddBot(_account.AccessToken, _room.code, value => { botResult = value; });
                if (botResult.Success) _room = botResult.Value;
            }
            SetBusy(false, "ROOM CREATED");
            ShowRoomState();
            // Polling starts only after the room state has been shown, and only on success.
            StartPolling();
        }
        else
        {
            SetBusy(false, result.ErrorMessage);
        }
    }

    private void JoinByCode()
    {
        JoinRoom(_joinCode.text, _joinPassword.text);
    }

    private void JoinRoom(string code, string password)
    {
        if (_busy) return;
        // Code joins send an empty invite token, while social joins send an empty password. Both
        // go through the same routine.
        StartCoroutine(JoinRoomRoutine(code, password, string.Empty));
    }

    public void JoinRoomFromSocial(string code, string inviteToken)
    {
        StartCoroutine(JoinRoomWhenFree(code, inviteToken));
    }

    /// <summary>
    /// The panel opened for the invite starts a browse first, so the join waits until it ends.
    /// </summary>
    private IEnumerator JoinRoomWhenFree(string code, string inviteToken)
    {
        while (_busy) yield return null;
        yield return JoinRoomRoutine(code, string.Empty, inviteToken);
    }

    private IEnumerator JoinRoomRoutine(string code, string password, string inviteToken)
    {
        SetBusy(true, "JOINING ROOM...");
        OnlineApiResult<OnlineRoomState> result = default(OnlineApiResult<OnlineRoomState>);
        // The request object is built once and reused unchanged if the join is retried after
        // renewal.
        var request = new OnlineJoinRoomRequest { code = code, password = password, invite_token = inviteToken, card_back_key = ShowdownVisuals.SelectedCardBackKey };
        yield return _api.JoinRoom(_account.AccessToken, request, value => { result = value; });
        if (!result.Success && result.StatusCode == 401 && !_account.IsGuest)
        {
            bool renewed = false;
            SetGlobalStatus("RECONNECTING ACCOUNT SESSION...");
            yield return _account.RenewSessionRoutine(value => { renewed = value; });
            if (renewed) yield return _api.JoinRoom(_account.AccessToken, request, value => { result = value; });
        }

        if (result.Success)
        {
            _room = result.Value;
            SetBusy(false, "JOINED ROOM " + _room.code);
            ShowRoomState();
            StartPolling();
        }
        else
        {
            SetBusy(false, result.ErrorMessage);
            if (_browserSummary != null) _browserSummary.text = (result.ErrorMessage ?? string.Empty).ToUpperInvariant();
        }
    }

    private void ToggleReady()
    {
        var me = FindMyMember();
        // Bots, spectators and players not found in the room cannot toggle, and nothing happens
        // while busy.
        if (me == null || me.is_bot || me.is_spectator || _busy) return;

        var newReady = !me.ready;
        // Ranked rooms have no ready flag. The toggle becomes a start vote instead, and `newReady`
        // is not used on that path.
        if (_room != null && _room.is_ranked)
        {
            StartCoroutine(ToggleRankedVoteRoutine(me));
            return;
        }
        // The lambda reads `_account.AccessToken` each time it runs, so a retry in
        // `RoomRequestRoutine` after renewal sends the new token.
        StartCoroutine(RoomRequestRoutine(callback => _api.SetReady(_account.AccessToken, _room.code, newReady, callback), newReady ? "READY" : "NOT READY"));
    }

    private IEnumerator ToggleRankedVoteRoutine(OnlineRoomMember me)
    {
        SetBusy(true, me.ranked_start_vote ? "REMOVING START VOTE..." : "VOTING TO START...");
        OnlineApiResult<OnlineRoomState> result = default(OnlineApiResult<OnlineRoomState>);
        // Sends the inverse of the member's current vote, so repeated presses alternate between
        // voting and withdrawing.
        yield return _rankedApi.Vote(_account.AccessToken, _room.code, !me.ranked_start_vote, value => result = value);
        if (result.Success)
        {
            _room = result.Value;
            SetBusy(false, "RANKED VOTE UPDATED");
            ShowRoomState();
            StartPolling();
        }
        else SetBusy(false, result.ErrorMessage);
    }

    private void AddBot()
    {
        if (_busy || _room == null) return;
        StartCoroutine(RoomRequestRoutine(callback => _api.AddBot(_account.AccessToken, _room.code, callback), "BOT ADDED"));
    }

    private void RemoveBot(string memberId)
    {
        if (_busy || _room == null) return;
        StartCoroutine(RoomRequestRoutine(callback => _api.RemoveBot(_account.AccessToken, _room.code, memberId, callback), "BOT REMOVED"));
    }

    private void KickMember(string memberId)
    {
        if (_busy || _room == null) return;
        StartCoroutine(RoomRequestRoutine(callback => _api.Kick(_account.AccessToken, _room.code, memberId, callback), "PLAYER REMOVED"));
    }

    private void StartMatch()
    {
        StartMatchInternal(false);
    }

    private void ForceStartMatch()
    {
        StartMatchInternal(true);
    }

    private void StartMatchInternal(bool force)
    {
        if (_busy || _room == null) return;
        StartCoroutine(RoomRequestRoutine(callback => _api.StartMatch(_account.AccessToken, _room.code, force, callback), force ? "MATCH FORCE STARTED" : "MATCH STARTED"));
    }

    private void MoveToSeat(int seatIndex)
    {
        // Seat changes are allowed only while the room status is exactly "waiting" and the index
        // is within `0..max_players-1`.
        if (_busy || _room == null || _room.status != "waiting") return;
        if (seatIndex < 0 || seatIndex >= _room.max_players) return;
        var me = FindMyMember();
        if (me == null || me.is_bot || me.is_spectator || me.seat_index == seatIndex) return;
        var occupant = _room.members?.FirstOrDefault(member => !member.is_spectator && member.seat_index == seatIndex);
        // Only a human occupant blocks the move. A seat held by a bot is not rejected here, and
        // the request is sent.
        if (occupant != null && !occupant.is_bot)
        {
            SetGlobalStatus("THAT SEAT IS ALREADY TAKEN");
            return;
        }
        StartCoroutine(RoomRequestRoutine(callback => _api.SetSeat(_account.AccessToken, _room.code, seatIndex, callback), "SEAT CHANGED"));
    }

    private void OpenTableSettings()
    {
        // Only the host of a non-ranked room still waiting (case-insensitive) can open the
        // settings.
        if (_room == null || !_room.is_host || !string.Equals(_room.status, "waiting", StringComparison.OrdinalIgnoreCase) || _room.is_ranked) return;
        // Server values are normalized into the small sets the editor cycles through. Any team
        // size other than 3 becomes 2, and any assignment other than "pick" becomes "random".
        _tableGameMode = ShowdownModes.IsTeams(_room.game_mode) ? "teams" : "casual";
        _tableTeamSize = _room.team_size == 3 ? 3 : 2;
        _tableTeamAssignment = string.Equals(_room.team_assignment, "pick", StringComparison.OrdinalIgnoreCase) ? "pick" : "random";
        _tableAllowSpectators = _room.allow_spectators;
        _tableShowTeammateCards = _room.show_teammate_cards;
        _tableVisibility = string.Equals(_room.visibility, "private", StringComparison.OrdinalIgnoreCase) ? "private" : "public";
        _tableMaxPlayers = _room.max_players;
        _tableLives = _room.starting_lives;
        _tableDifficulty = string.IsNullOrWhiteSpace(_room.bot_difficulty) ? "normal" : _room.bot_difficulty.ToLowerInvariant();
        // A blank room name is pre-filled as the display name plus "'s Room".
        if (_tableRoomNameInput != null) _tableRoomNameInput.text = string.IsNullOrWhiteSpace(_room.name) ? _account.DisplayName + "'s Room" : _room.name;
        RefreshTableSettingsValues();
        _tableSettingsRoot?.SetActive(true);
    }

    private void CloseTableSettings() { _tableSettingsRoot?.SetActive(false); }

    private void CycleTableVisibility()
    {
        _tableVisibility = _tableVisibility == "private" ? "public" : "private";
        RefreshTableSettingsValues();
    }

    /// <summary>
    /// There are only two modes, so `direction` is ignored and each call flips the mode.
    /// </summary>
    private void CycleTableGameMode(int direction)
    {
        _tableGameMode = _tableGameMode == "teams" ? "casual" : "teams";
        // Entering teams resets the table to 2 per team and 4 players. Returning to casual keeps
        // the current count clamped into 2..8.
        if (_tableGameMode == "teams") { _tableTeamSize = 2; _tableMaxPlayers = 4; }
        else _tableMaxPlayers = Mathf.Clamp(_tableMaxPlayers, 2, 8);
        RefreshTableSettingsValues();
    }

    private void CycleTableTeamSize(int direction)
    {
        if (_tableGameMode != "teams") return;
        _tableTeamSize = _tableTeamSize == 2 ? 3 : 2;
        // The player count follows the team size: 3 per team gives 6 players and 2 per team gives
        // 4.
        _tableMaxPlayers = _tableTeamSize == 3 ? 6 : 4;
        RefreshTableSettingsValues();
    }

    private void CycleTableTeamAssignment()
    {
        if (_tableGameMode != "teams") return;
        _tableTeamAssignment = _tableTeamAssignment == "random" ? "pick" : "random";
        RefreshTableSettingsValues();
    }

    private void ToggleTableSpectators() { _tableAllowSpectators = !_tableAllowSpectators; RefreshTableSettingsValues(); }

    private void ToggleTableTeammateCards()
    {
        if (_tableGameMode != "teams") return;
        _tableShowTeammateCards = !_tableShowTeammateCards;
        RefreshTableSettingsValues();
    }


    private void AdjustTableMaxPlayers(int amount)
    {
        if (_room == null) return;
        var occupiedSeats = (_room.members ?? Array.Empty<OnlineRoomMember>()).Where(member => !member.is_spectator).ToArray();
        // The minimum is the highest seat index in use plus one, so the table cannot shrink below
        // a seated member. For example, a member in seat 5 makes the minimum 6.
        var minimum = occupiedSeats.Length == 0 ? 1 : occupiedSeats.Max(member => member.seat_index) + 1;
        if (_tableGameMode == "teams")
        {
            // Team tables step through fixed sizes. A current size missing from the list is
            // treated as the first entry.
            var options = _tableTeamSize == 3 ? new[] { 6, 9 } : new[] { 4, 6, 8, 10 };
            var index = Array.IndexOf(options, _tableMaxPlayers);
            if (index < 0) index = 0;
            // Only the sign of `amount` counts, so one call moves one step. For example, 2 per
            // team at 4 players with +1 moves to 6.
            var nextIndex = Mathf.Clamp(index + Math.Sign(amount), 0, options.Length - 1);
            var next = options[nextIndex];
            // A step that would fall below the occupied minimum is ignored, leaving the size
            // unchanged.
            if (next >= minimum) _tableMaxPlayers = next;
        }
        else
        {
            // For casual tables the lower bound is the occupied minimum, but never under 2 or over
            // 8.
            var lower = Mathf.Clamp(Mathf.Max(2, minimum), 2, 8);
            _tableMaxPlayers = Mathf.Clamp(_tableMaxPlayers + amount, lower, 8);
        }
        RefreshTableSettingsValues();
    }
    /// <summary>
    /// Lives stay in 2..5, which the labels show as 1 to 4 hearts plus H.
    /// </summary>
    private void AdjustTableLives(int amount) { _tableLives = Mathf.Clamp(_tableLives + amount, 2, 5); RefreshTableSettingsValues(); }

    private void CycleTableDifficulty(int direction)
    {
        var difficulties = new[] { "easy", "normal", "hard" };
        var idx = Array.IndexOf(difficulties, _tableDifficulty);
        // An unknown difficulty is treated as "normal".
        if (idx < 0) idx = 1;
        // Adding 2 modulo 3 steps backward. For example, "easy" going back gives (0+2)%3 = 2,
        // which is "hard".
        idx = (idx + (direction >= 0 ? 1 : 2)) % difficulties.Length;
        _tableDifficulty = difficulties[idx];
        RefreshTableSettingsValues();
    }

    private void RefreshTableSettingsValues()
    {
        // Any life count other than 5 shows "CUSTOM", even in teams mode.
        if (_tableGameModeText != null) { var modeLabel = _tableGameMode == "teams" ? "TEAMS" : "STANDARD"; _tableGameModeText.text = _tableLives == 5 ? modeLabel : "CUSTOM"; }
        if (_tableTeamSizeText != null) _tableTeamSizeText.text = _tableGameMode == "teams" ? _tableTeamSize + " PER TEAM" : "DEFAULT";
        if (_tableTeamAssignmentText != null) _tableTeamAssignmentText.text = _tableGameMode == "teams" ? _tableTeamAssignment.ToUpperInvariant() : "DEFAULT";
        if (_tableTeammateCardsText != null) _tableTeammateCardsText.text = _tableGameMode == "teams" ? (_tableShowTeammateCards ? "ON" : "OFF") : "DEFAULT";
        if (_tableSpectatorsText != null) _tableSpectatorsText.text = _tableAllowSpectators ? "ALLOWED" : "OFF";
        if (_tableVisibilityText != null) _tableVisibilityText.text = _tableVisibility == "private" ? "PRIVATE" : "PUBLIC";
        if (_tableMaxPlayersText != null) _tableMaxPlayersText.text = _tableMaxPlayers + " PLAYERS";
        if (_tableLivesText != null) _tableLivesText.text = (_tableLives - 1) + "♥ + H";
        if (_tableDifficultyText != null) _tableDifficultyText.text = (_tableDifficulty ?? "normal").ToUpperInvariant();
        if (_tableBotCountText != null)
        {
            // The bot count comes from the current room members, not from edited values, because
            // bots are added and removed directly.
            var bots = (_room?.members ?? Array.Empty<OnlineRoomMember>()).Count(member => member.is_bot && !member.is_spectator);
            _tableBotCountText.text = bots == 1 ? "1 BOT" : bots + " BOTS";
        }
    }

    private void ApplyTableSettings()
    {
        if (_busy || _room == null || !_room.is_host || _room.is_ranked) return;
        // Without an input field, the existing room name is kept. Otherwise the trimmed input is
        // used and must not be blank.
        var tableName = _tableRoomNameInput == null ? _room.name ?? string.Empty : (_tableRoomNameInput.text ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(tableName)) { SetGlobalStatus("ENTER A TABLE NAME"); return; }
        StartCoroutine(ApplyTableSettingsRoutine(tableName));
    }

    private IEnumerator ApplyTableSettingsRoutine(string tableName)
    {
        // Sets `_busy` directly rather than through `SetBusy`, then redraws the lobby so the busy
        // state shows.
        _busy = true;
        RefreshLobby();
        OnlineApiResult<OnlineRoomState> result = default(OnlineApiResult<OnlineRoomState>);
        // All `_table*` fields are read when the call is made, so the retry below sends the same
        // values with a renewed token.
        yield return _api.UpdateSettings(_account.AccessToken, _room.code, tableName, _tableVisibility, _tableMaxPlayers, _tableLives, _tableDifficulty, _tableGameMode, _tableTeamSize, _tableTeamAssignment, _tableAllowSpectators, _tableShowTeammateCards, value => result = value);
        if (!result.Success && result.StatusCode == 401 && !_account.IsGuest)
        {
            bool renewed = false;
            SetGlobalStatus("RECONNECTING ACCOUNT SESSION...");
            yield return _account.RenewSessionRoutine(value => renewed = value);
            if (renewed) yield return _api.UpdateSettings(_account.AccessToken, _room.code, tableName, _tableVisibility, _tableMaxPlayers, _tableLives, _tableDifficulty, _tableGameMode, _tableTeamSize, _tableTeamAssignment, _tableAllowSpectators, _tableShowTeammateCards, value => result = value);
        }
        // `_busy` is cleared before the result is handled, so both the failure redraw and
        // `ShowRoomState` run with the panel not busy.
        _busy = false;
        if (!result.Success) { SetGlobalStatus(result.ErrorMessage); RefreshLobby(); yield break; }
        _room = result.Value;
        ShowRoomState();
        SetGlobalStatus("TABLE SETTINGS UPDATED");
    }

    /// <summary>
    /// Moves the local player to the next team that still has room. Teams are numbered from 1.
    /// </summary>
    private void CycleMyTeam()
    {
        if (_busy || _room == null || !ShowdownModes.IsTeams(_room.game_mode)) return;
        // Team picking only applies when the room's assignment is "pick"; otherwise the player is
        // told teams randomize at start.
        if (!string.Equals(_room.team_assignment, "pick", StringComparison.OrdinalIgnoreCase)) { SetGlobalStatus("TEAMS WILL RANDOMIZE WHEN THE MATCH STARTS"); return; }
        var me = FindMyMember();
        if (me == null || me.is_spectator) return;
        var teamSize = _room.team_size == 3 ? 3 : 2;
        var members = _room.members ?? Array.Empty<OnlineRoomMember>();
        var playerCount = members.Count(member => member != null && !member.is_spectator);
        var tableTeams = Math.Max(2, _room.max_players / teamSize);
        // The number of active teams grows with the players. For example, 2 per team, 8 seats and
        // 5 players gives 4 table teams and ceil(5/2) = 3 active teams.
        var activeTeams = Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(teamSize * 2, playerCount) / (float)teamSize), 2, tableTeams);
        // A member with no team (0 or less) goes to team 1. Otherwise the number wraps, so team 3
        // of 3 moves to team 1.
        var nextTeam = me.team_id <= 0 ? 1 : (me.team_id % activeTeams) + 1;
        // Skips teams that already hold `teamSize` other members. If every team is full after
        // `activeTeams` tries, the request still goes to the last team reached.
        for (var offset = 0; offset < activeTeams; offset++)
        {
            var occupiedCount = members.Count(member => member != null && !member.is_spectator && member.member_id != me.member_id && member.team_id == nextTeam);
            if (occupiedCount < teamSize) break;
            nextTeam = (nextTeam % activeTeams) + 1;
        }
        StartCoroutine(RoomRequestRoutine(callback => _api.SetTeam(_account.AccessToken, _room.code, nextTeam, callback), "TEAM CHANGED"));
    }

    private void RemoveLastBot()
    {
        if (_busy || _room == null || !_room.is_host) return;
        // The bot in the highest seat is removed first.
        var lastBot = _room.members?.Where(m => m.is_bot && !m.is_spectator).OrderByDescending(m => m.seat_index).FirstOrDefault();
        if (lastBot == null) { SetGlobalStatus("NO BOT TO REMOVE"); return; }
        RemoveBot(lastBot.member_id);
    }

    /// <summary>
    /// Shared request path. `call` receives the callback so the same request can be invoked again
    /// after renewal.
    /// </summary>
    private IEnumerator RoomRequestRoutine(RoomApiCall call, string successMessage)
    {
        _busy = true;
        // Redraws right away so the busy state is visible. A waiting room redraws the lobby;
        // otherwise the match actions are redrawn when a game exists.
        if (_room?.status == "waiting") RefreshLobby(); else if (_room?.game != null) RenderMatchActions(_room.game);

        OnlineApiResult<OnlineRoomState> result = default(OnlineApiResult<OnlineRoomState>);
        yield return call(value => { result = value; });
        if (!result.Success && result.StatusCode == 401 && !_account.IsGuest)
        {
            bool renewed = false;
            SetGlobalStatus("RECONNECTING ACCOUNT SESSION...");
            yield return _account.RenewSessionRoutine(value => { renewed = value; });
            // The retry happens at most once. If renewal fails, the original 401 result is what
            // gets reported.
            if (renewed) yield return call(value => { result = value; });
        }

        _busy = false;

        if (result.Success)
        {
            _room = result.Value;
            ShowRoomState();
        }
        else
        {
            SetGlobalStatus(result.ErrorMessage);
            // On failure `_room` is left as it was, and the same view as before the request is
            // redrawn.
            if (_room?.status == "waiting") RefreshLobby(); else if (_room?.game != null) RenderMatchActions(_room.game);
        }
    }
}
}
