/*
 * Plain data classes that mirror the online server's JSON, with no behaviour apart from the mode
 * helpers. Request classes are sent as call bodies, and every room call that acts on one room
 * carries its `code`. Replies arrive in an ok/data/error envelope. Its data is either an
 * `OnlineRoomState`, a room list or a bare done flag. A room state nests its members, chat and an
 * `OnlineGameState`, which in turn nests players, the last round result, visible teammate hands,
 * ranked results and recent actions. `ShowdownModes` reads the `game_mode` strings that several of
 * these classes carry.
 */
using System;

namespace Showdown31
{
    /// <summary>
    /// Room and match data exchanged with the online server. Field names are the JSON keys, so a
    /// renamed field silently stays at its default.
    /// </summary>
    [Serializable] public sealed class OnlineRoomMember
    {
        public string member_id; public string user_id; public string display_name;
        /// <summary>
        /// `is_spectator` lives on the member, so spectators and seated players share one `members`
        /// array and are told apart only by this flag.
        /// </summary>
        public bool is_bot; public bool is_spectator; public bool is_host; public bool ready; public bool ranked_start_vote;
        public int seat_index; public int team_id;
    }

    [Serializable] public sealed class OnlineRoomState
    {
        public string code; public string name; public string my_member_id; public string status;
        public string visibility; public string bot_difficulty; public string team_assignment; public string game_mode;
        public int max_players; public int starting_lives; public int team_size; public int ranked_vote_yes; public int ranked_vote_required;
        public int version;
        public bool allow_spectators; public bool show_teammate_cards; public bool is_ranked; public bool is_host;
        /// <summary>
        /// Counting seated players from this array has to skip entries whose `is_spectator` is
        /// true.
        /// </summary>
        public OnlineRoomMember[] members;
        public OnlineGameState game;
        /// <summary>The recent in-room chat, oldest first.</summary>
        public OnlineChatMessage[] chat_messages;
    }

    /// <summary>One in-room chat line; id rises per room and sent_at is Unix seconds.</summary>
    [Serializable] public sealed class OnlineChatMessage
    {
        /// <summary>
        /// `sent_at` is a long so that Unix seconds are held as a 64-bit value.
        /// </summary>
        public int id; public string member_id; public string display_name; public string text; public long sent_at;
    }

    [Serializable] public sealed class OnlineRoomSummary
    {
        public string code; public string name; public string host_name; public string game_mode; public string visibility;
        public string status; public string bot_difficulty;
        /// <summary>
        /// `player_names` and `player_count` are separate fields, so nothing in this class ties the
        /// array's length to the count.
        /// </summary>
        public string[] player_names;
        public bool is_ranked; public bool password_required; public bool joinable_in_progress; public bool allow_spectators;
        public int player_count; public int max_players; public int spectator_count; public int starting_lives; public int team_size;
        public int ping_ms;
    }

    [Serializable] public sealed class OnlineGamePlayer
    {
        /// <summary>
        /// The per-player counters are plain ints that the server fills. The client holds them as
        /// received and derives nothing from them here.
        /// </summary>
        public int seat; public int team_id; public int lives; public int hand_count; public int eliminated_order;
        public int round_wins; public int thirties; public int perfect_thirty_ones; public int lives_inflicted; public int lives_lost;
        public int eliminations; public int successful_knocks; public int bad_knocks; public int afk_turns; public int highest_score;
        public string name; public string user_id; public string card_back_key; public string member_id;
        public bool eliminated; public bool left; public bool is_bot; public bool team_trade_used;
    }

    [Serializable] public sealed class OnlineResultPlayer
    {
        public int seat; public int score; public int lives_before; public int lives_after;
        /// <summary>
        /// `hand` holds the player's cards as strings, in the same string form as `own_hand`,
        /// `face_up_card` and an action's `card`.
        /// </summary>
        public string name; public string[] hand;
    }

    [Serializable] public sealed class OnlineTeamTotal
    {
        public int team_id; public int total_score;
    }

    [Serializable] public sealed class OnlineRoundResult
    {
        public OnlineResultPlayer[] players;
        /// <summary>Empty when the best score wins.</summary>
        public int[] winner_seats;
        public OnlineTeamTotal[] team_totals;
        /// <summary>
        /// Team results come as two arrays: per-team totals and the winning team ids. A team mode
        /// may report winners here while `winner_seats` stays empty.
        /// </summary>
        public int[] winner_team_ids;
    }

    [Serializable] public sealed class OnlineVisibleHand
    {
        public string member_id; public string[] hand;
    }

    [Serializable] public sealed class OnlineGameAction
    {
        public int sequence; public int seat;
        public string action; public string card; public string card_back_key;
    }

