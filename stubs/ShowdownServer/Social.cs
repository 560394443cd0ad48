// Stand-in of the game's server, social part: friends and friend requests, blocks, presence,
// players met in online matches, lobby and ranked-party invites, and ranked parties.
using System;
using System.Collections.Generic;
using System.Linq;
using Showdown31;

namespace ShowdownServer
{
    public sealed partial class GameServer
    {
        private static readonly TimeSpan OnlineWindow = TimeSpan.FromSeconds(60);
        private static readonly TimeSpan InviteLifetime = TimeSpan.FromMinutes(10);
        private const int PartySize = 4;
        private readonly Dictionary<string, HashSet<string>> _friends = new Dictionary<string, HashSet<string>>();
        private readonly Dictionary<string, HashSet<string>> _blocks = new Dictionary<string, HashSet<string>>();
        private readonly List<FriendRequest> _friendRequests = new List<FriendRequest>();
        private readonly List<Invite> _invites = new List<Invite>();
        private readonly Dictionary<string, Party> _parties = new Dictionary<string, Party>();
        private readonly Dictionary<string, Dictionary<string, Encounter>> _met = new Dictionary<string, Dictionary<string, Encounter>>();
        private readonly HashSet<string> _roomsInPlay = new HashSet<string>();

        private sealed class FriendRequest { public string Id, From, To; public DateTimeOffset At; }
        private sealed class Invite { public string Id, Type, From, To, RoomCode, PartyId; public DateTimeOffset Expires; }
        private sealed class Party { public string Id, LeaderId; public readonly List<string> Members = new List<string>(); }
        private sealed class Encounter { public int Matches; public DateTimeOffset Last; }

        /// <summary>The account ids of a ranked party's members, for a ranked search; null when there is no such party.</summary>
        partial void FindRankedParty(string partyId, ref string[] memberIds)
        {
            if (_parties.TryGetValue(partyId, out var party)) memberIds = party.Members.ToArray();
        }

