using System.Text.Json;
using ShowdownServer;
using Xunit;

namespace Showdown31.Tests
{
    public sealed class SocialTests
    {
        [Fact]
        public void FriendRequestAcceptedThenRankedPartyInviteJoinsBothInOneParty()
        {
            using var game = new TestGame(withServer: true);
            var account = ShowdownAccountManager.Instance;
            account.Register("alice_31", "queenofhearts7");
            game.WaitUntil(() => account.IsSignedIn && !account.IsBusy);

            // The other player is another client of the same server.
            JsonElement Call(string path, object body, string token = null)
            {
                var reply = game.Server.Handle(new ServerRequest { Method = "POST", Path = path, Body = JsonSerializer.Serialize(body), Token = token });
                return JsonDocument.Parse(reply.Json).RootElement.GetProperty("data");
            }
            var bob = Call("/auth/register", new { username = "bob_31", password = "kingofspades7" });
            string bobToken = bob.GetProperty("tokens").GetProperty("access_token").GetString();
            Call("/social/friends/request", new { target_user_id = account.Profile.id }, bobToken);

            // A tab shows the summary of the overlay's last poll, so the tab is clicked until it shows.
            void OnTab(string tab, string text) => game.WaitUntil(() => { game.Click(tab); return game.Screen.Contains(text); }, 10f, text);
            game.Click("SOCIAL");
            OnTab("REQUESTS", "WANTS TO BE FRIENDS");
            game.Click("ACCEPT");
            game.WaitFor("FRIEND REQUEST UPDATED");
            Call("/social/invites", new { recipient_user_id = account.Profile.id, invite_type = "ranked_party", room_code = "" }, bobToken);
            OnTab("FRIENDS", "RANKED PARTY INVITE");
            game.Click("ACCEPT");
            game.WaitFor("RANKED PARTY: bob_31, alice_31");
        }
    }
}
