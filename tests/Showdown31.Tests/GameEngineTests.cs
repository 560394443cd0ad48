/*
 * Checks the rules of 31 through GameEngine, HandEvaluator and BotBrain: hand scoring, a held 31
 * ending the round, knocking and final turns, lives, honor and elimination, turn order and
 * rejected moves, team outcomes, and bot choices. C parses card tokens through OnlineCardCodec.
 * NewMatch seats players and calls BeginMatch, which must come before any DealRound. DealWhere
 * searches seeds for a first deal that meets a predicate, and DrawAndDiscardDrawn plays a turn
 * that leaves the hand unchanged, so hand scores fixed at the deal still hold when the round ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Showdown31.Tests
{
    /// <summary>
    /// The rules of 31 (offline, and with teams as the server plays them), through GameEngine.
    /// </summary>
    public class GameEngineTests
    {
        private static Card C(string token)
        {
            // The token is the assert message, so a failed parse names the bad token.
            Assert.True(OnlineCardCodec.TryParse(token, out Card card), token);
            return card;
        }

        private static List<Card> Hand(params string[] tokens)
        {
            return tokens.Select(C).ToList();
        }

        /// <summary>
        /// With teams, seats alternate between team 1 and team 2.
        /// </summary>
        private static GameEngine NewMatch(int seed, int players, int lives, bool teams = false)
        {
            GameEngine engine = new GameEngine(seed);
            for (int id = 0; id < players; id++)
            {
                // Only player 0 passes false as the second argument. Each player gets the same
                // lives. With teams, ids 0 to 3 get teams 1, 2, 1, 2; without teams every player
                // gets team 0.
                engine.AddPlayer("P" + id, id > 0, lives, teams ? id % 2 + 1 : 0);
            }

            engine.BeginMatch();
            return engine;
        }

        /// <summary>
        /// The first seed whose first deal matches; the search keeps the tests independent of how
        /// the engine shuffles.
        /// </summary>
        private static GameEngine DealWhere(int players, Func<GameEngine, bool> wanted, int lives = 3, bool teams = false)
        {
            // Every seed builds a fresh match and deals once. If none of the 200000 seeds meets
            // the predicate, the helper throws rather than return an engine.
            for (int seed = 0; seed < 200000; seed++)
            {
                GameEngine engine = NewMatch(seed, players, lives, teams);
                // DealRound takes the dealer's own id; the turn-order test shows any other id
                // throws.
                engine.DealRound(engine.Dealer.Id);
                if (wanted(engine))
                {
                    return engine;
                }
            }

            throw new InvalidOperationException("No seed deals the wanted hands.");
        }

        /// <summary>
        /// A final turn that leaves the hand as dealt.
        /// </summary>
        private static void DrawAndDiscardDrawn(GameEngine engine)
        {
            int id = engine.CurrentPlayer.Id;
            // The card just drawn from the stock is the one discarded, so the hand's score is the
            // same as dealt and the turn passes on.
            engine.Discard(id, engine.DrawStock(id));
        }

        [Fact]
        public void Scoring_TakesBestSingleSuit_AndFourCardsCanPassThirtyOne()
        {
            // Ace counts 11 and king 10, so hearts give 21 and beat the clubs' 9.
            HandScore mixed = HandEvaluator.Evaluate(Hand("AH", "KH", "9C"));
            Assert.Equal(21, mixed.Value);
            Assert.Equal(CardSuit.Hearts, mixed.BestSuit);
            // Clubs give 10 + 2 = 12, beating the lone 9 of diamonds.
            Assert.Equal(12, HandEvaluator.Evaluate(Hand("10C", "2C", "9D")).Value);
            // Three sevens in three suits score only 7; matching ranks add nothing.
            Assert.Equal(7, HandEvaluator.Evaluate(Hand("7D", "7C", "7H")).Value);
            Assert.True(HandEvaluator.Evaluate(Hand("AS", "QS", "JS")).IsThirtyOne);
            // Four spades sum 11 + 10 + 10 + 10 = 41, so Value has no cap at 31.
            Assert.Equal(41, HandEvaluator.Evaluate(Hand("AS", "KS", "QS", "JS")).Value);
            Assert.Equal(0, HandEvaluator.Evaluate(new List<Card>()).Value);
        }

        [Fact]
        public void ThirtyOne_CannotBeKnocked_AndEndsTheRoundWhenTheTurnEnds()
        {
            // The first player to act already holds 31.
            GameEngine engine = DealWhere(4, dealt => dealt.CurrentPlayer.Score.IsThirtyOne);
            PlayerState maker = engine.CurrentPlayer;
            int dealer = engine.Dealer.Id;

            // Knocking on a held 31 throws. Ending that player's turn with a draw and discard then
            // closes the round at once.
            Assert.Throws<InvalidOperationException>(() => engine.Knock(maker.Id));
            DrawAndDiscardDrawn(engine);

            RoundResult result = engine.LastRoundResult;
            Assert.True(result.EndedByThirtyOne);
            Assert.Equal(1, result.RoundNumber);
            Assert.Equal(new[] { maker.Id }, result.Winners);
            Assert.True(result.Players.Single(player => player.PlayerId == maker.Id).HadThirtyOne);
            foreach (PlayerState player in engine.Players)
            {
                bool other = player != maker;
                Assert.Equal(other, result.LifeLosers.Contains(player.Id));
                // Every player but the maker drops from 3 lives to 2; the maker keeps 3.
                Assert.Equal(other ? 2 : 3, player.Lives);
            }

            Assert.Equal(GamePhase.RoundOver, engine.Phase);
            Assert.Null(engine.CurrentPlayer);
            // The deal passes one seat on: with dealer 3 of 4, the next dealer is 0.
            Assert.Equal((dealer + 1) % 4, engine.Dealer.Id);
        }

        [Fact]
        public void Knock_GivesEveryOtherPlayerOneFinalTurn_ThenTiedLowestAllLose()
        {
            // Wants a deal with no 31 and exactly two players tied on the lowest score.
            GameEngine engine = DealWhere(4, dealt =>
            {
                List<int> scores = dealt.Players.Select(player => player.Score.Value).ToList();
                return !scores.Contains(31) && scores.Count(score => score == scores.Min()) == 2;
            });
            int knocker = engine.CurrentPlayer.Id;
            int lowest = engine.Players.Min(player => player.Score.Value);
            // The losers are fixed from the dealt scores; the unchanged-hand turns keep them
            // lowest at round end.
            int[] expectedLosers = engine.Players.Where(player => player.Score.Value == lowest).Select(player => player.Id).ToArray();

            engine.Knock(knocker);
            Assert.Equal(GamePhase.FinalTurns, engine.Phase);
            List<int> finalTurns = new List<int>();
            while (engine.Phase == GamePhase.FinalTurns)
            {
                finalTurns.Add(engine.CurrentPlayer.Id);
                DrawAndDiscardDrawn(engine);
            }

            // For knocker 2 of 4, the final turns go 3, 0, 1, and the knocker gets none.
            Assert.Equal(Enumerable.Range(1, 3).Select(step => (knocker + step) % 4), finalTurns);
            Assert.Equal(GamePhase.RoundOver, engine.Phase);
            RoundResult result = engine.LastRoundResult;
            Assert.False(result.EndedByThirtyOne);
            Assert.Equal(knocker, result.KnockerId);
            // Both tied players lose a life; the ids are sorted so the comparison ignores order.
            Assert.Equal(expectedLosers, result.LifeLosers.OrderBy(id => id));
            Assert.All(engine.Players, player => Assert.Equal(expectedLosers.Contains(player.Id) ? 2 : 3, player.Lives));
        }

        [Fact]
        public void LastLifeIsHonor_LosingItEliminates_AndTheLastPlayerLeftWinsTheMatch()
        {
            // Seed 1, three players and two lives; the loop plays rounds until the match ends.
            GameEngine engine = NewMatch(1, 3, 2);
            while (engine.Phase != GamePhase.MatchOver)
            {
                Dictionary<int, int> livesBefore = engine.Players.ToDictionary(player => player.Id, player => player.Lives);
                engine.DealRound(engine.Dealer.Id);
                // Players without lives are dealt no cards.
                Assert.All(engine.Players, player => Assert.Equal(player.IsActive ? 3 : 0, player.Hand.Count));

                engine.Knock(engine.CurrentPlayer.Id);
                while (engine.Phase == GamePhase.FinalTurns)
                {
                    Assert.True(engine.CurrentPlayer.IsActive);
                    DrawAndDiscardDrawn(engine);
                }

                RoundResult result = engine.LastRoundResult;
                // The round result lists only the players who had lives when it began.
                Assert.Equal(livesBefore.Count(pair => pair.Value > 0), result.Players.Count);
                foreach (PlayerState player in engine.Players)
                {
                    int expected = livesBefore[player.Id] - (result.LifeLosers.Contains(player.Id) ? 1 : 0);
                    Assert.Equal(expected, player.Lives);
                    // Honor is exactly one life left; zero or fewer means eliminated and not
                    // active.
                    Assert.Equal(expected == 1, player.IsOnHonor);
                    Assert.Equal(expected <= 0, player.IsEliminated);
                    Assert.Equal(expected > 0, player.IsActive);
                }

                // Fails if the match has not ended by round 20, so the loop cannot run forever.
                Assert.True(engine.RoundNumber < 20);
            }

            // At most one player is left, and none if the last players lose together; MatchWinner
            // is then null through SingleOrDefault.
            Assert.True(engine.Players.Count(player => player.IsActive) <= 1);
            Assert.Equal(engine.Players.SingleOrDefault(player => player.IsActive), engine.MatchWinner);
            Assert.Throws<InvalidOperationException>(() => engine.DealRound(engine.Dealer.Id));
        }

        [Fact]
        public void TurnsGoLeftOfTheDealer_AndIllegalMovesThrowAndChangeNothing()
        {
            GameEngine engine = NewMatch(3, 3, 3);
            int dealer = engine.Dealer.Id;
            // Only the dealer may deal, and a second deal in the same round throws.
            Assert.Throws<InvalidOperationException>(() => engine.DealRound((dealer + 1) % 3));
            engine.DealRound(dealer);
            Assert.Throws<InvalidOperationException>(() => engine.DealRound(dealer));
            Assert.Equal((dealer + 1) % 3, engine.CurrentPlayer.Id);
            Assert.All(engine.Players, player => Assert.Equal(3, player.Hand.Count));
            // 52 cards minus 3 × 3 dealt, minus the one face-up card, leaves 42.
            Assert.Equal(52 - 9 - 1, engine.StockCount);

            int current = engine.CurrentPlayer.Id;
            int other = (current + 1) % 3;
            Assert.Throws<InvalidOperationException>(() => engine.DrawStock(other));
            Assert.Throws<InvalidOperationException>(() => engine.Knock(other));
            // Discarding before drawing is rejected.
            Assert.Throws<InvalidOperationException>(() => engine.Discard(current, engine.CurrentPlayer.Hand[0]));

            Card faceUp = engine.FaceUpCard.Value;
            // Taking the face-up card returns it and leaves no face-up card.
            Assert.Equal(faceUp, engine.DrawDiscard(current));
            Assert.Null(engine.FaceUpCard);
            int stock = engine.StockCount;
            // In the discard stage, drawing, knocking and discarding a card from another hand all
            // throw; the hand stays at 4 cards and the stock count does not move.
            Assert.Throws<InvalidOperationException>(() => engine.DrawStock(current));
            Assert.Throws<InvalidOperationException>(() => engine.DrawDiscard(current));
            Assert.Throws<InvalidOperationException>(() => engine.Knock(current));
            Assert.Throws<InvalidOperationException>(() => engine.Discard(current, engine.Players[other].Hand[0]));
            Assert.Equal(4, engine.CurrentPlayer.Hand.Count);
            Assert.Equal(stock, engine.StockCount);
            Assert.Equal(TurnStage.Discard, engine.Stage);
            Card discard = engine.CurrentPlayer.Hand[0];
            engine.Discard(current, discard);
            // The discarded card becomes the new face-up card.
            Assert.Equal(discard, engine.FaceUpCard);

            Assert.Equal(other, engine.CurrentPlayer.Id);
            engine.Knock(other);
            // A second knock in the same round throws, and its message must not be blank.
            Exception second = Assert.Throws<InvalidOperationException>(() => engine.Knock(engine.CurrentPlayer.Id));
            Assert.False(string.IsNullOrWhiteSpace(second.Message));
            Assert.Equal(GamePhase.FinalTurns, engine.Phase);
        }

        [Fact]
        public void Teams_ThirtyOneSparesTheTeammate_AndAfterAKnockTheLowestTeamLosesTheMatch()
        {
            // With teams, a 31 costs only the other team a life: the maker's team stays at 3 and
            // the others drop to 2.
            GameEngine thirtyOne = DealWhere(4, dealt => dealt.CurrentPlayer.Score.IsThirtyOne, teams: true);
            int maker = thirtyOne.CurrentPlayer.Id;
            DrawAndDiscardDrawn(thirtyOne);
            Assert.All(thirtyOne.Players, player =>
                Assert.Equal(player.TeamId == thirtyOne.Players[maker].TeamId ? 3 : 2, player.Lives));

            // Wants no 31 and team 1's summed score below team 2's; with one life each, one
            // knocked round decides the match.
            GameEngine knocked = DealWhere(4, dealt =>
                dealt.Players.All(player => !player.Score.IsThirtyOne) &&
                dealt.Players.Where(player => player.TeamId == 1).Sum(player => player.Score.Value) <
                dealt.Players.Where(player => player.TeamId == 2).Sum(player => player.Score.Value), lives: 1, teams: true);
            knocked.Knock(knocked.CurrentPlayer.Id);
            while (knocked.Phase == GamePhase.FinalTurns)
            {
                DrawAndDiscardDrawn(knocked);
            }

            // Team 1 is out and team 2 stays active, yet the engine names no single MatchWinner.
            Assert.Equal(GamePhase.MatchOver, knocked.Phase);
            Assert.All(knocked.Players, player => Assert.Equal(player.TeamId == 2, player.IsActive));
            Assert.Null(knocked.MatchWinner);
        }

        [Fact]
        public void Bots_EasyKnocksAndTakesEarlierThanHard_AndKeepATakenDiscard()
        {
            // KH QH 3H scores 23: Easy knocks on it and Hard does not. The 31 of AS KS QS is never
            // knocked, even by Easy.
            List<Card> fair = Hand("KH", "QH", "3H");
            Assert.True(BotBrain.ShouldKnock(fair, 2, BotDifficulty.Easy));
            Assert.False(BotBrain.ShouldKnock(fair, 2, BotDifficulty.Hard));
            Assert.False(BotBrain.ShouldKnock(Hand("AS", "KS", "QS"), 2, BotDifficulty.Easy));

            // Hearts stand at 20. The 2H would make 22, enough for Easy but not for Hard, while
            // the AH would make 31, which Hard takes.
            List<Card> hand = Hand("KH", "QH", "3C");
            Assert.True(BotBrain.ShouldTakeDiscard(hand, C("2H"), BotDifficulty.Easy));
            Assert.False(BotBrain.ShouldTakeDiscard(hand, C("2H"), BotDifficulty.Hard));
            Assert.True(BotBrain.ShouldTakeDiscard(hand, C("AH"), BotDifficulty.Hard));

            List<Card> held = Hand("KH", "QH", "3C", "2D");
            // With 2D just drawn and the flag false, the drawn 2D goes straight back.
            Assert.Equal(C("2D"), BotBrain.ChooseDiscard(held, false, C("2D"), BotDifficulty.Normal));
            // With the flag true, the 2D is kept and the 3C, outside the hearts, is thrown
            // instead.
            Assert.Equal(C("3C"), BotBrain.ChooseDiscard(held, true, C("2D"), BotDifficulty.Normal));
        }
    }
}
