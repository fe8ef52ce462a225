// Part of the in-memory stand-in for the chat server, which cannot be had here.
using System.Security.Cryptography;

namespace SecurityChat.ChatServer;

/// <summary>
/// Everything the server knows. Callers hold Gate while they read or change it.
/// </summary>
internal sealed class ChatState
{
    // The client may revoke its own message for one minute after sending (ChatViewModel).
    public static readonly TimeSpan RevokeWindow = TimeSpan.FromMinutes(1);

    public readonly object Gate = new();
    private long _nextId = 10000;

    public readonly Dictionary<long, User> Users = new();
    public readonly Dictionary<string, Session> SessionsByAccess = new();
    public readonly Dictionary<string, Session> SessionsByRefresh = new();
    public readonly List<FriendRequest> FriendRequests = new();
    // Key is (smaller id, larger id); the value orders the friend list.
    public readonly Dictionary<(long, long), DateTime> Friendships = new();
    public readonly Dictionary<long, Conversation> Conversations = new();
    public readonly Dictionary<long, Message> Messages = new();
    public readonly Dictionary<long, Channel> Channels = new();
    public readonly Dictionary<string, UploadedFile> Files = new();
    // The one bound socket of each user: a second auth.bind kicks the first.
    public readonly Dictionary<long, Connection> Connections = new();

    public long NextId() => ++_nextId;

    public static (long, long) Pair(long a, long b) => (Math.Min(a, b), Math.Max(a, b));

    public bool AreFriends(long a, long b) => Friendships.ContainsKey(Pair(a, b));

    public Session IssueSession(long userId)
    {
        var now = DateTime.UtcNow;
        var session = new Session
        {
            UserId = userId,
            AccessToken = NewToken(),
            RefreshToken = NewToken(),
            AccessExpireAt = now.AddDays(7),
            RefreshExpireAt = now.AddDays(30)
        };
        SessionsByAccess[session.AccessToken] = session;
        SessionsByRefresh[session.RefreshToken] = session;
        return session;
    }

    public void DropSession(Session session)
    {
        SessionsByAccess.Remove(session.AccessToken);
        SessionsByRefresh.Remove(session.RefreshToken);
    }

    public User? UserByAccessToken(string? token) =>
        !string.IsNullOrEmpty(token) &&
        SessionsByAccess.TryGetValue(token, out var session) &&
        session.AccessExpireAt > DateTime.UtcNow &&
        Users.TryGetValue(session.UserId, out var user)
            ? user
            : null;

    private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

    public User UserOrThrow(long userId) =>
        Users.TryGetValue(userId, out var user) ? user : throw new ApiError("NOT_FOUND", "用户不存在");

    public Conversation NewConversation(string type, string title)
    {
        var conversation = new Conversation { Id = NextId(), Type = type, Title = title, CreatedAt = DateTime.UtcNow };
        Conversations[conversation.Id] = conversation;
        return conversation;
    }

    /// <summary>The one private conversation of a pair, created on first use.</summary>
    public Conversation GetOrCreatePrivate(long a, long b)
    {
        var (low, high) = Pair(a, b);
        var key = $"private:{low}:{high}";
        var existing = Conversations.Values.FirstOrDefault(c => c.Key == key);
        if (existing != null)
        {
            return existing;
        }

        var conversation = NewConversation("PRIVATE", "");
        conversation.Key = key;
        conversation.Members.Add(new Member { UserId = low });
        conversation.Members.Add(new Member { UserId = high });
        return conversation;
    }

    /// <summary>A live conversation the user belongs to; otherwise NOT_FOUND or FORBIDDEN.</summary>
    public Conversation ConversationFor(long conversationId, long userId)
    {
        if (!Conversations.TryGetValue(conversationId, out var conversation) || conversation.Dissolved)
        {
            throw new ApiError("NOT_FOUND", "会话不存在或已解散");
        }

        if (conversation.MemberOf(userId) is null)
        {
            throw new ApiError("FORBIDDEN", "你不是该会话的成员");
        }

        return conversation;
    }

    public Channel ChannelOrThrow(long channelId) =>
        Channels.TryGetValue(channelId, out var channel) && channel.Status == "ACTIVE"
            ? channel
            : throw new ApiError("NOT_FOUND", "频道不存在或已解散");

