/*
 * The game starts on the main menu, the HOW TO PLAY screen replaces the menu with the rules, and
 * Escape returns to the menu.
 */
using Xunit;

namespace Showdown31.Tests
{
    public sealed class StartTests
    {
        [Fact]
        public void GameStartsOnMainMenuAndShowsRules()
        {
            using var game = new TestGame();
            string menu = game.Screen;
            Assert.Contains("PLAY WITH BOTS", menu);
            Assert.Contains("ONLINE MULTIPLAYER", menu);

            game.Click("HOW TO PLAY");
            Assert.Contains("Build the highest total using cards from one suit", game.Screen);
            Assert.DoesNotContain("PLAY WITH BOTS", game.Screen);

            game.Key("Escape");
            Assert.Contains("PLAY WITH BOTS", game.Screen);
        }
    }
}
