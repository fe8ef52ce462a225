/*
 * Takes WebSocket envelopes that have already been decoded and applies each one to the client's
 * stores and error banner, choosing the action by the envelope's message type. Route is the single
 * entry point. It sends delivery and read receipts straight to MessageStore, while sent
 * confirmations, system errors, history batches and incoming chats go through private helpers that
 * turn JSON payload fields into store calls or ChatMessageModel objects. Missing optional fields
 * get defaults such as "USER", "TEXT", "00", seq 0 or the current UTC time. Nested content JSON is
 * parsed again into separate elements for content, resource, related message and related users.
 */
using System.Text.Json;
using SecurityChat.Client.Models;
using SecurityChat.Client.Contracts.Ws;
using SecurityChat.Client.Services.Local;
using SecurityChat.Client.Stores;

namespace SecurityChat.Client.Services.Ws;

public sealed class WsMessageRouter
{
    private readonly WsConnectionStore _wsConnectionStore;
    private readonly MessageStore _messageStore;
    private readonly ChannelStore _channelStore;
    private readonly ErrorBannerModel _errorBanner;
    /// <summary>
    /// The router creates its own logger here instead of having one passed in; every Route call
    /// writes at least one entry through it.
    /// </summary>
    private readonly LogService _logService = new();

    public WsMessageRouter(
        WsConnectionStore wsConnectionStore,
        MessageStore messageStore,
        ChannelStore channelStore,
        ErrorBannerModel errorBanner)
    {
        _wsConnectionStore = wsConnectionStore;
        _messageStore = messageStore;
        _channelStore = channelStore;
        _errorBanner = errorBanner;
    }

    /// <summary>
    /// Each call first logs the full envelope and then handles it by type. Types with no case below
    /// produce only that start log entry and change no state.
    /// </summary>
    public async void Route(WsEnvelope envelope)
    {
        await _logService.WriteAsync("INFO", "WS_ROUTER", $"Route start: type={envelope.Type}, msgId={envelope.MsgId}, seq={envelope.Seq}, payload={envelope.Payload}");

        switch (envelope.Type)
        {
            // Being kicked marks the connection as disconnected and shows a fixed banner; nothing
            // here tries to reconnect.
            case WsMessageTypes.SystemKicked:
                _wsConnectionStore.MarkDisconnected("客户已被其它设备挤下线。");
                _errorBanner.Message = "当前账号已在另一台同类客户端上登录。";
                _errorBanner.IsVisible = true;
                break;

            case "system.error":
                HandleSystemError(envelope);
                break;

            case WsMessageTypes.ChatSent:
                HandleSent(envelope);
                break;

            case WsMessageTypes.ChatDelivered:
                // A delivery receipt needs only the payload's msgId; without it the receipt is
                // ignored.
                if (WsPayloadReader.TryGetString(envelope.Payload, "msgId", out string deliveredMsgId))
                    _messageStore.UpdateMessageStatus(deliveredMsgId, "DELIVERED");
                break;

            case WsMessageTypes.ChatRead:
                // Both conversationId and lastReadSeq must be present; if either is missing, no
                // read state changes.
                if (WsPayloadReader.TryGetString(envelope.Payload, "conversationId", out string readConversationId) &&
                    WsPayloadReader.TryGetLong(envelope.Payload, "lastReadSeq", out long lastReadSeq))
                {
                    _messageStore.MarkConversationRead(readConversationId, lastReadSeq);
                }

                break;

            case WsMessageTypes.ChatHistory:
                if (WsPayloadReader.TryGetString(envelope.Payload, "conversationId", out string conversationId))
                {
                    // CreateHistoryMessages is a lazy iterator, so the history items are parsed
                    // only when MergeHistory enumerates the sequence.
                    _messageStore.MergeHistory(conversationId, CreateHistoryMessages(envelope.Payload, conversationId));
                    await _logService.WriteAsync("INFO", "WS_ROUTER", $"chat.history merged, conversationId={conversationId}");
                }
                else
                {
                    await _logService.WriteAsync("WARN", "WS_ROUTER", $"chat.history missing conversationId, payload={envelope.Payload}");
                }
                break;

            case WsMessageTypes.ChatReceive:
                // A null result means the payload was not an object or was a SYSTEM message; both
                // cases are logged and nothing is stored.
                ChatMessageModel? message = CreateIncomingMessage(envelope, _channelStore);
                if (message is null)
                {
                    await _logService.WriteAsync("WARN", "WS_ROUTER", $"chat.receive create message failed, payload={envelope.Payload}");
                    break;
                }

                _messageStore.AddIncomingMessage(message);
                // The store's current conversation and item count are logged after the add, which
                // shows whether the new message reached the list being displayed.
                await _logService.WriteAsync(
                    "INFO",
                    "WS_ROUTER",
                    $"chat.receive stored, conversationId={message.ConversationId}, msgId={message.MsgId}, seq={message.Seq}, currentStoreConversationId={_messageStore.CurrentConversationId}, currentItemsCount={_messageStore.Items.Count}");
                break;
        }
    }

