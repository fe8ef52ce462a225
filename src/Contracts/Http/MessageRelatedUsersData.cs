namespace SecurityChat.Client.Contracts.Http;

/// <summary>
/// Users mentioned in a message, with the names they had when it was sent.
/// </summary>
public sealed class MessageRelatedUsersData
{
    public List<string> MentionedUserIds { get; set; } = new();

    public List<UserSnapshot> UserSnapshots { get; set; } = new();

    public sealed class UserSnapshot
    {
        public string UserId { get; set; } = string.Empty;

        public string DisplayName { get; set; } = string.Empty;
    }
}
