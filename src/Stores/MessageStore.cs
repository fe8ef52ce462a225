using System.Collections.ObjectModel;
using System.Text.Json;
using System.Text.Json.Nodes;
using SecurityChat.Client.Contracts.Http;
using SecurityChat.Client.Models;
using SecurityChat.Client.Services.Http;

namespace SecurityChat.Client.Stores;

/// <summary>
/// Messages of every conversation, cached per conversation in seq order; Items shows the current
/// one. A local echo stays findable by its clientMsgId after the server confirmed it. Used on the
/// UI thread only, and every change raises ConversationMessagesChanged with its conversation id.
/// </summary>
public sealed class MessageStore
{
    private const int HistoryPageSize = 50;

    private readonly Dictionary<string, List<ChatMessageModel>> _conversations = new(StringComparer.Ordinal);
    /// <summary>
    /// clientMsgId -> local echo. Kept after the confirm swapped in the server MsgId, because the
    /// router and the chat view model still address the echo by its clientMsgId.
    /// </summary>
    private readonly Dictionary<string, ChatMessageModel> _localMessages = new(StringComparer.Ordinal);

    public event Action<string?>? ConversationMessagesChanged;

    public ObservableCollection<ChatMessageModel> Items { get; } = new();

    public string CurrentConversationId { get; private set; } = string.Empty;

    public void SwitchConversation(string conversationId)
    {
        // Items always mirrors the current conversation, so switching to it again changes nothing.
        if (string.Equals(conversationId, CurrentConversationId, StringComparison.Ordinal))
        {
            return;
        }

        CurrentConversationId = conversationId;
        Items.Clear();
        if (_conversations.TryGetValue(conversationId, out var list))
        {
            foreach (var message in list)
            {
                Items.Add(message);
            }
        }
    }

    public async Task LoadHistoryAsync(MessageApiClient messageApiClient, string accessToken, string conversationId)
    {
        await FetchAndMergeAsync(messageApiClient, accessToken, new MessageHistoryRequest
        {
            ConversationId = conversationId,
            PageSize = HistoryPageSize
        });
    }

    /// <summary>
    /// Pages are fetched until a short one, so a conversation far behind the server is caught up
    /// completely; a page that does not move past afterSeq ends the pull too.
    /// </summary>
    public async Task PullAfterSeqAsync(MessageApiClient messageApiClient, string accessToken, string conversationId, long afterSeq)
    {
        while (true)
        {
            var page = await FetchAndMergeAsync(messageApiClient, accessToken, new MessageHistoryRequest
            {
                ConversationId = conversationId,
                AfterSeq = afterSeq,
                PageSize = HistoryPageSize
            });
            var pageLastSeq = page.Count == 0 ? 0 : page.Max(x => x.Seq);
            if (page.Count < HistoryPageSize || pageLastSeq <= afterSeq)
            {
                return;
            }

            afterSeq = pageLastSeq;
        }
    }

    /// <summary>
    /// The messages are enumerated once, here, because the router builds them lazily from the
    /// payload.
    /// </summary>
    public void MergeHistory(string conversationId, IEnumerable<ChatMessageModel> messages)
    {
        foreach (var message in messages)
        {
            Merge(conversationId, message);
        }

        ConversationMessagesChanged?.Invoke(conversationId);
    }

    public void AddIncomingMessage(ChatMessageModel message)
    {
        // A receive for an unknown channel comes with no conversation and has no list to go to.
        if (string.IsNullOrWhiteSpace(message.ConversationId))
        {
            return;
        }

        Merge(message.ConversationId, message);
        ConversationMessagesChanged?.Invoke(message.ConversationId);
    }

    /// <summary>
    /// The echo (MsgId = clientMsgId, Seq 0) goes to the end of its conversation, below everything
    /// the server has numbered so far.
    /// </summary>
    public void AddLocalMessage(ChatMessageModel message)
    {
        _localMessages[message.MsgId] = message;
        GetOrCreateList(message.ConversationId).Add(message);
        if (IsCurrent(message.ConversationId))
        {
            Items.Add(message);
        }

        ConversationMessagesChanged?.Invoke(message.ConversationId);
    }

