using System;
using System.Linq;
using System.Text.Json;
using ShowdownServer;
using UnityEngine;
using Xunit;

namespace Showdown31.Tests
{
    public sealed class RankedTests
    {
        [Fact]
        public void GuestIsTurnedAwayAccountSearchesCancelsPlaysAVotedMatchAndSeesItsNewPoints()
        {
            using var game = new TestGame(withServer: true);
            var server = game.Server;
            var account = ShowdownAccountManager.Instance;
            game.Click("ONLINE MULTIPLAYER");
            game.Click("PLAY AS GUEST");
            game.WaitFor("Ranked Art");
            game.ClickUntil("Ranked Art", "RANKED REQUIRES AN ACCOUNT");
            game.Click("OK");

            account.SignOut();
            account.Register("rita_31", "password1234");
            game.WaitUntil(() => account.IsSignedIn && !account.IsGuest && !account.IsBusy);
            lock (server.Sync) server.StandingOf(account.Profile.id).Irp = 60;
            server.RankedBotFillDelay = TimeSpan.FromHours(1);
            game.ClickUntil("Ranked Art", "60 / 100 IRP");

            game.Click("SEARCH");
            game.WaitFor("1 / 4 PLAYERS IN QUEUE");
            game.Click("CANCEL");
            game.WaitFor("SEARCH CANCELLED");
            server.RankedBotFillDelay = TimeSpan.Zero;
            game.Run(1.5f);
            Assert.Empty(server.Rooms);

            game.Click("SEARCH");
            game.WaitFor("VOTE TO START");
            Assert.Contains("0 / 1 VOTES TO START", game.Screen);
            // A short match: two lives each, and server time ten times faster for deals and timeouts.
            lock (server.Sync) server.Rooms.Values.Single().StartingLives = 2;
            var start = DateTimeOffset.UtcNow;
            server.Clock = () => start + (DateTimeOffset.UtcNow - start) * 10;
            game.Click("VOTE TO START");
            game.WaitUntil(() =>
            {
                string screen = game.Screen;
                if (screen.Contains("MATCH RESULTS")) return true;
                foreach (string button in new[] { "NEXT ROUND", "KNOCK" })
                {
                    if (screen.Contains(": " + button + "]")) ScreenDriver.Click(button);
                }
                return false;
            }, 60f, "the match results");

            int irp;
            lock (server.Sync) irp = server.StandingOf(account.Profile.id).Irp;
            string results = game.WaitFor(irp + " / 100 IRP");
            Assert.Contains("RANKED / IRP", results);
            Assert.Contains("IRP " + (irp >= 60 ? "+" : "-") + Math.Abs(irp - 60), results);
            game.Click("CONTINUE");
            game.Click("SEARCH AGAIN");
            Assert.Contains("MATCHES 1", game.WaitFor(irp + " / 100 IRP"));
        }

