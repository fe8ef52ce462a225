namespace SecurityChat.Client.Contracts.Http;

/// <summary>
/// Fetches one conversation by id; "Read" means read it, not mark it read.
/// </summary>
public sealed class ConversationReadRequest
{
    public string ConversationId { get; set; } = string.Empty;
}
