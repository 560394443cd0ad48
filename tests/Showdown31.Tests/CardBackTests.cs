/*
 * Checks card-back unlocking in two ways. Through the UI, a locked back cannot be selected until
 * three bot matches are played, and the chosen back then shows on the table after a restart.
 * Directly, CardBackProgression is queried with LocalStatsData built by hand, setting stat fields
 * by name through reflection, so the names in the stats array must match LocalStatsData's public
 * field names. The tests pin down that position 0 and back_light are free, that position n reads
 * the nth stat in the list, and that positions past the list repeat the stats at a doubled target.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Showdown31.Tests
{
    public sealed class CardBackTests
    {
        [Fact]
        public void CardBacksBrowseRefuseLockedAndKeepTheSelectionForTheTable()
        {
            using var game = new TestGame();
            game.Click("CARD BACKS & REWARDS");
            Assert.Contains("CLASSIC LIGHT", game.Screen);
            // The first back is already in use, so its button reads SELECTED and is disabled.
            Assert.Contains("SELECTED (disabled)", game.Screen);

            game.Click("›");
            string screen = game.Screen;
            Assert.Contains("MIDNIGHT BLUE", screen);
            Assert.Contains("Play 3 matches.", screen);
            Assert.Contains("0 / 3", screen);
            // Clicking the locked back's button through ScreenDriver throws
            // InvalidOperationException instead of selecting it.
            Assert.Throws<InvalidOperationException>(() => ScreenDriver.Click("LOCKED"));

            game.Click("BACK");
            // Each pass starts a bot match and leaves it, three times in all, which meets the
            // three-match challenge shown above.
            for (int match = 0; match < 3; match++)
            {
                game.Click("PLAY WITH BOTS");
                game.Click("START MATCH");
                game.Click("LEAVE");
                game.Click("LEAVE");
            }

            game.Click("CARD BACKS & REWARDS");
            game.Click("›");
            Assert.Contains("Challenge complete.", game.Screen);
            game.Click("SELECT CARD BACK");
            Assert.Contains("Card back selected.", game.Screen);

            game.Restart();
            game.Click("PLAY WITH BOTS");
            game.Click("START MATCH");
            // Only Card Art images whose sprite name starts with back_ are collected, which leaves
            // out face-up cards. NotEmpty stops the All check from passing on an empty list.
            string[] backs = UnityEngine.Object.FindObjectsByType<Image>(FindObjectsInactive.Exclude, FindObjectsSortMode.None)
                .Where(image => image.name == "Card Art" && image.sprite != null && image.sprite.name.StartsWith("back_", StringComparison.Ordinal))
                .Select(image => image.sprite.name)
                .ToArray();
            Assert.NotEmpty(backs);
            Assert.All(backs, name => Assert.Equal("back_midnight", name));
        }

        [Fact]
        public void TheFirstBackAndBackLightAreFreeAndEachOtherNeedsItsChallenge()
        {
            var light = new CardBackReference { Key = "back_light" };
            var other = new CardBackReference { Key = "back_other" };
            var none = new LocalStatsData();
            // Position 0 is free even with no stats. back_light is free at position 4 as well, and
            // its target from GetProgress is 0 or less.
            Assert.True(CardBackProgression.IsUnlocked(light, 4, none));
            Assert.True(CardBackProgression.IsUnlocked(other, 0, none));
            CardBackProgression.GetProgress(light, 4, none, out _, out int freeTarget);
            Assert.True(freeTarget <= 0);

            // Each position reads its own stat: reaching that target unlocks it, other stats don't.
            string[] stats = { "MatchesPlayed", "HighestScore", "MatchesWon", "SuccessfulKnocks", "PerfectThirtyOnes", "RoundsPlayed", "TimesOnHonor", "Knocks" };
            // Position index reads stats[index - 1]; for example, index 3 reads MatchesWon.
            for (int index = 1; index <= stats.Length; index++)
            {
                CardBackProgression.GetProgress(other, index, none, out int current, out int target);
                Assert.Equal(0, current);
                Assert.False(CardBackProgression.IsUnlocked(other, index, none));

                var others = new LocalStatsData();
                foreach (string field in stats.Where(name => name != stats[index - 1]))
                    typeof(LocalStatsData).GetField(field).SetValue(others, 1000);
                Assert.False(CardBackProgression.IsUnlocked(other, index, others));

                var almost = new LocalStatsData();
                // One short of the target stays locked. For example, a target of 3 with the stat
                // at 2 is locked, and the challenge text says 1 more to go.
                typeof(LocalStatsData).GetField(stats[index - 1]).SetValue(almost, target - 1);
                Assert.False(CardBackProgression.IsUnlocked(other, index, almost));
                Assert.Contains("1 more to go.", CardBackProgression.ChallengeText(other, index, almost));

                typeof(LocalStatsData).GetField(stats[index - 1]).SetValue(almost, target);
                Assert.True(CardBackProgression.IsUnlocked(other, index, almost));
            }

            // Past the list the challenges come round again with a doubled target (a hand never scores over 31).
            CardBackProgression.GetProgress(other, 1, none, out _, out int first);
            // Index 9 is one past the eight stats, so it reads MatchesPlayed again like index 1,
            // at twice that target.
            CardBackProgression.GetProgress(other, 9, none, out _, out int again);
            Assert.Equal(first * 2, again);
            // Index 10 repeats HighestScore, and its target is asserted to be exactly 31.
            CardBackProgression.GetProgress(other, 10, none, out _, out int score);
            Assert.Equal(31, score);
            // A blank name falls back to a numbered one, one higher than the index: index 2 gives
            // Card Back 3.
            Assert.Equal("Card Back 3", CardBackProgression.SafeDisplayName(" ", 2));
        }
    }
}
