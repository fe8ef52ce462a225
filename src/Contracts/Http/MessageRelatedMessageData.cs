namespace SecurityChat.Client.Contracts.Http;

/// <summary>
/// The message being replied to, with a snapshot of its text at the time of the reply.
/// </summary>
public sealed class MessageRelatedMessageData
{
    public string RelatedMessageId { get; set; } = string.Empty;

    public string SenderUserId { get; set; } = string.Empty;

    public string SenderDisplayName { get; set; } = string.Empty;

    public string ContentSnapshot { get; set; } = string.Empty;

    public string MessagePreview { get; set; } = string.Empty;
}
