/*
 * Plays a guest through room flows in the game, while other guests act through real HTTP calls to
 * the server. The guest creates a room with a starting bot and an added one, leaves, joins a
 * private room by code (first with a wrong password, then the right one), and joins a public room
 * from the refreshed browser. xUnit builds a new class instance for each test, so each test starts
 * its own server, and Dispose stops it and releases the HTTP client.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using ShowdownServer;
using Xunit;

namespace Showdown31.Tests
{
    /// <summary>Rooms through the game, with other players as clients of the server stand-in over HTTP.</summary>
    public sealed class RoomTests : IDisposable
    {
        /// <summary>
        /// Started when the class is constructed and stopped in Dispose.
        /// </summary>
        private readonly GameServer _server = TestGame.StartServer();
        private readonly HttpClient _http = new HttpClient();

        [Fact]
        public void GuestCreatesRoomWithBotsLeavesAndJoinsAListedRoom()
        {
            using var game = new TestGame(sharedServer: _server);
            game.Click("ONLINE MULTIPLAYER");
            game.Click("PLAY AS GUEST");
            game.WaitFor("Create Room Art");
            game.Click("Create Room Art");
            game.Type("Room name", "Bot Table");
            game.WaitFor("STARTING BOTS  NO BOTS");
            game.Click("20");
            game.ClickUntil("CREATE", "SEAT 2 - Bot");
            game.Click("TABLE");
            // The table menu's + BOT adds a second bot to the bot already seated.
            game.Click("+ BOT");
            game.WaitFor("2 BOTS");
            game.Click("CLOSE");
            game.Click("LEAVE TABLE");
            game.WaitFor("NO PUBLIC LOBBIES");

            // Another guest creates a private four-seat room with the password "secret"; only its
            // code is used.
            string code = Create(Guest(), "private", "secret", 4).GetProperty("code").GetString();
            game.Type("Enter room code...", code);
            game.Type("Enter password (optional)...", "wrong");
            // The join is retried until the wrong-password message shows, then retried with the
            // right password until the guest is seated.
            game.ClickUntil("Artwork Join Room", "Wrong room password.");
            game.Type("Enter password (optional)...", "secret");
            game.ClickUntil("Artwork Join Room", "SEAT 2 - YOU");
            game.Click("LEAVE TABLE");
            game.WaitFor("NO PUBLIC LOBBIES");

            string other = Guest();
            Create(other, "public", "", 4);
            game.Click("Refresh Browser Hotspot");
            game.WaitFor("Table public");
            // ClickUntil returns the screen text it waited for, which must show the guest in seat
            // 2.
            Assert.Contains("SEAT 2 - YOU", game.ClickUntil("Table public", "LEAVE TABLE"));
        }

        public void Dispose()
        {
            _http.Dispose();
            _server.Stop();
        }

        private string Guest()
        {
            return Call(null, "POST", "/auth/guest", new { }).GetProperty("data").GetProperty("tokens").GetProperty("access_token").GetString();
        }

        private JsonElement Create(string token, string visibility, string password, int maxPlayers)
        {
            // Sends every room setting, with the field names in snake case as the anonymous object
            // spells them.
            return Call(token, "POST", "/rooms/create", new
            {
                name = "Table " + visibility, visibility, password, bot_difficulty = "normal", game_mode = "casual", team_assignment = "random",
                card_back_key = "", max_players = maxPlayers, starting_lives = 5, team_size = 2, allow_spectators = false, show_teammate_cards = false
            }).GetProperty("data");
        }

        private JsonElement Call(string token, string method, string path, object body)
        {
            // Requests go to the loopback address on the server's port, with "/v1" in front of the
            // path.
            var request = new HttpRequestMessage(new HttpMethod(method), "http://127.0.0.1:" + _server.Port + "/v1" + path);
            if (body != null) request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            if (token != null) request.Headers.Add("Authorization", "Bearer " + token);
            // Send and .Result block until the reply arrives. Clone keeps the parsed element apart
            // from the JsonDocument.
            string text = _http.Send(request).Content.ReadAsStringAsync().Result;
            return JsonDocument.Parse(text).RootElement.Clone();
        }
    }
}