    [Serializable] public sealed class OnlineGameState
    {
        public string phase; public string stage; public string message; public string match_id; public string face_up_card;
        /// <summary>
        /// `winner_seat` and `winner_team_id` are plain ints. What an unset value looks like comes
        /// from the server, not from this class.
        /// </summary>
        public int round_number; public int current_seat; public int dealer_seat; public int stock_count; public int winner_seat;
        public int winner_team_id; public int turn_timeout_seconds; public int action_seq;
        /// <summary>Unix seconds; 0 means absent.</summary>
        public long turn_deadline_at; public long server_unix_time;
        public string[] own_hand;
        public OnlineGamePlayer[] players;
        public OnlineRoundResult result;
        public OnlineVisibleHand[] teammate_hands;
        /// <summary>
        /// Ranked outcomes reuse the `RankedMatchResult` type inside the game state rather than a
        /// type of their own.
        /// </summary>
        public RankedMatchResult[] ranked_results;
        public OnlineGameAction[] recent_actions;
    }

    [Serializable] public sealed class OnlineCreateRoomRequest
    {
        public string name; public string visibility; public string password; public string bot_difficulty; public string game_mode;
        public string team_assignment; public string card_back_key;
        /// <summary>
        /// `OnlineSettingsRequest` repeats these same numeric and flag fields, without `password`
        /// and `card_back_key`, so the two classes must change together.
        /// </summary>
        public int max_players; public int starting_lives; public int team_size;
        public bool allow_spectators; public bool show_teammate_cards;
    }

    [Serializable] public sealed class OnlineJoinRoomRequest
    {
        /// <summary>
        /// `card_back_key` is sent on create and join and comes back on `OnlineGamePlayer` and
        /// `OnlineGameAction`, so other seats can draw that player's card backs.
        /// </summary>
        public string code; public string password; public string invite_token; public string card_back_key;
    }

    [Serializable] public sealed class OnlinePlayerReportRequest
    {
        public string code; public string target_member_id; public string reason; public string details;
    }

    /// <summary>
    /// Bodies of the room calls that carry only the room code and the call's own values.
    /// </summary>
    [Serializable] public sealed class OnlineRoomCodeRequest { public string code; }
    [Serializable] public sealed class OnlineReadyRequest { public string code; public bool ready; }
    [Serializable] public sealed class OnlineSeatRequest { public string code; public int seat_index; }
    [Serializable] public sealed class OnlineTeamRequest { public string code; public int team_id; }
    [Serializable] public sealed class OnlineMemberRequest { public string code; public string member_id; }
    [Serializable] public sealed class OnlineStartRequest { public string code; public bool force; }
    [Serializable] public sealed class OnlineSettingsRequest
    {
        public string code; public string name; public string visibility; public string bot_difficulty; public string game_mode;
        public string team_assignment;
        public int max_players; public int starting_lives; public int team_size;
        public bool allow_spectators; public bool show_teammate_cards;
    }
    [Serializable] public sealed class OnlineActionRequest { public string code; public string action; public string card; }
    [Serializable] public sealed class OnlineChatRequest { public string code; public string text; }
    [Serializable] public sealed class OnlineTeamExchangeRequest
    {
        /// <summary>
        /// The exchange names a card of the caller's own by string and a teammate's card by index
        /// within that teammate's hand, next to `target_member_id`.
        /// </summary>
        public string code; public string mode; public string card; public string target_member_id; public int target_card_index;
    }

    /// <summary>
    /// Every room reply uses the ok/data/error envelope; only the type of data differs.
    /// </summary>
    [Serializable] public sealed class OnlineRoomEnvelope { public bool ok; public OnlineRoomState data; public AccountApiErrorBody error; }
    /// <summary>
    /// The room array is wrapped in its own data object so the list reply keeps the same
    /// ok/data/error shape as the other envelopes.
    /// </summary>
    [Serializable] public sealed class OnlineRoomListData { public OnlineRoomSummary[] rooms; }
    [Serializable] public sealed class OnlineRoomListEnvelope { public bool ok; public OnlineRoomListData data; public AccountApiErrorBody error; }
    /// <summary>Health and plain success replies; <c>done</c> is true when the call took effect.</summary>
    [Serializable] public sealed class OnlineSimpleData { public bool done; }
    [Serializable] public sealed class OnlineSimpleEnvelope { public bool ok; public OnlineSimpleData data; public AccountApiErrorBody error; }

    /// <summary>
    /// The four game modes: "casual", "teams", "ranked_standard" and "ranked_teams". Null and case
    /// are tolerated because callers pass <c>_room?.game_mode</c>.
    /// </summary>
    public static class ShowdownModes
    {
        /// <summary>
        /// Each check is a case-insensitive ordinal compare. A null mode compares unequal to both
        /// strings and gives false. For example, "Ranked_Teams" gives true here and true in
        /// `IsRanked`, while "casual" gives false in both.
        /// </summary>
        public static bool IsTeams(string gameMode)
        {
            return string.Equals(gameMode, "teams", StringComparison.OrdinalIgnoreCase) || string.Equals(gameMode, "ranked_teams", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// "ranked_teams" is counted by both helpers, so code that branches on them has to allow a
        /// mode to be teams and ranked at once.
        /// </summary>
        public static bool IsRanked(string gameMode)
        {
            return string.Equals(gameMode, "ranked_standard", StringComparison.OrdinalIgnoreCase) || string.Equals(gameMode, "ranked_teams", StringComparison.OrdinalIgnoreCase);
        }
    }
}
