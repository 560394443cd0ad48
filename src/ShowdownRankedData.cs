using System;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace Showdown31
{
    /// <summary>
    /// Identifies this client to the ranked queue: a stable hash of a random id kept on this
    /// device, and a fresh id for each run of the game.
    /// </summary>
    public static class ShowdownRankedIdentity
    {
        private const string DeviceIdKey = "Showdown31.RankedDeviceId";
        private static readonly string _instanceId = Guid.NewGuid().ToString("N");

        public static string DeviceHash
        {
            get
            {
                string id = PlayerPrefs.GetString(DeviceIdKey, string.Empty);
                if (string.IsNullOrEmpty(id))
                {
                    id = Guid.NewGuid().ToString("N");
                    PlayerPrefs.SetString(DeviceIdKey, id);
                    PlayerPrefs.Save();
                }

                using (SHA256 sha = SHA256.Create())
                {
                    byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(id));
                    StringBuilder text = new StringBuilder(hash.Length * 2);
                    foreach (byte b in hash)
                    {
                        text.Append(b.ToString("x2"));
                    }
                    return text.ToString();
                }
            }
        }

        public static string InstanceId => _instanceId;
    }

    [Serializable]
    public sealed class RankedSearchRequest
    {
        public string mode;
        public string party_id;
        public string device_hash;
        public string instance_id;
        public string card_back_key;
    }

    [Serializable]
    public sealed class RankedStatusRequest
    {
        public string device_hash;
        public string instance_id;
    }

    [Serializable]
    public sealed class RankedVoteRequest
    {
        public string code;
        public bool vote;
    }

    /// <summary>
    /// The queue entry of this client. state is "idle" (not queued), "searching" or "matched";
    /// room is the matched room, sent once with "matched".
    /// </summary>
    [Serializable]
    public sealed class RankedSearchData
    {
        public string state;
        public string mode;
        public int queued_players;
        public int match_size;
        public int wait_seconds;
        public OnlineRoomState room;
    }

    /// <summary>
    /// The player's ranked standing. irp is 0 to 100 within a rank, or raw points for Champion;
    /// at 100 the next win promotes.
    /// </summary>
    [Serializable]
    public sealed class RankedProfile
    {
        public string username;
        public string rank_key;
        public string rank_label;
        public int irp;
        public bool promotion_ready;
        public int matches_played;
        public int matches_won;
    }

    /// <summary>
    /// One player's ranked outcome of a finished match; the *_points fields are the parts that
    /// add up to rating_delta.
    /// </summary>
    [Serializable]
    public sealed class RankedMatchResult
    {
        public string user_id;
        public string rank_key_before;
        public string rank_label_before;
        public string rank_key_after;
        public string rank_label_after;
        public int seat;
        public int placement;
        public int player_count;
        public int rating_delta;
        public int irp_before;
        public int irp_after;
        public int round_wins;
        public int thirties;
        public int perfect_thirty_ones;
        public int lives_inflicted;
        public int lives_lost;
        public int eliminations;
        public int successful_knocks;
        public int bad_knocks;
        public int afk_turns;
        public int placement_points;
        public int win_points;
        public int round_points;
        public int life_points;
        public int hand_points;
        public int knock_points;
        public int streak_points;
        public int strength_points;
        public int afk_points;
        public int underperformance_points;
        public int variance_points;
        public int placement_matches_required;
        public int placement_matches_after;
        public bool placement_match;
        public bool placed;
        public bool promoted;
        public bool promotion_ready_after;
    }

    [Serializable]
    public sealed class RankedCancelData
    {
        public bool cancelled;
    }

    [Serializable]
    public sealed class RankedSearchEnvelope
    {
        public bool ok;
        public RankedSearchData data;
        public AccountApiErrorBody error;
    }

    [Serializable]
    public sealed class RankedProfileEnvelope
    {
        public bool ok;
        public RankedProfile data;
        public AccountApiErrorBody error;
    }

    [Serializable]
    public sealed class RankedSimpleEnvelope
    {
        public bool ok;
        public RankedCancelData data;
        public AccountApiErrorBody error;
    }
}
