namespace SecurityChat.Client.Contracts.Http;

/// <summary>
/// Request body that sets or clears the hidden flag of one conversation.
/// </summary>
public sealed class ConversationSetHiddenRequest
{
    public string ConversationId { get; set; } = string.Empty;

    public bool IsHidden { get; set; }
}
