using System;
using UnityEngine;

namespace Showdown31
{
    /// <summary>
    /// The art manifest, loaded from Resources/ShowdownVisualLibrary. Any sprite may be missing;
    /// the UI then falls back to plain colours and text.
    /// </summary>
    [CreateAssetMenu(fileName = "ShowdownVisualLibrary", menuName = "31 Showdown/Visual Library")]
    public sealed class ShowdownVisualLibrary : ScriptableObject
    {
        public Sprite MainMenuBackground;
        public Sprite TableBackground;
        public Sprite LobbyBackground;
        public Sprite LegacyCardBack;
        public CardBackReference[] CardBacks = new CardBackReference[0];
        public CardFrontReference[] CardFronts = new CardFrontReference[0];
    }

    [Serializable]
    public class CardBackReference
    {
        public string Key;
        public string DisplayName;
        public Sprite Sprite;
    }

    /// <summary>A card face keyed RankToken_SuitToken, e.g. a_c, 10_d, q_h.</summary>
    [Serializable]
    public class CardFrontReference
    {
        public string Key;
        public Sprite Sprite;
    }

    /// <summary>
    /// The selected card back and the challenges that unlock the others. "back_light" and the
    /// first back are free. Every other back is tied by its position in the library to a
    /// challenge over the player's stats: the second back to the first challenge, and so on; past
    /// the end of the list the challenges repeat with doubled, tripled... targets.
    /// </summary>
    public static class CardBackProgression
    {
        private const string FreeKey = "back_light";
        private const string SelectedKeyPref = "Showdown31.SelectedCardBack";

        private sealed class Challenge
        {
            public readonly string Text;
            public readonly Func<LocalStatsData, int> Stat;
            public readonly int Target;
            public readonly int MaxTarget;

            public Challenge(string text, Func<LocalStatsData, int> stat, int target, int maxTarget = int.MaxValue)
            {
                Text = text;
                Stat = stat;
                Target = target;
                MaxTarget = maxTarget;
            }
        }

        private static readonly Challenge[] Challenges =
        {
            new Challenge("Play {0} matches.", stats => stats.MatchesPlayed, 3),
            new Challenge("Score {0} or more in a single hand.", stats => stats.HighestScore, 30, 31),
            new Challenge("Win {0} matches.", stats => stats.MatchesWon, 3),
            new Challenge("Knock {0} times without losing a life that round.", stats => stats.SuccessfulKnocks, 5),
            new Challenge("Hit a perfect 31 {0} times.", stats => stats.PerfectThirtyOnes, 3),
            new Challenge("Play {0} rounds.", stats => stats.RoundsPlayed, 50),
            new Challenge("Survive on Honor {0} times.", stats => stats.TimesOnHonor, 3),
            new Challenge("Knock {0} times.", stats => stats.Knocks, 25)
        };

        public static string SelectedKey
        {
            get => PlayerPrefs.GetString(SelectedKeyPref, string.Empty);
            set
            {
                PlayerPrefs.SetString(SelectedKeyPref, value ?? string.Empty);
                PlayerPrefs.Save();
            }
        }

        public static bool IsUnlocked(CardBackReference back, int index, LocalStatsData stats)
        {
            GetProgress(back, index, stats, out int current, out int target);
            return target <= 0 || current >= target;
        }

        /// <summary>A free back has a target of 0.</summary>
        public static void GetProgress(CardBackReference back, int index, LocalStatsData stats, out int current, out int target)
        {
            current = 0;
            target = 0;
            if (IsFree(back, index)) return;
            Challenge challenge = ChallengeFor(index, out target);
            current = Mathf.Max(0, challenge.Stat(stats ?? new LocalStatsData()));
        }

        public static string SafeDisplayName(string displayName, int index)
        {
            return string.IsNullOrWhiteSpace(displayName) ? "Card Back " + (index + 1) : displayName.Trim();
        }

        public static string ChallengeText(CardBackReference back, int index, LocalStatsData stats)
        {
            if (IsFree(back, index)) return "Free. This card back is always available.";
            Challenge challenge = ChallengeFor(index, out _);
            GetProgress(back, index, stats, out int current, out int target);
            string text = string.Format(challenge.Text, target);
            return current >= target ? text + "\n\nChallenge complete." : text + "\n\n" + (target - current) + " more to go.";
        }

        private static bool IsFree(CardBackReference back, int index)
        {
            return index <= 0 || (back != null && string.Equals(back.Key, FreeKey, StringComparison.OrdinalIgnoreCase));
        }

        private static Challenge ChallengeFor(int index, out int target)
        {
            int slot = index - 1;
            Challenge challenge = Challenges[slot % Challenges.Length];
            int tier = slot / Challenges.Length + 1;
            target = Mathf.Min(challenge.Target * tier, challenge.MaxTarget);
            return challenge;
        }
    }
}