        [Fact]
        public void QueueMatchesFourAtOnceAndAPartyWithBotsAfterTheWaitThenStartsOnTheVotes()
        {
            var server = new GameServer(0);
            server.RankedBotFillDelay = TimeSpan.FromSeconds(8);
            var players = Enumerable.Range(1, 6).Select(i => Register(server, "ranked_" + i)).ToArray();
            JsonElement Post(int player, string path, string body) => Call(server, players[player].Token, "POST", path, body);
            JsonElement Search(int player, string mode, string party = "") => Post(player, "/ranked/search", "{\"mode\":\"" + mode + "\",\"party_id\":\"" + party + "\",\"instance_id\":\"i\"}");
            JsonElement Status(int player) => Post(player, "/ranked/status", "{}").GetProperty("data");

            Assert.Equal("registered_account_required", Call(server, Guest(server), "POST", "/ranked/search", "{\"mode\":\"ranked_standard\"}").GetProperty("error").GetProperty("code").GetString());
            Assert.Equal("searching", Search(0, "ranked_standard").GetProperty("data").GetProperty("state").GetString());
            Assert.True(Post(0, "/ranked/cancel", "{}").GetProperty("data").GetProperty("cancelled").GetBoolean());
            Assert.Equal("idle", Status(0).GetProperty("state").GetString());

            for (int i = 0; i < 3; i++) Search(i, "ranked_standard");
            var full = Search(3, "ranked_standard").GetProperty("data");
            Assert.Equal("matched", full.GetProperty("state").GetString());
            var room = full.GetProperty("room");
            Assert.True(room.GetProperty("is_ranked").GetBoolean());
            Assert.Equal(4, room.GetProperty("members").EnumerateArray().Count(m => !m.GetProperty("is_bot").GetBoolean()));
            Assert.Equal(room.GetProperty("code").GetString(), Status(0).GetProperty("room").GetProperty("code").GetString());
            Assert.Equal("already_matched", Post(0, "/ranked/cancel", "{}").GetProperty("error").GetProperty("code").GetString());

            string request = Post(4, "/social/friends/request", "{\"target_user_id\":\"" + players[5].Id + "\"}").GetProperty("data").GetProperty("request_id").GetString();
            Post(5, "/social/friends/respond", "{\"request_id\":\"" + request + "\",\"action\":\"accept\"}");
            string invite = Post(4, "/social/invites", "{\"recipient_user_id\":\"" + players[5].Id + "\",\"invite_type\":\"ranked_party\",\"room_code\":\"\"}").GetProperty("data").GetProperty("invite_id").GetString();
            string party = Post(5, "/social/invites/respond", "{\"invite_id\":\"" + invite + "\",\"action\":\"accept\"}").GetProperty("data").GetProperty("party").GetProperty("party_id").GetString();
            var start = DateTimeOffset.UtcNow;
            server.Clock = () => start;
            Search(4, "ranked_teams", party);
            server.Clock = () => start.AddSeconds(7);
            Assert.Equal(("searching", 2), (Status(5).GetProperty("state").GetString(), Status(5).GetProperty("queued_players").GetInt32()));
            server.Clock = () => start.AddSeconds(9);
            var teams = Status(5).GetProperty("room");
            var members = teams.GetProperty("members").EnumerateArray().ToLookup(m => m.GetProperty("is_bot").GetBoolean(), m => m.GetProperty("team_id").GetInt32());
            Assert.Equal(new[] { 1, 1 }, members[false]);
            Assert.Equal(new[] { 2, 2 }, members[true]);

            string code = teams.GetProperty("code").GetString();
            Assert.Equal("waiting", Post(4, "/ranked/vote", "{\"code\":\"" + code + "\",\"vote\":true}").GetProperty("data").GetProperty("status").GetString());
            Assert.Equal("playing", Post(5, "/ranked/vote", "{\"code\":\"" + code + "\",\"vote\":true}").GetProperty("data").GetProperty("status").GetString());
        }

        [Fact]
        public void PointsMoveByPlacementAndPlayStayWithinARankAndAWinWhenReadyPromotes()
        {
            var standing = new RankedStanding { Irp = 90 };
            var winner = new OnlineGamePlayer { round_wins = 3, successful_knocks = 1 };
            var result = GameServer.RateRanked(standing, winner, 1, 4, true);
            Assert.Equal(new[] { 15, 10, 6, 1 }, new[] { result.placement_points, result.win_points, result.round_points, result.knock_points });
            Assert.Equal(32, result.rating_delta);
            Assert.Equal(100, result.irp_after);
            Assert.True(result.promotion_ready_after && !result.promoted);

            result = GameServer.RateRanked(standing, new OnlineGamePlayer(), 1, 2, true);
            Assert.True(result.promoted);
            Assert.Equal(("Bronze", "Silver", 0), (result.rank_key_before, result.rank_key_after, result.irp_after));

            var loser = new OnlineGamePlayer { lives_lost = 5, bad_knocks = 2, afk_turns = 1 };
            result = GameServer.RateRanked(standing, loser, 4, 4, false);
            Assert.Equal(-15 - 5 - 2 - 2, result.rating_delta);
            Assert.Equal(0, result.irp_after);

            var champion = new RankedStanding { RankIndex = GameServer.RankKeys.Length - 1, Irp = 95 };
            Assert.Equal(120, GameServer.RateRanked(champion, new OnlineGamePlayer(), 1, 4, true).irp_after);
        }

        private static (string Token, string Id) Register(GameServer server, string name)
        {
            var data = Call(server, null, "POST", "/auth/register", "{\"username\":\"" + name + "\",\"password\":\"password1234\"}").GetProperty("data");
            return (data.GetProperty("tokens").GetProperty("access_token").GetString(), data.GetProperty("account").GetProperty("id").GetString());
        }

        private static string Guest(GameServer server)
        {
            return Call(server, null, "POST", "/auth/guest", "{}").GetProperty("data").GetProperty("tokens").GetProperty("access_token").GetString();
        }

        private static JsonElement Call(GameServer server, string token, string method, string path, string body)
        {
            var reply = server.Handle(new ServerRequest { Method = method, Path = path, Body = body, Token = token });
            return JsonDocument.Parse(reply.Json).RootElement.Clone();
        }
    }
}
