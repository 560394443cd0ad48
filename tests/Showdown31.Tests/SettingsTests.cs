using System;
using System.IO;
using UnityEngine;
using Xunit;

namespace Showdown31.Tests
{
    public sealed class SettingsTests
    {
        [Fact]
        public void SettingsAreKeptAcrossARestartAndReloadCountsTheClips()
        {
            // A Resources folder of its own, so clips can be added while the game runs.
            string resources = Path.Combine(Path.GetTempPath(), "showdown31-res-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(resources);
            File.Copy(Path.Combine(AppContext.BaseDirectory, "Resources", "ShowdownVisualLibrary.json"), Path.Combine(resources, "ShowdownVisualLibrary.json"));
            EngineHost.ResourcesPath = resources;
            try
            {
                using var game = new TestGame();
                game.Click("SETTINGS");
                Assert.Contains("0 MUSIC TRACK  •  0 SOUND EFFECTS", game.Screen);

                Directory.CreateDirectory(Path.Combine(resources, "Audio", "Music"));
                Directory.CreateDirectory(Path.Combine(resources, "Audio", "Sfx"));
                File.WriteAllText(Path.Combine(resources, "Audio", "Music", "menu_theme.wav"), string.Empty);
                File.WriteAllText(Path.Combine(resources, "Audio", "Sfx", "click.wav"), string.Empty);
                File.WriteAllText(Path.Combine(resources, "Audio", "Sfx", "knock.wav"), string.Empty);
                game.Click("RELOAD AUDIO / ART");
                Assert.Contains("1 MUSIC TRACK  •  2 SOUND EFFECTS", game.Screen);
                Assert.Contains("◉ MENU_THEME", game.Screen);

                ScreenDriver.SetSlider("MUSIC VOLUME", 0.3f);
                game.Click("CHANGE");
                game.Click("TOGGLE");
                string chatFade = ShowdownChatOverlay.FadeSettingLabel;
                game.Click(chatFade);
                string chatFadeAfter = ShowdownChatOverlay.FadeSettingLabel;
                Assert.NotEqual(chatFade, chatFadeAfter);
                game.Click("Next Window Mode");
                game.Click("SAVE SETTINGS");
                Assert.Contains("Settings saved.", game.Screen);

                game.Restart();
                game.Click("SETTINGS");
                string screen = game.Screen;
                Assert.Matches("MUSIC VOLUME.*30%", screen);
                Assert.Matches(@"BOT TURN SPEED\s+SLOW", screen);
                Assert.Matches(@"SHOW BOT SCORES\s+ON\s", screen);
                Assert.Contains(chatFadeAfter, screen);
                Assert.Matches(@"WINDOW MODE.*\]\s+FULLSCREEN\s+\[", screen);
                Assert.Equal(FullScreenMode.ExclusiveFullScreen, Screen.fullScreenMode);
            }
            finally
            {
                EngineHost.ResourcesPath = null;
                Directory.Delete(resources, true);
            }
        }
    }
}
