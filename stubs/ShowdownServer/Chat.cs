// Stand-in of the game's server: its in-room chat part. A member of a room posts a line with
// POST /rooms/chat; every view of the room carries its most recent lines.
using System.Collections.Generic;
using Showdown31;

namespace ShowdownServer
{
    public sealed partial class Room
    {
        /// <summary>The most recent chat lines, oldest first.</summary>
        public readonly List<OnlineChatMessage> Chat = new List<OnlineChatMessage>();
        public int NextChatId = 1;
    }

    public sealed partial class GameServer
    {
        public const int ChatKept = 30;
        public const int ChatMaxLength = 200;

        private void MapChat()
        {
            Map("POST", "/rooms/chat", request => WithMember<OnlineChatRequest>(request, r => r.code, PostChat));
        }

        private ServerReply PostChat(Room room, RoomMember me, OnlineChatRequest body)
        {
            string text = (body.text ?? string.Empty).Trim();
            if (text.Length == 0) return ServerReply.Fail(400, "empty_message", "Type a message first.");
            if (text.Length > ChatMaxLength) return ServerReply.Fail(400, "message_too_long", "Messages are limited to " + ChatMaxLength + " characters.");
            room.Chat.Add(new OnlineChatMessage
            {
                id = room.NextChatId++,
                member_id = me.MemberId,
                display_name = me.DisplayName,
                text = text
            });
            if (room.Chat.Count > ChatKept) room.Chat.RemoveRange(0, room.Chat.Count - ChatKept);
            return null;
        }

        partial void FillChat(Room room, OnlineRoomState state, RoomMember viewer)
        {
            state.chat_messages = room.Chat.ToArray();
        }
    }
}
