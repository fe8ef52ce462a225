namespace SecurityChat.Client.Contracts.Ws;

/// <summary>
/// Asks for the messages of a conversation after AfterSeq; the server answers with chat.history.
/// </summary>
public sealed class WsChatPullPayload
{
    public string ConversationId { get; set; } = string.Empty;

    public long AfterSeq { get; set; }

    public int PageSize { get; set; }
}
