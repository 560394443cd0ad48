using System;
using System.Collections.Generic;
using System.Linq;

namespace Showdown31
{
    public enum GamePhase
    {
        Dealing,
        Playing,
        FinalTurns,
        RoundOver,
        MatchOver
    }

    public enum TurnStage
    {
        DrawOrKnock,
        Discard
    }

    public sealed class PlayerState
    {
        internal PlayerState(int id, string name, bool isBot, int lives, int teamId)
        {
            Id = id;
            Name = name;
            IsBot = isBot;
            Lives = lives;
            TeamId = teamId;
        }

        public int Id { get; }
        public string Name { get; }
        public bool IsBot { get; }
        public int Lives { get; internal set; }

        /// <summary>
        /// 0 without teams; teams count from 1.
        /// </summary>
        public int TeamId { get; }

        /// <summary>
        /// The once-per-round card trade with a teammate has been used.
        /// </summary>
        public bool TeamTradeUsed { get; internal set; }

        /// <summary>
        /// The last life is played on honor; losing it eliminates the player.
        /// </summary>
        public bool IsOnHonor => Lives == 1;
        public bool IsEliminated => Lives <= 0;
        public bool IsActive => !IsEliminated;
        public List<Card> Hand { get; } = new List<Card>();
        public HandScore Score => HandEvaluator.Evaluate(Hand);
    }

    public sealed class RoundPlayerResult
    {
        public int PlayerId { get; internal set; }
        public string Name { get; internal set; }
        public int Score { get; internal set; }
        public CardSuit Suit { get; internal set; }
        public IEnumerable<Card> Cards { get; internal set; }
        public bool LostLife { get; internal set; }
        public bool HadThirtyOne { get; internal set; }
    }

    public sealed class RoundResult
    {
        public int RoundNumber { get; internal set; }

        /// <summary>
        /// The players who were active in the round, in seat order.
        /// </summary>
        public List<RoundPlayerResult> Players { get; } = new List<RoundPlayerResult>();

        /// <summary>
        /// -1 when nobody knocked.
        /// </summary>
        public int KnockerId { get; internal set; }
        public ICollection<int> LifeLosers { get; } = new List<int>();

        /// <summary>
        /// The player who made 31 (with teams, their team), or the highest totals that lost no life.
        /// </summary>
        public ICollection<int> Winners { get; } = new List<int>();
        public bool EndedByThirtyOne { get; internal set; }
    }

    /// <summary>
    /// The rules of 31, played offline and by the online server. Player ids are seat indexes in the
    /// order players were added. Each round: the dealer deals 3 cards to every active player and
    /// turns one card face up; play starts left of the dealer. A turn is a knock, or a draw (deck or
    /// face-up card) followed by a discard. Finishing a turn with 31 ends the round and every other
    /// active player loses a life. After a knock every other active player gets one final turn,
    /// then the lowest total loses a life (ties all lose). With teams, a 31 costs every player
    /// outside the maker's team a life, and after a knock every member of the team with the lowest
    /// combined total loses one; once a round, the player to discard may swap a card with a
    /// teammate. Illegal moves throw InvalidOperationException with a message for the player.
    /// </summary>
    public sealed class GameEngine
    {
        private const int NoPlayer = -1;

        private readonly Random _random;
        private readonly List<Card> _stock = new List<Card>();
        private readonly List<Card> _discardPile = new List<Card>();
        private int _knockerId = NoPlayer;

        public GameEngine(int seed)
        {
            _random = new Random(seed);
        }

        public GamePhase Phase { get; private set; } = GamePhase.Dealing;
        public TurnStage Stage { get; private set; } = TurnStage.DrawOrKnock;
        public PlayerState Dealer { get; private set; }
        public PlayerState CurrentPlayer { get; private set; }
        public PlayerState MatchWinner { get; private set; }
        public List<PlayerState> Players { get; } = new List<PlayerState>();

        /// <summary>
        /// 0 before the first deal, then one more per deal.
        /// </summary>
        public int RoundNumber { get; private set; }
        public int StockCount => _stock.Count;
        public Card? FaceUpCard => _discardPile.Count == 0 ? (Card?)null : _discardPile[_discardPile.Count - 1];

        /// <summary>
        /// The latest resolved round; it stays until the next round resolves.
        /// </summary>
        public RoundResult LastRoundResult { get; private set; }

        public void AddPlayer(string name, bool isBot, int lives, int teamId = 0)
        {
            if (Dealer != null)
            {
                throw new InvalidOperationException("Players can only join before the match starts.");
            }

            Players.Add(new PlayerState(Players.Count, name, isBot, lives, teamId));
        }

