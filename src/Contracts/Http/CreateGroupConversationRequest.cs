namespace SecurityChat.Client.Contracts.Http;

/// <summary>
/// Request to create a group from a name and the user ids of its first members.
/// </summary>
public sealed class CreateGroupConversationRequest
{
    public string Name { get; set; } = string.Empty;

    public List<string> MemberUserIds { get; set; } = new();
}
