using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using ShowdownServer;
using Xunit;

namespace Showdown31.Tests
{
    /// <summary>The room rules, through HTTP against the server stand-in.</summary>
    public sealed class RoomTests : IDisposable
    {
        private readonly GameServer _server = TestGame.StartServer();
        private readonly HttpClient _http = new HttpClient();

        [Fact]
        public void CodesPasswordsAndFullRooms()
        {
            string host = Guest(), second = Guest(), third = Guest();
            string code = Create(host, "private", "secret", 2).GetProperty("code").GetString();
            Assert.Matches("^[A-Z2-9]{6}$", code);
            Assert.Empty(Call(second, "GET", "/rooms", null).GetProperty("data").GetProperty("rooms").EnumerateArray());

            AssertFails(Call(second, "POST", "/rooms/join", new { code, password = "wrong" }), "invalid_room_password");
            AssertFails(Call(second, "POST", "/rooms/join", new { code = "ZZZZZZ", password = "secret" }), "room_not_found");
            var joined = Call(second, "POST", "/rooms/join", new { code = code.ToLowerInvariant(), password = "secret" }).GetProperty("data");
            Assert.Equal(1, Me(joined).GetProperty("seat_index").GetInt32());
            Assert.False(joined.GetProperty("is_host").GetBoolean());
            AssertFails(Call(third, "POST", "/rooms/join", new { code, password = "secret" }), "room_full");

            Create(third, "public", "", 4);
            var listed = Call(host, "GET", "/rooms", null).GetProperty("data").GetProperty("rooms").EnumerateArray().Single();
            Assert.Equal(1, listed.GetProperty("player_count").GetInt32());
            Assert.False(listed.GetProperty("password_required").GetBoolean());
        }

        [Fact]
        public void HostRightsReadyStartAndLeave()
        {
            string host = Guest(), guest = Guest();
            string code = Create(host, "public", "", 4).GetProperty("code").GetString();
            Call(guest, "POST", "/rooms/join", new { code, password = "" });

            AssertFails(Call(guest, "POST", "/rooms/bots/add", new { code }), "not_host");
            AssertFails(Call(guest, "POST", "/rooms/start", new { code, force = true }), "not_host");
            var withBot = Call(host, "POST", "/rooms/bots/add", new { code }).GetProperty("data");
            string botId = withBot.GetProperty("members").EnumerateArray().Single(m => m.GetProperty("is_bot").GetBoolean()).GetProperty("member_id").GetString();
            AssertFails(Call(guest, "POST", "/rooms/seat", new { code, seat_index = 0 }), "seat_taken");
            Call(guest, "POST", "/rooms/seat", new { code, seat_index = 2 });
            Call(host, "POST", "/rooms/bots/remove", new { code, member_id = botId });

            Call(host, "POST", "/rooms/ready", new { code, ready = true });
            AssertFails(Call(host, "POST", "/rooms/start", new { code, force = false }), "players_not_ready");
            Call(guest, "POST", "/rooms/ready", new { code, ready = true });
            Assert.Equal("playing", Call(host, "POST", "/rooms/start", new { code, force = false }).GetProperty("data").GetProperty("status").GetString());

            Call(host, "POST", "/rooms/leave", new { code });
            AssertFails(Call(host, "POST", "/rooms/state", new { code }), "not_room_member");
            Assert.True(Call(guest, "POST", "/rooms/state", new { code }).GetProperty("data").GetProperty("is_host").GetBoolean());
            Call(guest, "POST", "/rooms/leave", new { code });
            AssertFails(Call(guest, "POST", "/rooms/state", new { code }), "room_not_found");
        }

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
            game.Click("+ BOT");
            game.WaitFor("2 BOTS");
            game.Click("CLOSE");
            game.Click("LEAVE TABLE");
            game.WaitFor("NO PUBLIC LOBBIES");

            string other = Guest();
            Create(other, "public", "", 4);
            game.Click("Refresh Browser Hotspot");
            game.WaitFor("Table public");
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
            return Call(token, "POST", "/rooms/create", new
            {
                name = "Table " + visibility, visibility, password, bot_difficulty = "normal", game_mode = "casual", team_assignment = "random",
                card_back_key = "", max_players = maxPlayers, starting_lives = 5, team_size = 2, allow_spectators = false, show_teammate_cards = false
            }).GetProperty("data");
        }

        private static JsonElement Me(JsonElement room)
        {
            string me = room.GetProperty("my_member_id").GetString();
            return room.GetProperty("members").EnumerateArray().Single(m => m.GetProperty("member_id").GetString() == me);
        }

        private static void AssertFails(JsonElement reply, string code)
        {
            Assert.False(reply.GetProperty("ok").GetBoolean());
            Assert.Equal(code, reply.GetProperty("error").GetProperty("code").GetString());
        }

        private JsonElement Call(string token, string method, string path, object body)
        {
            var request = new HttpRequestMessage(new HttpMethod(method), "http://127.0.0.1:" + _server.Port + "/v1" + path);
            if (body != null) request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            if (token != null) request.Headers.Add("Authorization", "Bearer " + token);
            string text = _http.Send(request).Content.ReadAsStringAsync().Result;
            return JsonDocument.Parse(text).RootElement.Clone();
        }
    }
}