    /// <summary>Stores a message with the conversation's next seq; the sender has read up to it.</summary>
    public Message AddMessage(Conversation conversation, long senderUserId, string contentType, string relationFlags, string contentJson)
    {
        var message = new Message
        {
            MsgId = NextId(),
            ConversationId = conversation.Id,
            Seq = ++conversation.LastSeq,
            SenderUserId = senderUserId,
            ContentType = contentType,
            RelationFlags = relationFlags,
            ContentJson = contentJson,
            SentAt = DateTime.UtcNow
        };
        conversation.Messages.Add(message);
        conversation.LastMessageAt = message.SentAt;
        Messages[message.MsgId] = message;

        var sender = conversation.MemberOf(senderUserId);
        if (sender != null)
        {
            sender.LastReadSeq = Math.Max(sender.LastReadSeq, message.Seq);
            sender.LastDeliveredSeq = Math.Max(sender.LastDeliveredSeq, message.Seq);
        }

        return message;
    }

    /// <summary>
    /// A message as the client reads it from history and from the socket: seq is a string over
    /// HTTP and a number over the WebSocket; content is contentJson parsed.
    /// </summary>
    public Dictionary<string, object?> MessageItem(Message message, bool seqAsNumber) => new()
    {
        ["msgId"] = message.MsgId.ToString(),
        ["conversationId"] = message.ConversationId.ToString(),
        ["conversationType"] = Conversations[message.ConversationId].Type,
        ["senderUserId"] = message.SenderUserId.ToString(),
        ["messageType"] = "USER",
        ["contentType"] = message.ContentType,
        ["messageRelationFlags"] = message.RelationFlags,
        ["contentJson"] = message.ContentJson,
        ["content"] = Json.Parse(message.ContentJson),
        ["sentAt"] = Json.Iso(message.SentAt),
        ["seq"] = seqAsNumber ? message.Seq : message.Seq.ToString()
    };

    /// <summary>A conversation as one member sees it: a private chat is titled after the peer.</summary>
    public Dictionary<string, object?> ConversationItem(Conversation conversation, long viewerId)
    {
        var viewer = conversation.MemberOf(viewerId)!;
        var peer = conversation.Type == "PRIVATE"
            ? Users[conversation.Members.First(m => m.UserId != viewerId).UserId]
            : null;
        return new()
        {
            ["conversationId"] = conversation.Id.ToString(),
            ["type"] = conversation.Type,
            ["title"] = peer?.DisplayName ?? conversation.Title,
            ["avatarUrl"] = peer?.AvatarUrl ?? conversation.AvatarUrl,
            ["announcement"] = conversation.Announcement,
            ["conversationKey"] = conversation.Key,
            ["lastMessageSeq"] = conversation.LastSeq.ToString(),
            ["lastMessageAt"] = conversation.LastMessageAt is { } at ? Json.Iso(at) : "",
            ["lastDeliveredSeq"] = viewer.LastDeliveredSeq.ToString(),
            ["lastReadSeq"] = viewer.LastReadSeq.ToString(),
            ["unreadCount"] = conversation.Messages.Count(m => m.Seq > viewer.LastReadSeq && m.SenderUserId != viewerId).ToString(),
            ["isHidden"] = viewer.Hidden
        };
    }

    /// <summary>Owner first, then admins, then members in the order they joined.</summary>
    public IEnumerable<object> MemberItems(Conversation conversation) =>
        conversation.Members
            .OrderBy(m => m.Role switch { "OWNER" => 0, "ADMIN" => 1, _ => 2 })
            .Select(m =>
            {
                var user = Users[m.UserId];
                return (object)new
                {
                    userId = user.Id.ToString(),
                    username = user.Username,
                    nickname = user.Nickname,
                    avatarUrl = user.AvatarUrl,
                    role = m.Role,
                    lastReadSeq = m.LastReadSeq.ToString()
                };
            });

    public object ChannelItem(Channel channel)
    {
        var conversation = Conversations[channel.ConversationId];
        return new
        {
            channelId = channel.Id.ToString(),
            conversationId = conversation.Id.ToString(),
            conversationName = conversation.Title,
            conversationAvatarUrl = conversation.AvatarUrl,
            conversationAnnouncement = conversation.Announcement,
            status = channel.Status,
            createdBy = channel.CreatedBy.ToString()
        };
    }

    public object UserProfile(User user) => new
    {
        userId = user.Id.ToString(),
        username = user.Username,
        nickname = user.Nickname,
        avatarUrl = user.AvatarUrl,
        gender = user.Gender,
        birthday = user.Birthday,
        signature = user.Signature
    };

    /// <summary>Queues a frame for the user's bound socket, if any.</summary>
    public void Push(Outbox outbox, long userId, string type, string msgId, long seq, object? payload)
    {
        if (Connections.TryGetValue(userId, out var connection))
        {
            outbox.Send(connection, type, msgId, seq, payload);
        }
    }
}
