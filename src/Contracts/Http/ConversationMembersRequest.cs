namespace SecurityChat.Client.Contracts.Http;

/// <summary>
/// Request body naming, by id, the conversation whose member list is wanted.
/// </summary>
public sealed class ConversationMembersRequest
{
    public string ConversationId { get; set; } = string.Empty;
}
