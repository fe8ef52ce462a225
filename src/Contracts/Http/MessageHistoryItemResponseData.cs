namespace SecurityChat.Client.Contracts.Http;

/// <summary>
/// One stored message; the same fields as an item of the WS chat.history list. ContentJson is the
/// content object as sent, Content the same object parsed.
/// </summary>
public sealed class MessageHistoryItemResponseData
{
    public string MsgId { get; set; } = string.Empty;

    public string ConversationId { get; set; } = string.Empty;

    public string SenderUserId { get; set; } = string.Empty;

    public string MessageType { get; set; } = string.Empty;

    public string ContentType { get; set; } = string.Empty;

    public string MessageRelationFlags { get; set; } = string.Empty;

    public string ContentJson { get; set; } = string.Empty;

    public MessageContentData? Content { get; set; }

    public string SentAt { get; set; } = string.Empty;

    public long Seq { get; set; }
}