    /// <summary>
    /// Blank arguments are keys the server left out, and the echo keeps its own value for them. The
    /// echo stays in the conversation it was added to, so conversationId is not needed here.
    /// </summary>
    public void ConfirmLocalMessage(string clientMsgId, string serverMsgId, string conversationId, string senderUserId, string text, string sentAt, string seq, string status)
    {
        if (!_localMessages.TryGetValue(clientMsgId, out var message))
        {
            return;
        }

        if (!string.IsNullOrWhiteSpace(serverMsgId))
        {
            message.MsgId = serverMsgId;
        }

        if (!string.IsNullOrWhiteSpace(senderUserId))
        {
            message.SenderUserId = senderUserId;
        }

        if (!string.IsNullOrWhiteSpace(text))
        {
            message.Text = text;
        }

        if (DateTime.TryParse(sentAt, out var sentAtValue))
        {
            message.SentAt = sentAtValue;
        }

        // The router passes "0" when the envelope had no seq.
        if (long.TryParse(seq, out var seqValue) && seqValue > 0)
        {
            message.Seq = seqValue;
        }

        if (!string.IsNullOrWhiteSpace(status))
        {
            message.Status = status;
        }

        var list = GetOrCreateList(message.ConversationId);
        // The same message may already be cached from a receive or a history page; the echo,
        // which the clientMsgId still finds, is the copy that stays.
        foreach (var duplicate in list.Where(x => x != message && IsSameMessage(x, message)).ToList())
        {
            list.Remove(duplicate);
            if (IsCurrent(message.ConversationId))
            {
                Items.Remove(duplicate);
            }
        }

        MoveIntoSeqOrder(list, message);
        ConversationMessagesChanged?.Invoke(message.ConversationId);
    }

    public void UpdateMessageStatus(string msgId, string status)
    {
        var message = FindMessage(msgId);
        if (message is null)
        {
            return;
        }

        message.Status = status;
        ConversationMessagesChanged?.Invoke(message.ConversationId);
    }

    /// <summary>
    /// Sets READ on the sequenced messages up to lastReadSeq. Without markMessageStatusAsRead
    /// nothing changes: the store keeps no read position of its own.
    /// </summary>
    public void MarkConversationRead(string conversationId, long lastReadSeq, bool markMessageStatusAsRead = true)
    {
        if (!markMessageStatusAsRead || !_conversations.TryGetValue(conversationId, out var list))
        {
            return;
        }

        foreach (var message in list.Where(x => x.Seq > 0 && x.Seq <= lastReadSeq))
        {
            message.Status = "READ";
        }

        ConversationMessagesChanged?.Invoke(conversationId);
    }

    /// <summary>
    /// Safe to repeat: the router and the chat view model both report the same rejection.
    /// </summary>
    public void MarkMessageFailed(string clientMsgId, string reason)
    {
        var message = FindMessage(clientMsgId);
        if (message is null)
        {
            return;
        }

        message.Status = "FAILED";
        message.FailureReason = reason;
        ConversationMessagesChanged?.Invoke(message.ConversationId);
    }