        private void MapSocial()
        {
            Map("GET", "/social/summary", request => Social(request, me => Summary(me)));
            Map("GET", "/social/search", request => Social(request, me =>
            {
                string query = request.Query.TryGetValue("q", out var q) ? q?.Trim() ?? string.Empty : string.Empty;
                var users = Accounts.Values
                    .Where(a => !a.IsGuest && a != me && a.Username.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0 && !Blocks(a.Id, me.Id))
                    .OrderBy(a => a.Username, StringComparer.OrdinalIgnoreCase).Take(20).Select(a => User(me, a)).ToArray();
                return ServerReply.Ok(new SocialSearchData { users = users });
            }));
            Map("POST", "/social/friends/request", request => Social(request, me =>
            {
                var target = Target(me, request.Read<SocialFriendTargetRequest>().target_user_id, out var refusal);
                if (target == null) return refusal;
                if (Friends(me.Id).Contains(target.Id)) return Saved(me);
                var theirs = _friendRequests.FirstOrDefault(r => r.From == target.Id && r.To == me.Id);
                if (theirs != null)
                {
                    AcceptFriend(theirs);
                    return Saved(me);
                }
                var mine = _friendRequests.FirstOrDefault(r => r.From == me.Id && r.To == target.Id);
                if (mine == null) _friendRequests.Add(mine = new FriendRequest { Id = NewId(), From = me.Id, To = target.Id, At = Now });
                return ServerReply.Ok(new SocialActionData { saved = true, request_id = mine.Id, party = PartyView(me.Id) });
            }));
            Map("POST", "/social/friends/respond", request => Social(request, me =>
            {
                var body = request.Read<SocialFriendResponseRequest>();
                var found = _friendRequests.FirstOrDefault(r => r.Id == body.request_id && (r.To == me.Id || r.From == me.Id));
                if (found == null) return ServerReply.Fail(404, "request_not_found", "That friend request no longer exists.");
                bool mine = found.From == me.Id;
                if (body.action == "accept" && !mine) AcceptFriend(found);
                else if ((body.action == "decline" && !mine) || (body.action == "cancel" && mine)) _friendRequests.Remove(found);
                else return ServerReply.Fail(400, "invalid_action", "That answer does not fit this request.");
                return Saved(me);
            }));
            Map("POST", "/social/friends/remove", request => Social(request, me =>
            {
                string other = request.Read<SocialFriendRemoveRequest>().friend_user_id ?? string.Empty;
                if (!Friends(me.Id).Remove(other)) return ServerReply.Fail(404, "not_friends", "That player is not on your friends list.");
                Friends(other).Remove(me.Id);
                return Saved(me);
            }));
            Map("POST", "/social/block", request => Social(request, me =>
            {
                string other = request.Read<SocialFriendTargetRequest>().target_user_id ?? string.Empty;
                if (other == me.Id || !Accounts.ContainsKey(other)) return ServerReply.Fail(404, "user_not_found", "No such player.");
                Set(_blocks, me.Id).Add(other);
                Friends(me.Id).Remove(other);
                Friends(other).Remove(me.Id);
                _friendRequests.RemoveAll(r => (r.From == me.Id && r.To == other) || (r.From == other && r.To == me.Id));
                _invites.RemoveAll(i => (i.From == me.Id && i.To == other) || (i.From == other && i.To == me.Id));
                return Saved(me);
            }));
            Map("POST", "/social/unblock", request => Social(request, me =>
            {
                Set(_blocks, me.Id).Remove(request.Read<SocialFriendTargetRequest>().target_user_id ?? string.Empty);
                return Saved(me);
            }));
            Map("POST", "/social/invites", request => Social(request, me => SendInvite(me, request.Read<SocialInviteCreateRequest>())));
            Map("POST", "/social/invites/respond", request => Social(request, me => AnswerInvite(me, request.Read<SocialInviteResponseRequest>())));
            Map("POST", "/social/party/leave", request => Social(request, me =>
            {
                LeaveParty(me.Id);
                return Saved(me);
            }));
            Map("POST", "/social/heartbeat", request => Social(request, me =>
                ServerReply.Ok(new SocialHeartbeatData { notification_count = Summary(me).notification_count, party = PartyView(me.Id) })));
            OnTick(NoteTablemates);
        }

        /// <summary>Social calls need a saved account; the caller's account goes to the handler.</summary>
        private static ServerReply Social(ServerRequest request, Func<Account, object> handle)
        {
            if (request.Account == null) return ServerReply.Unauthorized();
            if (request.Account.IsGuest) return ServerReply.Fail(403, "registered_account_required", "Friends and parties need a saved account.");
            object reply = handle(request.Account);
            return reply as ServerReply ?? ServerReply.Ok(reply);
        }

        private SocialSummary Summary(Account me)
        {
            _invites.RemoveAll(i => i.Expires <= Now);
            // A party of one lasts only while its invites are pending.
            foreach (var lone in _parties.Values.Where(p => p.Members.Count < 2 && !_invites.Any(i => i.PartyId == p.Id)).ToList()) _parties.Remove(lone.Id);
            SocialFriendRequest Request(FriendRequest r, string other, string direction) => new SocialFriendRequest
            {
                request_id = r.Id, user_id = other, username = Accounts[other].Username, direction = direction, created_at = r.At.ToString("o")
            };
            var summary = new SocialSummary
            {
                friends = Friends(me.Id).Select(id => User(me, Accounts[id])).OrderByDescending(u => u.online).ThenBy(u => u.username, StringComparer.OrdinalIgnoreCase).ToArray(),
                incoming_requests = _friendRequests.Where(r => r.To == me.Id).Select(r => Request(r, r.From, "incoming")).ToArray(),
                outgoing_requests = _friendRequests.Where(r => r.From == me.Id).Select(r => Request(r, r.To, "outgoing")).ToArray(),
                recent_players = Met(me.Id).Where(pair => !Blocks(me.Id, pair.Key)).OrderByDescending(pair => pair.Value.Last).Take(20)
                    .Select(pair => User(me, Accounts[pair.Key])).ToArray(),
                blocked = Set(_blocks, me.Id).Select(id => User(me, Accounts[id])).ToArray(),
                invites = _invites.Where(i => i.To == me.Id).Select(InviteView).ToArray(),
                party = PartyView(me.Id)
            };
            summary.notification_count = summary.incoming_requests.Length + summary.invites.Length;
            return summary;
        }

