/*
 * One test runs the game against an in-process server. The game's account registers through the
 * UI, and a second player is played by calling GameServer.Handle directly. That player accepts a
 * friend request, sends a ranked party invite, which is accepted and then left, and invites the
 * account into a private room. The last check asks the server which room the account is in. Call
 * wraps Reply and fails the test unless the reply's ok flag is true, then returns its data.
 */
using System.Text.Json;
using ShowdownServer;
using Xunit;

namespace Showdown31.Tests
{
    public sealed class SocialTests
    {
        [Fact]
        public void FriendFoundByName_RankedPartyJoinedAndLeft_LobbyInviteLandsInThePrivateRoom()
        {
            using var game = new TestGame(withServer: true);
            var account = ShowdownAccountManager.Instance;
            account.Register("alice_31", "queenofhearts7");
            // Registration finishes in the background, so frames run until the account is signed
            // in and no request is pending.
            game.WaitUntil(() => account.IsSignedIn && !account.IsBusy);
            // The other player is another client of the same server.
            var (bob, _) = SignUp(game.Server, "bob_31");

            game.Click("SOCIAL");
            game.Type("Search registered username...", "b");
            // A one-letter search is refused with a message, and ClickUntil repeats the click
            // until that message shows.
            game.ClickUntil("SEARCH PLAYER", "ENTER AT LEAST 2 CHARACTERS");
            game.Type("Search registered username...", "bo");
            game.ClickUntil("SEARCH PLAYER", "bob_31");
            game.ClickUntil("ADD FRIEND", "FRIEND REQUEST SENT");
            // The other player reads its summary and takes the first incoming request. That is the
            // only one, since it was just sent.
            string requestId = Call(game.Server, bob, "/social/summary", null, "GET").GetProperty("incoming_requests")[0].GetProperty("request_id").GetString();
            Call(game.Server, bob, "/social/friends/respond", new { request_id = requestId, action = "accept" });

            // A tab shows the summary of the overlay's last poll, so the tab is clicked until it shows.
            void OnTab(string tab, string text) => game.WaitUntil(() => { game.Click(tab); return game.Screen.Contains(text); }, 10f, text);
            // A ranked party invite carries no room, so room_code is empty.
            Call(game.Server, bob, "/social/invites", new { recipient_user_id = account.Profile.id, invite_type = "ranked_party", room_code = "" });
            OnTab("FRIENDS", "RANKED PARTY INVITE");
            // Once accepted, the party line lists the inviter first, then this account.
            game.ClickUntil("ACCEPT", "RANKED PARTY: bob_31, alice_31");
            game.ClickUntil("LEAVE PARTY", "RANKED PARTY: SOLO");

            string code = PrivateRoom(game.Server, bob);
            Call(game.Server, bob, "/social/invites", new { recipient_user_id = account.Profile.id, invite_type = "lobby", room_code = code });
            OnTab("FRIENDS", "LOBBY INVITE • Friends Table");
            game.ClickUntil("ACCEPT", "YOU • alice_31");
            // The ?. turns a missing room into a failed equality instead of an exception.
            Assert.Equal(code, game.Server.RoomOf(account.Profile.id)?.Code);
        }

        private static (string Token, string Id) SignUp(GameServer server, string name)
        {
            // Registration happens before any sign-in, so no token is sent.
            var data = Call(server, null, "/auth/register", new { username = name, password = "kingofspades7" });
            return (data.GetProperty("tokens").GetProperty("access_token").GetString(), data.GetProperty("account").GetProperty("id").GetString());
        }

        private static string PrivateRoom(GameServer server, string token)
        {
            var room = Call(server, token, "/rooms/create", new { name = "Friends Table", visibility = "private", password = "secret9", bot_difficulty = "normal", game_mode = "casual", team_assignment = "random", max_players = 4, starting_lives = 2, team_size = 2, allow_spectators = true });
            return room.GetProperty("code").GetString();
        }

        private static JsonElement Reply(GameServer server, string token, string path, object body, string method)
        {
            // A null body is sent as an empty string. Reply parses the JSON without checking ok.
            var reply = server.Handle(new ServerRequest { Method = method, Path = path, Body = body == null ? "" : JsonSerializer.Serialize(body), Token = token });
            return JsonDocument.Parse(reply.Json).RootElement;
        }

        private static JsonElement Call(GameServer server, string token, string path, object body, string method = "POST")
        {
            JsonElement reply = Reply(server, token, path, body, method);
            // On failure, the whole reply is the assertion message.
            Assert.True(reply.GetProperty("ok").GetBoolean(), reply.ToString());
            return reply.GetProperty("data");
        }
    }
}