    /// <summary>
    /// Writes the "recalled" snapshot ChatMessageModel reads ({userId, nickname, recalledAt}) into
    /// the content JSON, keeping the rest of the content.
    /// </summary>
    public void UpdateMessageRecalled(string msgId, string recalledByUserId, string recalledNickname, DateTime recalledAt)
    {
        var message = FindMessage(msgId);
        if (message is null)
        {
            return;
        }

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
            ["userId"] = recalledByUserId,
            ["nickname"] = recalledNickname,
            ["recalledAt"] = recalledAt.ToUniversalTime().ToString("O")
        };
        ApplyContent(message, content.ToJsonString());
        message.Status = "REVOKED";
        ConversationMessagesChanged?.Invoke(message.ConversationId);
    }

    public void UpdateMessageContent(string msgId, string contentJson)
    {
        var message = FindMessage(msgId);
        if (message is null)
        {
            return;
        }

        ApplyContent(message, contentJson);
        ConversationMessagesChanged?.Invoke(message.ConversationId);
    }

    /// <summary>
    /// "" when the message is unknown. Accepts a clientMsgId as well as a server MsgId.
    /// </summary>
    public string GetConversationIdByMessageId(string msgId)
    {
        return FindMessage(msgId)?.ConversationId ?? string.Empty;
    }

    public ChatMessageModel? GetLastMessage(string conversationId)
    {
        return _conversations.TryGetValue(conversationId, out var list) ? list.LastOrDefault() : null;
    }

    public long GetLastSeq(string conversationId)
    {
        return _conversations.TryGetValue(conversationId, out var list) && list.Count > 0 ? list.Max(x => x.Seq) : 0;
    }

    /// <summary>
    /// Every cached Seq was given by the server (echoes hold 0 until confirmed), so the highest one
    /// is also how far this conversation is synced; 0 means nothing is.
    /// </summary>
    public long GetLastSyncedSeq(string conversationId)
    {
        return GetLastSeq(conversationId);
    }

    private async Task<List<MessageHistoryItemResponseData>> FetchAndMergeAsync(MessageApiClient messageApiClient, string accessToken, MessageHistoryRequest request)
    {
        var response = await messageApiClient.GetHistoryAsync(request, accessToken);
        if (response?.Code != "OK" || response.Data is null)
        {
            return new List<MessageHistoryItemResponseData>();
        }

        // SYSTEM items are skipped, as in the router's chat.history.
        MergeHistory(request.ConversationId, response.Data
            .Where(x => !string.Equals(x.MessageType, "SYSTEM", StringComparison.OrdinalIgnoreCase))
            .Select(x => CreateHistoryMessage(x, request.ConversationId)));
        return response.Data;
    }

    /// <summary>
    /// Maps a history item as WsMessageRouter maps a chat.history item: DELIVERED, USER/TEXT/"00"
    /// defaults, the text from content.content or else from contentJson.
    /// </summary>
    private static ChatMessageModel CreateHistoryMessage(MessageHistoryItemResponseData item, string fallbackConversationId)
    {
        var message = new ChatMessageModel
        {
            MsgId = item.MsgId,
            ConversationId = string.IsNullOrWhiteSpace(item.ConversationId) ? fallbackConversationId : item.ConversationId,
            SenderUserId = item.SenderUserId,
            MessageType = string.IsNullOrWhiteSpace(item.MessageType) ? "USER" : item.MessageType,
            ContentType = string.IsNullOrWhiteSpace(item.ContentType) ? "TEXT" : item.ContentType,
            MessageRelationFlags = string.IsNullOrWhiteSpace(item.MessageRelationFlags) ? "00" : item.MessageRelationFlags,
            Status = "DELIVERED",
            SentAt = DateTime.TryParse(item.SentAt, out var sentAt) ? sentAt : DateTime.UtcNow,
            Seq = item.Seq
        };
        ApplyContent(message, item.ContentJson);
        message.Text = !string.IsNullOrWhiteSpace(item.Content?.Content)
            ? item.Content.Content
            : message.Content is { ValueKind: JsonValueKind.Object } content &&
              content.TryGetProperty("content", out var text) &&
              text.ValueKind == JsonValueKind.String
                ? text.GetString() ?? string.Empty
                : string.Empty;
        return message;
    }

    /// <summary>
    /// Sets the raw JSON and the parts read from it; blank or malformed JSON leaves them null.
    /// </summary>
    private static void ApplyContent(ChatMessageModel message, string contentJson)
    {
        message.ContentJson = contentJson;
        JsonElement? content = null;
        try
        {
            if (!string.IsNullOrWhiteSpace(contentJson))
            {
                content = JsonSerializer.Deserialize<JsonElement>(contentJson);
            }
        }
        catch (JsonException)
        {
        }

        message.Content = content;
        message.Resource = ReadPart(content, "resource");
        message.RelatedMessage = ReadPart(content, "relatedMessage");
        message.RelatedUsers = ReadPart(content, "relatedUsers");
    }

    private static JsonElement? ReadPart(JsonElement? content, string propertyName)
    {
        return content is { ValueKind: JsonValueKind.Object } root &&
               root.TryGetProperty(propertyName, out var value) &&
               value.ValueKind is JsonValueKind.Object or JsonValueKind.Array
            ? value
            : null;
    }

    /// <summary>
    /// A message already cached (same MsgId or Seq) is not added again; the server copy's content
    /// replaces the cached one, so a recall marked while this client was away shows.
    /// </summary>
    private void Merge(string conversationId, ChatMessageModel message)
    {
        var list = GetOrCreateList(conversationId);
        var existing = list.FirstOrDefault(x => IsSameMessage(x, message));
        if (existing is null)
        {
            var index = SeqIndex(list, message);
            list.Insert(index, message);
            if (IsCurrent(conversationId))
            {
                Items.Insert(index, message);
            }

            return;
        }

        if (!string.IsNullOrWhiteSpace(message.ContentJson) &&
            !string.Equals(existing.ContentJson, message.ContentJson, StringComparison.Ordinal))
        {
            ApplyContent(existing, message.ContentJson);
        }
    }

    /// <summary>
    /// A confirmed echo keeps its place unless that breaks the seq order, so echoes sent after it
    /// and still unnumbered stay below it. An echo confirmed without a Seq stays where it is.
    /// </summary>
    private void MoveIntoSeqOrder(List<ChatMessageModel> list, ChatMessageModel message)
    {
        var index = list.IndexOf(message);
        if (message.Seq == 0 ||
            list.Take(index).All(x => x.Seq <= message.Seq) &&
            list.Skip(index + 1).All(x => x.Seq == 0 || x.Seq > message.Seq))
        {
            return;
        }

        list.RemoveAt(index);
        var newIndex = SeqIndex(list, message);
        list.Insert(newIndex, message);
        if (IsCurrent(message.ConversationId))
        {
            Items.Move(index, newIndex);
        }
    }

    /// <summary>
    /// Before the first message with a higher Seq, else at the end: unnumbered echoes keep their
    /// place, and an item without Seq goes before every numbered one.
    /// </summary>
    private static int SeqIndex(List<ChatMessageModel> list, ChatMessageModel message)
    {
        var index = list.FindIndex(x => x.Seq > message.Seq);
        return index < 0 ? list.Count : index;
    }

    private static bool IsSameMessage(ChatMessageModel cached, ChatMessageModel message)
    {
        return (!string.IsNullOrWhiteSpace(message.MsgId) && string.Equals(cached.MsgId, message.MsgId, StringComparison.Ordinal)) ||
               (message.Seq > 0 && cached.Seq == message.Seq);
    }

    private ChatMessageModel? FindMessage(string msgId)
    {
        if (string.IsNullOrWhiteSpace(msgId))
        {
            return null;
        }

        return _localMessages.TryGetValue(msgId, out var local)
            ? local
            : _conversations.Values.SelectMany(x => x).FirstOrDefault(x => string.Equals(x.MsgId, msgId, StringComparison.Ordinal));
    }

    private List<ChatMessageModel> GetOrCreateList(string conversationId)
    {
        if (!_conversations.TryGetValue(conversationId, out var list))
        {
            list = new List<ChatMessageModel>();
            _conversations[conversationId] = list;
        }

        return list;
    }

    private bool IsCurrent(string conversationId)
    {
        return string.Equals(conversationId, CurrentConversationId, StringComparison.Ordinal);
    }
}
