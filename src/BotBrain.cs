using System;
using System.Collections.Generic;

namespace Showdown31
{
    /// <summary>
    /// Consecutive values: the lobby steps through them by adding or subtracting 1.
    /// </summary>
    public enum BotDifficulty
    {
        Easy,
        Normal,
        Hard
    }

    /// <summary>
    /// Offline bot choices. EASY accepts smaller improvements and knocks earlier, NORMAL is in
    /// between, HARD requires stronger improvements and waits for a higher hand before knocking.
    /// </summary>
    public static class BotBrain
    {
        /// <summary>
        /// A 31 is never knocked; it is played out by drawing and discarding. Each opponent past
        /// the first, up to two, lowers the bar by 1, since more hands make it less likely that
        /// the knocker holds the lowest.
        /// </summary>
        public static bool ShouldKnock(List<Card> hand, int activePlayers, BotDifficulty difficulty)
        {
            HandScore score = HandEvaluator.Evaluate(hand);
            if (score.IsThirtyOne)
            {
                return false;
            }

            int threshold = difficulty == BotDifficulty.Easy ? 22 : difficulty == BotDifficulty.Hard ? 27 : 25;
            threshold -= Math.Min(2, Math.Max(0, activePlayers - 2));
            return score.Value >= threshold;
        }

        /// <summary>
        /// Takes the face-up card when it makes 31, or when keeping it raises the best total by at
        /// least the difficulty's minimum gain (1, 3 or 5).
        /// </summary>
        public static bool ShouldTakeDiscard(List<Card> hand, Card faceUp, BotDifficulty difficulty)
        {
            int current = HandEvaluator.Evaluate(hand).Value;
            List<Card> withFaceUp = new List<Card>(hand) { faceUp };
            int best = HandEvaluator.Evaluate(Without(withFaceUp, ChooseDiscard(withFaceUp, true, faceUp, difficulty))).Value;
            int minimumGain = difficulty == BotDifficulty.Easy ? 1 : difficulty == BotDifficulty.Hard ? 5 : 3;
            return best == 31 || best - current >= minimumGain;
        }

        /// <summary>
        /// Discards the card whose loss leaves the highest total, the lowest card on a tie. A card
        /// just taken from the discard pile is kept, since it was taken to be used.
        /// </summary>
        public static Card ChooseDiscard(List<Card> hand, bool tookDiscard, Card drawn, BotDifficulty difficulty)
        {
            Card choice = drawn;
            int bestRemaining = -1;
            foreach (Card card in hand)
            {
                if (tookDiscard && card == drawn)
                {
                    continue;
                }

                int remaining = HandEvaluator.Evaluate(Without(hand, card)).Value;
                if (remaining > bestRemaining ||
                    (remaining == bestRemaining && HandEvaluator.CardValue(card.Rank) < HandEvaluator.CardValue(choice.Rank)))
                {
                    bestRemaining = remaining;
                    choice = card;
                }
            }

            return choice;
        }

        private static List<Card> Without(List<Card> hand, Card card)
        {
            List<Card> rest = new List<Card>(hand);
            rest.Remove(card);
            return rest;
        }
    }
}
