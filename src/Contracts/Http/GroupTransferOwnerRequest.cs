namespace SecurityChat.Client.Contracts.Http;

/// <summary>
/// Holds a conversation id and a target user id, both empty strings until assigned.
/// </summary>
public sealed class GroupTransferOwnerRequest
{
    public string ConversationId { get; set; } = string.Empty;

    public string TargetUserId { get; set; } = string.Empty;
}
