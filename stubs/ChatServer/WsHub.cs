// Part of the in-memory stand-in for the chat server, which cannot be had here.
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace SecurityChat.ChatServer;

/// <summary>
/// The WebSocket at /ws: envelope {type, msgId, seq, payload}. Unknown types are ignored, and idle
/// sockets are never timed out.
/// </summary>
internal static class WsHub
{
    public static void Map(WebApplication app, ChatState state)
    {
        var stopping = app.Lifetime.ApplicationStopping;
        app.Map("/ws", async (HttpContext http) =>
        {
            if (!http.WebSockets.IsWebSocketRequest)
            {
                http.Response.StatusCode = StatusCodes.Status400BadRequest;
                return;
            }

            using var socket = await http.WebSockets.AcceptWebSocketAsync();
            // Stopping the app ends open sockets, so a test's StopAsync does not wait on them.
            using var cancel = CancellationTokenSource.CreateLinkedTokenSource(http.RequestAborted, stopping);
            await RunAsync(state, new Connection(socket), cancel.Token);
        });
    }

    private static async Task RunAsync(ChatState state, Connection connection, CancellationToken token)
    {
        var buffer = new byte[16 * 1024];
        using var frame = new MemoryStream();
        try
        {
            while (true)
            {
                var result = await connection.Socket.ReceiveAsync(buffer, token);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    break;
                }

                frame.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage)
                {
                    continue;
                }

                if (result.MessageType == WebSocketMessageType.Text)
                {
                    await HandleAsync(state, connection, frame.ToArray());
                }

                frame.SetLength(0);
            }
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException)
        {
        }
        finally
        {
            lock (state.Gate)
            {
                if (state.Connections.TryGetValue(connection.UserId, out var bound) && bound == connection)
                {
                    state.Connections.Remove(connection.UserId);
                }
            }

            await connection.CloseAsync(WebSocketCloseStatus.NormalClosure, "");
        }
    }

    private static async Task HandleAsync(ChatState state, Connection connection, byte[] bytes)
    {
        if (Json.Parse(Encoding.UTF8.GetString(bytes)) is not { ValueKind: JsonValueKind.Object } envelope)
        {
            return;
        }

        var type = new Fields(envelope).Str("type");
        var payload = new Fields(envelope.TryGetProperty("payload", out var p) ? p : default);
        var outbox = new Outbox();
        lock (state.Gate)
        {
            if (type == "auth.bind")
            {
                Bind(state, connection, payload, outbox);
            }
            else if (type is "chat.send" or "chat.pull" or "ack.delivered" or "ack.read")
            {
                var bound = state.Connections.TryGetValue(connection.UserId, out var current) && current == connection;
                try
                {
                    if (!bound)
                    {
                        throw new ApiError("UNAUTHORIZED", "请先登录");
                    }

                    Dispatch(state, connection, type, payload, outbox);
                }
                catch (ApiError e)
                {
                    outbox.Send(connection, "system.error", "", 0, new { code = e.Code, message = e.Message, clientMsgId = payload.Str("clientMsgId") });
                }
            }
        }

        await outbox.FlushAsync();
    }

    private static void Bind(ChatState state, Connection connection, Fields payload, Outbox outbox)
    {
        var user = state.UserByAccessToken(payload.Str("token"));
        if (user is null)
        {
            outbox.Send(connection, "system.error", "", 0, new { code = "UNAUTHORIZED", message = "登录已失效，请重新登录" });
            outbox.Close(connection, WebSocketCloseStatus.PolicyViolation);
            return;
        }

        if (state.Connections.TryGetValue(connection.UserId, out var previous) && previous == connection)
        {
            state.Connections.Remove(connection.UserId);
        }

        // One socket per user: the older one is told and closed.
        if (state.Connections.TryGetValue(user.Id, out var older) && older != connection)
        {
            outbox.Send(older, "system.kicked", "", 0, new { code = "KICKED", message = "账号已在其他客户端登录" });
            outbox.Close(older, WebSocketCloseStatus.NormalClosure);
        }

        connection.UserId = user.Id;
        state.Connections[user.Id] = connection;
        outbox.Send(connection, "auth.ok", "", 0, new { userId = user.Id.ToString() });
    }

    private static void Dispatch(ChatState state, Connection connection, string type, Fields payload, Outbox outbox)
    {
        var me = connection.UserId;
        switch (type)
        {
            case "chat.send":
                Send(state, connection, payload, outbox);
                break;

            case "chat.pull":
            {
                var conversation = state.ConversationFor(payload.Id("conversationId"), me);
                var afterSeq = payload.Long("afterSeq") ?? 0;
                var pageSize = Math.Clamp(payload.Int("pageSize") ?? 50, 1, 200);
                var list = conversation.Messages
                    .Where(m => m.Seq > afterSeq)
                    .Take(pageSize)
                    .Select(m => state.MessageItem(m, seqAsNumber: true))
                    .ToList();
                outbox.Send(connection, "chat.history", "", 0, new { conversationId = conversation.Id.ToString(), list });
                break;
            }

            case "ack.delivered":
            {
                var msgId = payload.Str("msgId");
                if (state.Messages.TryGetValue(payload.Id("msgId"), out var message) &&
                    message.SenderUserId != me &&
                    state.Conversations[message.ConversationId].MemberOf(me) is { } member)
                {
                    member.LastDeliveredSeq = Math.Max(member.LastDeliveredSeq, message.Seq);
                    state.Push(outbox, message.SenderUserId, "chat.delivered", msgId, message.Seq, new
                    {
                        msgId,
                        conversationId = message.ConversationId.ToString(),
                        userId = me.ToString()
                    });
                }

                outbox.Send(connection, "ack.ok", msgId, 0, new { ackType = type, msgId });
                break;
            }

            case "ack.read":
            {
                var conversation = state.ConversationFor(payload.Id("conversationId"), me);
                var member = conversation.MemberOf(me)!;
                var seq = payload.Long("lastReadSeq") ?? 0;
                member.LastReadSeq = Math.Max(member.LastReadSeq, Math.Min(seq, conversation.LastSeq));
                member.LastDeliveredSeq = Math.Max(member.LastDeliveredSeq, member.LastReadSeq);
                outbox.Send(connection, "ack.ok", "", 0, new { ackType = type, conversationId = conversation.Id.ToString(), lastReadSeq = member.LastReadSeq });
                var read = new { conversationId = conversation.Id.ToString(), readerUserId = me.ToString(), lastReadSeq = member.LastReadSeq };
                foreach (var other in conversation.Members.Where(m => m.UserId != me))
                {
                    state.Push(outbox, other.UserId, "chat.read", "", 0, read);
                }

                break;
            }
        }
    }

    /// <summary>
    /// chat.send: the target is named by peerUserId (PRIVATE), conversationId (GROUP) or channelId
    /// (CHANNEL), as ChatViewModel fills the payload.
    /// </summary>
    private static void Send(ChatState state, Connection connection, Fields payload, Outbox outbox)
    {
        var me = connection.UserId;
        var conversationType = payload.Str("conversationType").ToUpperInvariant();
        Conversation conversation;
        Channel? channel = null;
        long peerId = 0;
        switch (conversationType)
        {
            case "PRIVATE":
                peerId = payload.Id("peerUserId");
                if (peerId == me || !state.Users.ContainsKey(peerId))
                {
                    throw new ApiError("NOT_FOUND", "对方用户不存在");
                }

                if (!state.AreFriends(me, peerId))
                {
                    throw new ApiError("FORBIDDEN", "你们还不是好友，不能发送消息");
                }

                conversation = state.GetOrCreatePrivate(me, peerId);
                break;

            case "GROUP":
                conversation = state.ConversationFor(payload.Id("conversationId"), me);
                if (conversation.Type != "GROUP")
                {
                    throw new ApiError("NOT_FOUND", "群聊不存在");
                }

                break;

            case "CHANNEL":
                channel = state.ChannelOrThrow(payload.Id("channelId"));
                conversation = state.ConversationFor(channel.ConversationId, me);
                break;

            default:
                throw new ApiError("BAD_REQUEST", "不支持的会话类型");
        }

        var contentJson = payload.Str("contentJson");
        if (string.IsNullOrWhiteSpace(contentJson))
        {
            contentJson = payload.Raw("content") is { Length: > 0 } raw ? raw : "{}";
        }

        var contentType = payload.Str("contentType");
        var relationFlags = payload.Str("messageRelationFlags");
        var message = state.AddMessage(
            conversation,
            me,
            string.IsNullOrWhiteSpace(contentType) ? "TEXT" : contentType.ToUpperInvariant(),
            string.IsNullOrWhiteSpace(relationFlags) ? "00" : relationFlags,
            contentJson);

        var msgId = message.MsgId.ToString();
        var sent = state.MessageItem(message, seqAsNumber: true);
        sent["clientMsgId"] = payload.Str("clientMsgId");
        if (conversationType == "PRIVATE")
        {
            sent["peerUserId"] = peerId.ToString();
        }

        if (channel != null)
        {
            sent["channelId"] = channel.Id.ToString();
        }

        outbox.Send(connection, "chat.sent", msgId, message.Seq, sent);

        var received = state.MessageItem(message, seqAsNumber: true);
        if (channel != null)
        {
            received["channelId"] = channel.Id.ToString();
        }

        foreach (var member in conversation.Members.Where(m => m.UserId != me))
        {
            state.Push(outbox, member.UserId, "chat.receive", msgId, message.Seq, received);
        }
    }
}