    /// <summary>
    /// Matches a server acknowledgement to the locally created message through clientMsgId; without
    /// that id the acknowledgement is dropped.
    /// </summary>
    private void HandleSent(WsEnvelope envelope)
    {
        if (!WsPayloadReader.TryGetString(envelope.Payload, "clientMsgId", out string clientMsgId))
            return;

        WsPayloadReader.TryGetString(envelope.Payload, "conversationId", out string conversationId);
        WsPayloadReader.TryGetString(envelope.Payload, "senderUserId", out string senderUserId);
        WsPayloadReader.TryGetString(envelope.Payload, "sentAt", out string sentAt);
        WsPayloadReader.TryGetString(envelope.Payload, "contentJson", out string contentJson);
        string text = WsPayloadReader.GetContentText(envelope.Payload);

        // The server's msgId and the envelope seq, turned into a string, replace the local
        // message's temporary identity, and its status becomes "SENT".
        _messageStore.ConfirmLocalMessage(
            clientMsgId,
            envelope.MsgId,
            conversationId,
            senderUserId,
            text,
            sentAt,
            envelope.Seq.ToString(),
            "SENT");

        // Rich content is written only when the server echoed a non-blank contentJson, keyed by
        // the same clientMsgId.
        if (!string.IsNullOrWhiteSpace(contentJson))
        {
            _messageStore.UpdateMessageContent(clientMsgId, contentJson);
        }
    }

    /// <summary>
    /// When the payload is not a JSON object, the code stays empty and the default text is used;
    /// otherwise the code, message and clientMsgId are read from the payload.
    /// </summary>
    private void HandleSystemError(WsEnvelope envelope)
    {
        string code = string.Empty;
        string message = "发送失败，请稍后重试。";
        string clientMsgId = string.Empty;

        if (envelope.Payload.ValueKind == JsonValueKind.Object)
        {
            WsPayloadReader.TryGetString(envelope.Payload, "code", out code);
            WsPayloadReader.TryGetString(envelope.Payload, "message", out message);
            WsPayloadReader.TryGetString(envelope.Payload, "clientMsgId", out clientMsgId);
        }

        string errorText = TranslateSystemError(code, message);
        // A failure tied to a particular send marks that message as failed with the same text the
        // banner shows; errors without clientMsgId only show the banner.
        if (!string.IsNullOrWhiteSpace(clientMsgId))
        {
            _messageStore.MarkMessageFailed(clientMsgId, errorText);
        }

        _errorBanner.Message = errorText;
        _errorBanner.IsVisible = true;
    }