        private object SendInvite(Account me, SocialInviteCreateRequest body)
        {
            var target = Target(me, body.recipient_user_id, out var refusal);
            if (target == null) return refusal;
            if (!Friends(me.Id).Contains(target.Id)) return ServerReply.Fail(403, "not_friends", "You can only invite friends.");
            var invite = new Invite { Id = NewId(), Type = body.invite_type, From = me.Id, To = target.Id, Expires = Now + InviteLifetime };
            if (body.invite_type == "lobby")
            {
                var room = FindRoom(body.room_code);
                if (room == null || FindMember(room, me) == null) return ServerReply.Fail(404, "room_not_found", "You are not in that room any more.");
                invite.RoomCode = room.Code;
            }
            else if (body.invite_type == "ranked_party")
            {
                var party = PartyOf(me.Id);
                if (party == null)
                {
                    party = new Party { Id = NewId(), LeaderId = me.Id };
                    party.Members.Add(me.Id);
                    _parties[party.Id] = party;
                }
                if (party.Members.Contains(target.Id)) return ServerReply.Fail(409, "already_in_party", "That player is already in your party.");
                invite.PartyId = party.Id;
            }
            else return ServerReply.Fail(400, "invalid_invite_type", "Invites are for a lobby or a ranked party.");
            _invites.RemoveAll(i => i.From == me.Id && i.To == target.Id && i.Type == invite.Type);
            _invites.Add(invite);
            return new SocialActionData { saved = true, invite_id = invite.Id, party = PartyView(me.Id) };
        }

        private object AnswerInvite(Account me, SocialInviteResponseRequest body)
        {
            var invite = _invites.FirstOrDefault(i => i.Id == body.invite_id && i.To == me.Id && i.Expires > Now);
            if (invite == null) return ServerReply.Fail(404, "invite_not_found", "That invite has expired.");
            _invites.Remove(invite);
            var answer = new SocialInviteResponseData { invite_type = invite.Type, room_code = string.Empty, invite_token = string.Empty };
            if (body.action != "accept") return answer;
            if (invite.Type == "lobby")
            {
                var room = FindRoom(invite.RoomCode);
                if (room == null) return ServerReply.Fail(404, "room_not_found", "That room has closed.");
                answer.room_code = room.Code;
                answer.invite_token = IssueInviteToken(room);
            }
            else
            {
                if (!_parties.TryGetValue(invite.PartyId, out var party)) return ServerReply.Fail(404, "party_not_found", "That party has broken up.");
                if (party.Members.Count >= PartySize) return ServerReply.Fail(409, "party_full", "That party is full.");
                LeaveParty(me.Id);
                party.Members.Add(me.Id);
                answer.party = PartyView(me.Id);
            }
            answer.accepted = true;
            return answer;
        }

        /// <summary>A party left with one member breaks up; a leaving leader passes the lead on.</summary>
        private void LeaveParty(string accountId)
        {
            var party = PartyOf(accountId);
            if (party == null) return;
            party.Members.Remove(accountId);
            if (party.LeaderId == accountId && party.Members.Count > 0) party.LeaderId = party.Members[0];
            if (party.Members.Count > 1) return;
            _parties.Remove(party.Id);
            _invites.RemoveAll(i => i.PartyId == party.Id);
        }