        /// <summary>
        /// Picks a random dealer and waits for the first deal.
        /// </summary>
        public void BeginMatch()
        {
            if (Players.Count(player => player.IsActive) < 2)
            {
                throw new InvalidOperationException("A match needs at least 2 players.");
            }

            Phase = GamePhase.Dealing;
            Dealer = Players[_random.Next(Players.Count)];
        }

        public void DealRound(int dealerId)
        {
            if (Phase != GamePhase.Dealing && Phase != GamePhase.RoundOver)
            {
                throw new InvalidOperationException("Cards can only be dealt between rounds.");
            }

            if (Dealer == null || Dealer.Id != dealerId)
            {
                throw new InvalidOperationException("Only the dealer can deal.");
            }

            _stock.Clear();
            _discardPile.Clear();
            foreach (CardSuit suit in Enum.GetValues(typeof(CardSuit)))
            {
                foreach (CardRank rank in Enum.GetValues(typeof(CardRank)))
                {
                    _stock.Add(new Card(rank, suit));
                }
            }

            for (int index = _stock.Count - 1; index > 0; index--)
            {
                int swap = _random.Next(index + 1);
                Card held = _stock[index];
                _stock[index] = _stock[swap];
                _stock[swap] = held;
            }

            foreach (PlayerState player in Players)
            {
                player.Hand.Clear();
                player.TeamTradeUsed = false;
            }

            PlayerState first = NextActive(Dealer);
            for (int cardRound = 0; cardRound < 3; cardRound++)
            {
                PlayerState player = first;
                do
                {
                    player.Hand.Add(TakeTopOfStock());
                    player = NextActive(player);
                }
                while (player != first);
            }

            _discardPile.Add(TakeTopOfStock());
            RoundNumber++;
            _knockerId = NoPlayer;
            Phase = GamePhase.Playing;
            Stage = TurnStage.DrawOrKnock;
            CurrentPlayer = first;
        }

        /// <summary>
        /// When the deck runs out, the discard pile below the face-up card is shuffled into it.
        /// </summary>
        public Card DrawStock(int playerId)
        {
            PlayerState player = RequireTurn(playerId, TurnStage.DrawOrKnock);
            if (_stock.Count == 0 && _discardPile.Count > 1)
            {
                Card faceUp = _discardPile[_discardPile.Count - 1];
                _discardPile.RemoveAt(_discardPile.Count - 1);
                _stock.AddRange(_discardPile.OrderBy(card => _random.Next()));
                _discardPile.Clear();
                _discardPile.Add(faceUp);
            }

            if (_stock.Count == 0)
            {
                throw new InvalidOperationException("The deck is empty.");
            }

            Card card = TakeTopOfStock();
            player.Hand.Add(card);
            Stage = TurnStage.Discard;
            return card;
        }

        public Card DrawDiscard(int playerId)
        {
            PlayerState player = RequireTurn(playerId, TurnStage.DrawOrKnock);
            if (_discardPile.Count == 0)
            {
                throw new InvalidOperationException("There is no face-up card to take.");
            }

            Card card = _discardPile[_discardPile.Count - 1];
            _discardPile.RemoveAt(_discardPile.Count - 1);
            player.Hand.Add(card);
            Stage = TurnStage.Discard;
            return card;
        }

        /// <summary>
        /// Ends the turn. A hand of 31 ends the round; so does the last final turn after a knock.
        /// </summary>
        public void Discard(int playerId, Card card)
        {
            PlayerState player = RequireTurn(playerId, TurnStage.Discard);
            if (!player.Hand.Remove(card))
            {
                throw new InvalidOperationException("That card is not in your hand.");
            }

            _discardPile.Add(card);
            if (player.Score.IsThirtyOne)
            {
                EndRound(player);
                return;
            }

            PlayerState next = NextActive(player);
            if (Phase == GamePhase.FinalTurns && next.Id == _knockerId)
            {
                EndRound(null);
                return;
            }

            CurrentPlayer = next;
            Stage = TurnStage.DrawOrKnock;
        }

        /// <summary>
        /// Takes the place of a draw: every other active player then gets one final turn.
        /// </summary>
        public void Knock(int playerId)
        {
            PlayerState player = RequireTurn(playerId, TurnStage.DrawOrKnock);
            if (Phase == GamePhase.FinalTurns)
            {
                throw new InvalidOperationException("Someone has already knocked this round.");
            }

            if (player.Score.IsThirtyOne)
            {
                throw new InvalidOperationException("You hold 31. Draw and discard to claim it.");
            }

            _knockerId = player.Id;
            Phase = GamePhase.FinalTurns;
            CurrentPlayer = NextActive(player);
            Stage = TurnStage.DrawOrKnock;
        }