    /// <summary>
    /// Turns the server's code and message into one of three fixed user-facing texts. The checks
    /// run in order, so a NOT_FOUND code whose message contains "friends" still gets the friendship
    /// text.
    /// </summary>
    private static string TranslateSystemError(string code, string message)
    {
        // The code comparison ignores case, so "forbidden" matches as well.
        if (string.Equals(code, "FORBIDDEN", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("好友", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("friends", StringComparison.OrdinalIgnoreCase))
        {
            return "你和对方已经不是好友了，暂时不能继续聊天，请先重新添加好友。";
        }

        if (string.Equals(code, "NOT_FOUND", StringComparison.OrdinalIgnoreCase))
            return "会话已失效或不存在，请刷新后重试。";

        return "发送失败，请稍后重试。";
    }

    /// <summary>
    /// fallbackConversationId fills in for any item that has no conversationId of its own. A
    /// missing or non-array "list" gives an empty sequence.
    /// </summary>
    private static IEnumerable<ChatMessageModel> CreateHistoryMessages(JsonElement payload, string fallbackConversationId)
    {
        if (payload.ValueKind != JsonValueKind.Object)
            yield break;

        if (!payload.TryGetProperty("list", out JsonElement list) ||
            list.ValueKind != JsonValueKind.Array)
            yield break;

        foreach (JsonElement item in list.EnumerateArray())
        {
            // Entries that are not objects, and SYSTEM messages, are skipped without stopping the
            // rest of the batch.
            if (item.ValueKind != JsonValueKind.Object)
                continue;

            WsPayloadReader.TryGetString(item, "conversationId", out string? conversationId);
            WsPayloadReader.TryGetString(item, "senderUserId", out string? senderUserId);
            WsPayloadReader.TryGetString(item, "messageType", out string? messageType);
            if (string.Equals(messageType, "SYSTEM", StringComparison.OrdinalIgnoreCase))
                continue;

            WsPayloadReader.TryGetString(item, "contentType", out string? contentType);
            WsPayloadReader.TryGetString(item, "messageRelationFlags", out string? messageRelationFlags);
            WsPayloadReader.TryGetString(item, "sentAt", out string? sentAtText);
            WsPayloadReader.TryGetString(item, "msgId", out string? msgId);
            WsPayloadReader.TryGetString(item, "contentJson", out string? contentJson);
            // When an item has no readable seq it gets 0.
            long seq = WsPayloadReader.TryGetLong(item, "seq", out long seqValue) ? seqValue : 0;

            string text = WsPayloadReader.GetContentText(item);

            // History messages are marked DELIVERED. An unparseable sentAt falls back to the
            // current UTC time instead of rejecting the item.
            yield return new ChatMessageModel
            {
                MsgId = msgId,
                ConversationId = string.IsNullOrWhiteSpace(conversationId) ? fallbackConversationId : conversationId,
                SenderUserId = senderUserId,
                Text = text,
                MessageType = string.IsNullOrWhiteSpace(messageType) ? "USER" : messageType,
                ContentType = string.IsNullOrWhiteSpace(contentType) ? "TEXT" : contentType,
                MessageRelationFlags = string.IsNullOrWhiteSpace(messageRelationFlags) ? "00" : messageRelationFlags,
                ContentJson = contentJson,
                Content = ParseJsonElement(contentJson),
                Resource = ParseJsonElement(ReadJsonProperty(contentJson, "resource")),
                RelatedMessage = ParseJsonElement(ReadJsonProperty(contentJson, "relatedMessage")),
                RelatedUsers = ParseJsonElement(ReadJsonProperty(contentJson, "relatedUsers")),
                Status = "DELIVERED",
                SentAt = DateTime.TryParse(sentAtText, out var sentAt) ? sentAt : DateTime.UtcNow,
                Seq = seq
            };
        }
    }

    /// <summary>
    /// Builds a live message. Unlike history items, its MsgId and Seq come from the envelope rather
    /// than from the payload.
    /// </summary>
    private static ChatMessageModel? CreateIncomingMessage(WsEnvelope envelope, ChannelStore channelStore)
    {
        if (envelope.Payload.ValueKind != JsonValueKind.Object)
            return null;

        WsPayloadReader.TryGetString(envelope.Payload, "conversationId", out string? conversationId);
        // With no conversationId, the channelId is resolved through the channel store. An unknown
        // channel leaves the conversation id as an empty string, and the message is still created.
        if (string.IsNullOrWhiteSpace(conversationId) &&
            WsPayloadReader.TryGetString(envelope.Payload, "channelId", out string? channelId))
        {
            conversationId = channelStore.GetByChannelId(channelId)?.ConversationId ?? string.Empty;
        }

        WsPayloadReader.TryGetString(envelope.Payload, "senderUserId", out string? senderUserId);
        WsPayloadReader.TryGetString(envelope.Payload, "messageType", out string? messageType);
        if (string.Equals(messageType, "SYSTEM", StringComparison.OrdinalIgnoreCase))
            return null;

        WsPayloadReader.TryGetString(envelope.Payload, "contentType", out string? contentType);
        WsPayloadReader.TryGetString(envelope.Payload, "messageRelationFlags", out string? messageRelationFlags);
        WsPayloadReader.TryGetString(envelope.Payload, "sentAt", out string? sentAt);
        WsPayloadReader.TryGetString(envelope.Payload, "contentJson", out string? contentJson);
        string text = WsPayloadReader.GetContentText(envelope.Payload);

        return new ChatMessageModel
        {
            MsgId = envelope.MsgId,
            ConversationId = conversationId,
            SenderUserId = senderUserId,
            Text = text,
            MessageType = string.IsNullOrWhiteSpace(messageType) ? "USER" : messageType,
            ContentType = string.IsNullOrWhiteSpace(contentType) ? "TEXT" : contentType,
            MessageRelationFlags = string.IsNullOrWhiteSpace(messageRelationFlags) ? "00" : messageRelationFlags,
            ContentJson = contentJson,
            Content = ParseJsonElement(contentJson),
            Resource = ParseJsonElement(ReadJsonProperty(contentJson, "resource")),
            RelatedMessage = ParseJsonElement(ReadJsonProperty(contentJson, "relatedMessage")),
            RelatedUsers = ParseJsonElement(ReadJsonProperty(contentJson, "relatedUsers")),
            Status = "DELIVERED",
            SentAt = DateTime.TryParse(sentAt, out var sentAtValue) ? sentAtValue : DateTime.UtcNow,
            Seq = envelope.Seq
        };
    }

    /// <summary>
    /// Returns null for blank input or text that fails to parse as JSON, so a bad contentJson
    /// leaves Content empty instead of throwing.
    /// </summary>
    private static JsonElement? ParseJsonElement(string? rawJson)
    {
        if (string.IsNullOrWhiteSpace(rawJson))
            return null;

        try
        {
            return JsonSerializer.Deserialize<JsonElement>(rawJson);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Reparses rawJson on every call, so each message parses its contentJson four times in total.
    /// String values come back unquoted, while objects and arrays come back as raw JSON text.
    /// </summary>
    private static string? ReadJsonProperty(string? rawJson, string propertyName)
    {
        if (string.IsNullOrWhiteSpace(rawJson))
            return null;

        try
        {
            JsonElement root = JsonSerializer.Deserialize<JsonElement>(rawJson);
            if (root.ValueKind != JsonValueKind.Object)
                return null;

            // For example, with {"resource":{"url":"a"}} this returns {"url":"a"}, which
            // ParseJsonElement turns into an element. A plain string value such as "abc" is not
            // valid JSON, so the later parse gives null.
            return root.TryGetProperty(propertyName, out JsonElement value) ? value.ValueKind switch
            {
                JsonValueKind.String => value.GetString(),
                JsonValueKind.Object or JsonValueKind.Array => value.GetRawText(),
                _ => value.ToString()
            } : null;
        }
        catch
        {
            // A malformed rawJson, or a root that is not an object, gives null instead of an
            // exception.
            return null;
        }
    }
}
