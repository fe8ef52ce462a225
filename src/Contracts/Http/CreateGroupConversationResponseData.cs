namespace SecurityChat.Client.Contracts.Http;

/// <summary>
/// Response data holding the id of a newly created group conversation.
/// </summary>
public sealed class CreateGroupConversationResponseData
{
    public string ConversationId { get; set; } = string.Empty;
}
