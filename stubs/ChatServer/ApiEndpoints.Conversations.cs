// Part of the in-memory stand-in for the chat server, which cannot be had here.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SecurityChat.ChatServer;

internal static partial class ApiEndpoints
{
    /// <summary>Conversations, groups and messages.</summary>
    private static void MapConversations(WebApplication app, ChatState s)
    {
        void Post(string path, Func<Call, object?> handler, bool auth = true, bool multipart = false) =>
            ApiEndpoints.Post(app, s, path, handler, auth, multipart);

        // Live conversations of a user, latest activity first.
        IEnumerable<Conversation> ConversationsOf(long userId) =>
            s.Conversations.Values
                .Where(c => !c.Dissolved && c.MemberOf(userId) != null)
                .OrderByDescending(c => c.LastMessageAt ?? c.CreatedAt)
                .ThenByDescending(c => c.Id);

        Conversation GroupOf(Call c)
        {
            var conversation = s.ConversationFor(c.Id("conversationId"), c.Me.Id);
            return conversation.Type == "GROUP" ? conversation : throw NotFound("群聊不存在");
        }

        // ---- conversations ----

        Post("/api/conversations/list", c =>
            Page(ConversationsOf(c.Me.Id).Select(x => s.ConversationItem(x, c.Me.Id)), c));

        Post("/api/conversations/private/get-or-create", c =>
        {
            var target = s.UserOrThrow(c.Id("targetUserId"));
            if (target.Id == c.Me.Id)
            {
                throw Bad("不能和自己创建私聊");
            }

            var item = s.ConversationItem(s.GetOrCreatePrivate(c.Me.Id, target.Id), c.Me.Id);
            item["status"] = "NORMAL";
            return item;
        });

        Post("/api/conversations/get", c =>
            s.ConversationItem(s.ConversationFor(c.Id("conversationId"), c.Me.Id), c.Me.Id));

        Post("/api/conversations/update", c =>
        {
            var conversation = s.ConversationFor(c.Id("conversationId"), c.Me.Id);
            if (conversation.Type == "PRIVATE")
            {
                throw Bad("私聊不能修改资料");
            }

            if (!IsManager(conversation.MemberOf(c.Me.Id)!))
            {
                throw Forbidden("只有群主或管理员可以修改资料");
            }

            var title = c.Str("title").Trim();
            var announcement = c.OptStr("announcement");
            if (title.Length == 0)
            {
                throw Bad("名称不能为空");
            }

            conversation.Title = title;
            conversation.AvatarUrl = c.OptStr("avatarUrl") ?? conversation.AvatarUrl;
            conversation.Announcement = announcement ?? conversation.Announcement;
            return s.ConversationItem(conversation, c.Me.Id);
        });

        Post("/api/conversations/members", c =>
            s.MemberItems(s.ConversationFor(c.Id("conversationId"), c.Me.Id)).ToList());

        Post("/api/conversations/set-hidden", c =>
        {
            var conversation = s.ConversationFor(c.Id("conversationId"), c.Me.Id);
            conversation.MemberOf(c.Me.Id)!.Hidden = c.Bool("isHidden") ?? false;
            return null;
        });

        // ---- groups ----

        Post("/api/groups/create", c =>
        {
            var name = c.Str("name").Trim();
            if (name.Length == 0)
            {
                throw Bad("群名称不能为空");
            }

            var invitees = c.Ids("memberUserIds").Where(id => id != c.Me.Id).Distinct().Select(s.UserOrThrow).ToList();
            var group = s.NewConversation("GROUP", name);
            group.Members.Add(new Member { UserId = c.Me.Id, Role = "OWNER" });
            group.Members.AddRange(invitees.Select(u => new Member { UserId = u.Id }));
            return s.ConversationItem(group, c.Me.Id);
        });

        Post("/api/groups/mine", c =>
            Page(ConversationsOf(c.Me.Id).Where(x => x.Type == "GROUP").Select(x => s.ConversationItem(x, c.Me.Id)), c));

        Post("/api/groups/invite", c =>
        {
            var group = GroupOf(c);
            if (!IsManager(group.MemberOf(c.Me.Id)!))
            {
                throw Forbidden("只有群主或管理员可以邀请成员");
            }

            var invitees = c.Ids("inviteeUserIds").Distinct().Select(s.UserOrThrow).ToList();
            if (invitees.Count == 0)
            {
                throw Bad("请选择要邀请的用户");
            }

            group.Members.AddRange(invitees.Where(u => group.MemberOf(u.Id) is null).Select(u => new Member { UserId = u.Id }));
            return null;
        });

        Post("/api/groups/remove", c =>
        {
            var group = GroupOf(c);
            var me = group.MemberOf(c.Me.Id)!;
            if (!IsManager(me))
            {
                throw Forbidden("只有群主或管理员可以移除成员");
            }

            var target = TargetIn(group, c);
            if (target == me)
            {
                throw Bad("不能移除自己，请使用退出群聊");
            }

            if (target.Role == "OWNER")
            {
                throw Forbidden("不能移除群主");
            }

            if (me.Role == "ADMIN" && target.Role == "ADMIN")
            {
                throw Forbidden("管理员不能移除其他管理员");
            }

            group.Members.Remove(target);
            return null;
        });

        Post("/api/groups/set-admin", c =>
        {
            var group = GroupOf(c);
            if (group.MemberOf(c.Me.Id)!.Role != "OWNER")
            {
                throw Forbidden("只有群主可以设置管理员");
            }

            var target = TargetIn(group, c);
            if (target.Role == "OWNER")
            {
                throw Bad("不能修改群主的角色");
            }

            target.Role = (c.Bool("admin") ?? throw Bad("缺少管理员设置")) ? "ADMIN" : "MEMBER";
            return null;
        });

        Post("/api/groups/transfer-owner", c =>
        {
            var group = GroupOf(c);
            var me = group.MemberOf(c.Me.Id)!;
            if (me.Role != "OWNER")
            {
                throw Forbidden("只有群主可以转让群");
            }

            var target = TargetIn(group, c);
            if (target == me)
            {
                throw Bad("你已经是群主了");
            }

            target.Role = "OWNER";
            me.Role = "MEMBER";
            return null;
        });

        Post("/api/groups/leave", c =>
        {
            var group = GroupOf(c);
            var me = group.MemberOf(c.Me.Id)!;
            if (me.Role == "OWNER")
            {
                throw Forbidden("群主不能退出群聊，请先转让群主或解散群聊");
            }

            group.Members.Remove(me);
            return null;
        });

        Post("/api/groups/dissolve", c =>
        {
            var group = GroupOf(c);
            if (group.MemberOf(c.Me.Id)!.Role != "OWNER")
            {
                throw Forbidden("只有群主可以解散群聊");
            }

            group.Dissolved = true;
            return null;
        });

        // ---- messages ----

        Post("/api/messages/history", c =>
        {
            var conversation = s.ConversationFor(c.Id("conversationId"), c.Me.Id);
            var pageSize = Math.Clamp(c.Int("pageSize") ?? 10, 1, 100);
            var afterSeq = c.Long("afterSeq");
            // After a seq: the next page up from it. Otherwise: the newest page.
            var messages = afterSeq != null
                ? conversation.Messages.Where(m => m.Seq > afterSeq).Take(pageSize)
                : conversation.Messages.TakeLast(pageSize);
            return messages.Select(m => s.MessageItem(m, seqAsNumber: false)).ToList();
        });

        Post("/api/messages/revoke", c =>
        {
            var message = s.Messages.GetValueOrDefault(c.Id("msgId")) ?? throw NotFound("消息不存在");
            var conversation = s.ConversationFor(message.ConversationId, c.Me.Id);
            if (message.SenderUserId != c.Me.Id)
            {
                throw Forbidden("只能撤回自己发送的消息");
            }

            if (message.Recalled)
            {
                throw Conflict("消息已撤回");
            }

            var now = DateTime.UtcNow;
            if (now - message.SentAt > ChatState.RevokeWindow)
            {
                throw Bad("消息发送已超过1分钟，不能撤回");
            }

            // The client treats a message as recalled when its contentJson holds a "recalled" object.
            JsonObject content;
            try
            {
                content = JsonNode.Parse(message.ContentJson) as JsonObject ?? new JsonObject();
            }
            catch (JsonException)
            {
                content = new JsonObject();
            }

            content["recalled"] = new JsonObject
            {
                ["userId"] = c.Me.Id.ToString(),
                ["nickname"] = c.Me.DisplayName,
                ["recalledAt"] = Json.Iso(now)
            };
            message.ContentJson = content.ToJsonString();
            message.Recalled = true;

            // The live notice carries no seq of its own, so lastMessageSeq does not move.
            var notice = new { eventType = "MESSAGE_REVOKED", eventPayload = new { msgId = message.MsgId.ToString() } };
            var payload = new
            {
                conversationId = conversation.Id.ToString(),
                conversationType = conversation.Type,
                senderUserId = c.Me.Id.ToString(),
                messageType = "SYSTEM",
                contentType = "TEXT",
                messageRelationFlags = "00",
                sentAt = Json.Iso(now),
                content = notice,
                contentJson = JsonSerializer.Serialize(notice, Json.Options)
            };
            foreach (var member in conversation.Members)
            {
                s.Push(c.Outbox, member.UserId, "chat.receive", message.MsgId.ToString(), 0, payload);
            }

            return null;
        });
    }
}
