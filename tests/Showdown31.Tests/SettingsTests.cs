/*
 * Two tests boot the game through TestGame and drive it only by clicks and by reading the rendered
 * screen text. The first steps the jukebox both ways and checks that a bot match switches to the
 * game track. The second adds a sound clip while the game runs and checks that RELOAD counts it.
 * It then changes several settings, saves them, restarts on the same data folder and checks that
 * each value came back.
 */
using System;
using System.IO;
using UnityEngine;
using Xunit;

namespace Showdown31.Tests
{
    public sealed class SettingsTests
    {
        [Fact]
        public void JukeboxShowsTheMenuTrackStepsBothWaysAndAMatchPlaysTheGameTrack()
        {
            using var game = new TestGame();
            Assert.Contains("◉ MENU_THEME", game.Screen);
            game.Click("▶");
            Assert.Contains("◉ GAME_THEME", game.Screen);
            // From GAME_THEME, two more steps land on MENU_THEME again, so ▶ wraps after three
            // tracks; ◀ from the first track then wraps back to INTERLUDE.
            game.Click("▶");
            game.Click("▶");
            Assert.Contains("◉ MENU_THEME", game.Screen);
            game.Click("◀");
            Assert.Contains("◉ INTERLUDE", game.Screen);
            game.Click("PLAY WITH BOTS");
            game.Click("START MATCH");
            Assert.Contains("◉ GAME_THEME", game.Screen);
        }

        [Fact]
        public void SettingsAreKeptAcrossARestartAndReloadCountsTheClips()
        {
            // The shipped clips; one more is added while the game runs, to check RELOAD.
            string added = Path.Combine(AppContext.BaseDirectory, "Resources", "Audio", "Sfx", "added_test_clip.wav");
            // The finally block deletes the copied clip even when an assertion fails. A leftover
            // copy would make File.Copy throw on the next run, because it does not overwrite.
            try
            {
                using var game = new TestGame();
                game.Click("SETTINGS");
                Assert.Contains("3 MUSIC TRACK  •  13 SOUND EFFECTS", game.Screen);

                // The new clip is a copy of click.wav under a new name, so the sound effect count
                // goes from 13 to 14 only after RELOAD.
                File.Copy(Path.Combine(AppContext.BaseDirectory, "Resources", "Audio", "Sfx", "click.wav"), added);
                game.Click("RELOAD AUDIO / ART");
                Assert.Contains("3 MUSIC TRACK  •  14 SOUND EFFECTS", game.Screen);

                ScreenDriver.SetSlider("MUSIC VOLUME", 0.3f);
                game.Click("CHANGE");
                game.Click("TOGGLE");
                // The fade label is read before and after the click to prove the click changed it.
                // The later value is checked again after the restart.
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
                // The slider value of 0.3 is shown as 30% after the restart.
                Assert.Matches("MUSIC VOLUME.*30%", screen);
                // The CHANGE and TOGGLE clicks are expected to have left bot turn speed at SLOW
                // and bot scores ON.
                Assert.Matches(@"BOT TURN SPEED\s+SLOW", screen);
                Assert.Matches(@"SHOW BOT SCORES\s+ON\s", screen);
                Assert.Contains(chatFadeAfter, screen);
                Assert.Matches(@"WINDOW MODE.*\]\s+FULLSCREEN\s+\[", screen);
                // Beyond the label, this checks the engine's actual window mode.
                Assert.Equal(FullScreenMode.ExclusiveFullScreen, Screen.fullScreenMode);
            }
            finally
            {
                File.Delete(added);
            }
        }
    }
}
