using System.Collections.Generic;

namespace Showdown31
{
    /// <summary>
    /// The best total of one suit in a hand. With 4 cards held mid-turn the total can pass 31.
    /// </summary>
    public readonly struct HandScore
    {
        public HandScore(int value, CardSuit bestSuit)
        {
            Value = value;
            BestSuit = bestSuit;
        }

        public int Value { get; }
        public CardSuit BestSuit { get; }
        public bool IsThirtyOne => Value == 31;
    }

    public static class HandEvaluator
    {
        /// <summary>
        /// Sums each suit separately (Ace 11, K/Q/J 10, number cards their value) and returns the
        /// highest. Equal suit totals keep the first suit in enum order; an empty hand scores 0.
        /// </summary>
        public static HandScore Evaluate(List<Card> cards)
        {
            int[] totals = new int[4];
            if (cards != null)
            {
                foreach (Card card in cards)
                {
                    totals[(int)card.Suit] += CardValue(card.Rank);
                }
            }

            int best = 0;
            for (int suit = 1; suit < totals.Length; suit++)
            {
                if (totals[suit] > totals[best])
                {
                    best = suit;
                }
            }

            return new HandScore(totals[best], (CardSuit)best);
        }

        internal static int CardValue(CardRank rank)
        {
            switch (rank)
            {
                case CardRank.Ace: return 11;
                case CardRank.King:
                case CardRank.Queen:
                case CardRank.Jack: return 10;
                default: return (int)rank;
            }
        }
    }
}
