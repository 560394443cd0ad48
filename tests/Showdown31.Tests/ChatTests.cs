/*
 * Drives the game as a guest hosting a room with one bot seat, then checks chat in both directions
 * and the chat settings. A host line typed with surrounding spaces must show as ": hello from the
 * host", so the leading spaces are gone. A second guest, acting only through GameServer.Handle,
 * sees that line on joining, and its own line reaches the screen. The settings cycles then change
 * box width, log opacity and fade, and fade and opacity must persist across a restart.
 */
using System.Linq;
using System.Text.Json;
using ShowdownServer;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Showdown31.Tests
{
    public sealed class ChatTests
    {
        [Fact]
        public void RoomChatSendsShowsOthersLinesAndTakesItsLookFromTheSettings()
        {
            using var game = new TestGame(withServer: true);
            game.Click("ONLINE MULTIPLAYER");
            game.Click("PLAY AS GUEST");
            game.WaitFor("Create Room Art");
            game.Click("Create Room Art");
            game.Type("Room name", "Chat Table");
            game.WaitFor("STARTING BOTS  NO BOTS");
            // Clicks the screen's button numbered 20; once the room is created, seat 2 must hold a
            // bot.
            game.Click("20");
            game.ClickUntil("CREATE", "SEAT 2 - Bot");

            game.Type("Type a message...", "  hello from the host ");
            game.Click("SEND");
            game.WaitFor(": hello from the host");
            // Single fails unless the server holds exactly one room, so this is the room just
            // created.
            string code = game.Server.Rooms.Keys.Single();
            string other = Call(game.Server, null, "/auth/guest", "{}").GetProperty("data").GetProperty("tokens").GetProperty("access_token").GetString();
            // The join reply must already carry the host's chat line.
            Assert.Contains("hello from the host", Call(game.Server, other, "/rooms/join", "{\"code\":\"" + code + "\"}").GetRawText());
            Call(game.Server, other, "/rooms/chat", "{\"code\":\"" + code + "\",\"text\":\"hi there\"}");
            game.WaitFor(": hi there");

            // Defaults before any setting changes: a 500-wide box and a log background at alpha
            // 0.85.
            var box = Find("Chat Box").GetComponent<RectTransform>();
            var log = Find("Chat Log");
            Assert.Equal(500f, box.rect.width, 2);
            Assert.Equal(0.85f, log.GetComponent<Image>().color.a, 2);
            // Each click advances one setting: size MEDIUM to LARGE (620 wide), opacity 85% to
            // 100%, fade OFF to 5 SEC.
            game.Click("⚙");
            game.Click("CHAT SIZE: MEDIUM");
            game.Click("CHAT OPACITY: 85%");
            game.Click("CHAT FADE: OFF");
            Assert.Contains("CHAT SIZE: LARGE", game.Screen);
            Assert.Equal(620f, box.rect.width, 2);
            Assert.Equal(1f, log.GetComponent<Image>().color.a, 2);
            // Seven seconds of game time passes the five-second fade, so the log's CanvasGroup
            // must reach alpha 0.
            game.Run(7f);
            Assert.Equal(0f, log.GetComponent<CanvasGroup>().alpha);
            // Expanding the chat brings the faded log back to full alpha.
            game.Click("SHOW / EXPAND CHAT");
            Assert.Equal(1f, log.GetComponent<CanvasGroup>().alpha);

            game.Restart();
            game.Click("SETTINGS");
            Assert.Contains("CHAT FADE: 5 SEC", game.Screen);
            Assert.Contains("CHAT OPACITY: 100%", game.Screen);
        }

        private static GameObject Find(string name)
        {
            // Searches every root and all descendants, inactive ones included (the true argument);
            // First throws when no object has the name.
            return EngineHost.RootObjects().SelectMany(root => root.GetComponentsInChildren<Transform>(true)).First(t => t.name == name).gameObject;
        }

        private static JsonElement Call(GameServer server, string token, string path, string body)
        {
            // A null token sends the request unauthenticated, as the guest sign-in needs.
            var reply = server.Handle(new ServerRequest { Method = "POST", Path = path, Body = body, Token = token });
            // Clone gives an element that is independent of the parsed JsonDocument.
            return JsonDocument.Parse(reply.Json).RootElement.Clone();
        }
    }
}
