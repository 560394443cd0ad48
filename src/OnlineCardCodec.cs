/*
 * Converts cards to and from the server's text tokens. TryParse trims and upper-cases the input,
 * reads the last character as the suit and the rest as the rank, and reports failure by returning
 * false instead of throwing. ToToken writes the same form back, so " 10h " comes back as "10H".
 */
namespace Showdown31
{
    /// <summary>
    /// Cards as the server sends them: the rank ("A", "2".."10", "J", "Q", "K") followed by the
    /// suit letter ("C", "D", "H", "S"), e.g. "10H" or "QS".
    /// </summary>
    public static class OnlineCardCodec
    {
        /// <summary>
        /// False for null, blank or unknown tokens. Case and surrounding spaces are ignored.
        /// </summary>
        public static bool TryParse(string token, out Card card)
        {
            card = default;
            string value = token?.Trim().ToUpperInvariant();
            // A token needs at least one rank character before the suit letter, so a lone "H"
            // fails here instead of leaving an empty rank.
            if (string.IsNullOrEmpty(value) || value.Length < 2)
            {
                return false;
            }

            CardSuit suit;
            switch (value[value.Length - 1])
            {
                case 'C': suit = CardSuit.Clubs; break;
                case 'D': suit = CardSuit.Diamonds; break;
                case 'H': suit = CardSuit.Hearts; break;
                case 'S': suit = CardSuit.Spades; break;
                default: return false;
            }

            CardRank rank;
            string rankToken = value.Substring(0, value.Length - 1);
            switch (rankToken)
            {
                case "A": rank = CardRank.Ace; break;
                case "J": rank = CardRank.Jack; break;
                case "Q": rank = CardRank.Queen; break;
                case "K": rank = CardRank.King; break;
                default:
                    // NumberStyles.None accepts digits only, so signs and spaces fail. The 2 to 10
                    // range rejects "1H" and "11H", because aces and face cards must use their
                    // letters.
                    if (!int.TryParse(rankToken, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int number) || number < 2 || number > 10)
                    {
                        return false;
                    }
                    rank = (CardRank)number;
                    break;
            }

            card = new Card(rank, suit);
            return true;
        }

        public static string ToToken(Card card)
        {
            string rank;
            switch (card.Rank)
            {
                case CardRank.Ace: rank = "A"; break;
                case CardRank.Jack: rank = "J"; break;
                case CardRank.Queen: rank = "Q"; break;
                case CardRank.King: rank = "K"; break;
                default: rank = ((int)card.Rank).ToString(System.Globalization.CultureInfo.InvariantCulture); break;
            }

            // The suit indexes "CDHS" in enum order, which matches the letters TryParse accepts;
            // for example, the Queen of Spades gives "Q" plus 'S', which is "QS".
            return rank + "CDHS"[(int)card.Suit];
        }
    }
}