        /// <summary>Notes which saved accounts share a room now, and counts each match they start together.</summary>
        private void NoteTablemates()
        {
            _roomsInPlay.RemoveWhere(code => FindRoom(code) == null || FindRoom(code).IsWaiting);
            foreach (var room in Rooms.Values)
            {
                bool matchStarted = !room.IsWaiting && _roomsInPlay.Add(room.Code);
                var people = room.Members.Where(m => !m.IsBot && !m.IsGuest && m.AccountId != null).ToList();
                foreach (var one in people)
                    foreach (var other in people.Where(m => m != one))
                    {
                        if (!Met(one.AccountId).TryGetValue(other.AccountId, out var encounter)) Met(one.AccountId)[other.AccountId] = encounter = new Encounter();
                        encounter.Last = Now;
                        if (matchStarted && !one.IsSpectator && !other.IsSpectator) encounter.Matches++;
                    }
            }
        }

        private Account Target(Account me, string id, out ServerReply refusal)
        {
            refusal = null;
            if (id == null || id == me.Id || !Accounts.TryGetValue(id, out var target) || target.IsGuest)
                refusal = ServerReply.Fail(404, "user_not_found", "No such registered player.");
            else if (Blocks(me.Id, id))
                refusal = ServerReply.Fail(403, "blocked", "You can't do that with this player.");
            else return target;
            return null;
        }

        private void AcceptFriend(FriendRequest request)
        {
            _friendRequests.Remove(request);
            Friends(request.From).Add(request.To);
            Friends(request.To).Add(request.From);
        }

        private SocialUser User(Account me, Account other)
        {
            bool online = other.LastSeen > Now - OnlineWindow;
            var room = online ? RoomOf(other.Id) : null;
            Met(me.Id).TryGetValue(other.Id, out var met);
            return new SocialUser
            {
                user_id = other.Id, username = other.Username, online = online,
                presence = !online ? "Offline" : room == null ? "Online" : room.IsWaiting ? "In lobby" : "In match",
                room_code = room?.Code ?? string.Empty, room_name = room?.Name ?? string.Empty, room_visibility = room?.Visibility ?? string.Empty,
                is_friend = Friends(me.Id).Contains(other.Id), is_blocked = Set(_blocks, me.Id).Contains(other.Id),
                last_played_at = met?.Last.ToString("o") ?? string.Empty, matches_together = met?.Matches ?? 0
            };
        }

        private SocialInvite InviteView(Invite invite)
        {
            var room = invite.RoomCode != null ? FindRoom(invite.RoomCode) : null;
            return new SocialInvite
            {
                invite_id = invite.Id, invite_type = invite.Type, sender_user_id = invite.From, sender_name = Accounts[invite.From].Username,
                room_code = invite.RoomCode ?? string.Empty, room_name = room?.Name ?? string.Empty, party_id = invite.PartyId ?? string.Empty,
                expires_at = invite.Expires.ToString("o")
            };
        }

        private SocialParty PartyView(string accountId)
        {
            var party = PartyOf(accountId);
            if (party == null) return null;
            var viewer = Accounts[accountId];
            return new SocialParty
            {
                party_id = party.Id, leader_user_id = party.LeaderId, status = "open",
                members = party.Members.Select(id => User(viewer, Accounts[id])).ToArray()
            };
        }

        private ServerReply Saved(Account me)
        {
            return ServerReply.Ok(new SocialActionData { saved = true, party = PartyView(me.Id) });
        }

        private Party PartyOf(string accountId) => _parties.Values.FirstOrDefault(p => p.Members.Contains(accountId));
        private HashSet<string> Friends(string accountId) => Set(_friends, accountId);
        private bool Blocks(string one, string other) => Set(_blocks, one).Contains(other) || Set(_blocks, other).Contains(one);

        private Dictionary<string, Encounter> Met(string accountId)
        {
            if (!_met.TryGetValue(accountId, out var met)) _met[accountId] = met = new Dictionary<string, Encounter>();
            return met;
        }

        private static HashSet<string> Set(Dictionary<string, HashSet<string>> map, string key)
        {
            if (!map.TryGetValue(key, out var set)) map[key] = set = new HashSet<string>();
            return set;
        }

        private static string NewId() => Guid.NewGuid().ToString("N");
    }
}