        /// <summary>
        /// In the discard stage, swaps one of the player's cards with the card at the given index
        /// of an active teammate's hand. Once per player and round.
        /// </summary>
        public void TradeWithTeammate(int playerId, Card card, int teammateId, int teammateCardIndex)
        {
            PlayerState player = RequireTurn(playerId, TurnStage.Discard);
            if (player.TeamTradeUsed)
            {
                throw new InvalidOperationException("You already traded with a teammate this round.");
            }

            PlayerState teammate = teammateId >= 0 && teammateId < Players.Count ? Players[teammateId] : null;
            if (teammate == null || teammate == player || player.TeamId <= 0 || teammate.TeamId != player.TeamId || !teammate.IsActive)
            {
                throw new InvalidOperationException("Choose an active teammate.");
            }

            int own = player.Hand.IndexOf(card);
            if (own < 0)
            {
                throw new InvalidOperationException("That card is not in your hand.");
            }

            if (teammateCardIndex < 0 || teammateCardIndex >= teammate.Hand.Count)
            {
                throw new InvalidOperationException("Choose one of your teammate's cards.");
            }

            player.Hand[own] = teammate.Hand[teammateCardIndex];
            teammate.Hand[teammateCardIndex] = card;
            player.TeamTradeUsed = true;
        }

        private PlayerState RequireTurn(int playerId, TurnStage stage)
        {
            if (Phase != GamePhase.Playing && Phase != GamePhase.FinalTurns)
            {
                throw new InvalidOperationException("No round is being played.");
            }

            if (CurrentPlayer == null || CurrentPlayer.Id != playerId)
            {
                throw new InvalidOperationException("It is not your turn.");
            }

            if (Stage != stage)
            {
                throw new InvalidOperationException(stage == TurnStage.Discard
                    ? "Draw a card before discarding."
                    : "You already drew this turn. Discard a card.");
            }

            return CurrentPlayer;
        }

        private Card TakeTopOfStock()
        {
            Card card = _stock[_stock.Count - 1];
            _stock.RemoveAt(_stock.Count - 1);
            return card;
        }

        /// <summary>
        /// The next active player clockwise (by seat) after the given one.
        /// </summary>
        private PlayerState NextActive(PlayerState from)
        {
            for (int step = 1; step <= Players.Count; step++)
            {
                PlayerState player = Players[(from.Id + step) % Players.Count];
                if (player.IsActive)
                {
                    return player;
                }
            }

            return from;
        }

        private void EndRound(PlayerState thirtyOne)
        {
            List<PlayerState> active = Players.Where(player => player.IsActive).ToList();
            RoundResult result = new RoundResult
            {
                RoundNumber = RoundNumber,
                KnockerId = _knockerId,
                EndedByThirtyOne = thirtyOne != null
            };

            bool teams = active.Any(player => player.TeamId > 0);
            if (thirtyOne != null)
            {
                foreach (PlayerState player in active)
                {
                    bool sameSide = player == thirtyOne || (teams && player.TeamId == thirtyOne.TeamId);
                    (sameSide ? result.Winners : result.LifeLosers).Add(player.Id);
                }
            }
            else
            {
                // Each player counts their own total, or with teams their team's combined total.
                Dictionary<int, int> teamTotals = active.GroupBy(player => player.TeamId).ToDictionary(team => team.Key, team => team.Sum(player => player.Score.Value));
                Func<PlayerState, int> total = player => teams ? teamTotals[player.TeamId] : player.Score.Value;
                int lowest = active.Min(total);
                int highest = active.Max(total);
                foreach (PlayerState player in active)
                {
                    int value = total(player);
                    if (value == lowest)
                    {
                        result.LifeLosers.Add(player.Id);
                    }
                    else if (value == highest)
                    {
                        result.Winners.Add(player.Id);
                    }
                }
            }

            foreach (PlayerState player in active)
            {
                HandScore score = player.Score;
                bool lostLife = result.LifeLosers.Contains(player.Id);
                result.Players.Add(new RoundPlayerResult
                {
                    PlayerId = player.Id,
                    Name = player.Name,
                    Score = score.Value,
                    Suit = score.BestSuit,
                    Cards = player.Hand.ToList(),
                    LostLife = lostLife,
                    HadThirtyOne = score.IsThirtyOne
                });

                if (lostLife)
                {
                    player.Lives--;
                }
            }

            LastRoundResult = result;
            CurrentPlayer = null;
            Stage = TurnStage.DrawOrKnock;

            List<PlayerState> remaining = Players.Where(player => player.IsActive).ToList();
            if (remaining.Count <= 1 || (teams && remaining.Select(player => player.TeamId).Distinct().Count() == 1))
            {
                // Nobody wins when the last players are eliminated together. A team that wins
                // with several players left has no single winner.
                Phase = GamePhase.MatchOver;
                MatchWinner = remaining.Count == 1 ? remaining[0] : null;
                return;
            }

            Phase = GamePhase.RoundOver;
            Dealer = NextActive(Dealer);
        }
    }
}
