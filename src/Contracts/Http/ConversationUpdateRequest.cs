namespace SecurityChat.Client.Contracts.Http;

/// <summary>
/// Update body for a conversation: its id and title, plus an avatar URL and an announcement that
/// may be null.
/// </summary>
public sealed class ConversationUpdateRequest
{
    public string ConversationId { get; set; } = string.Empty;

    public string Title { get; set; } = string.Empty;

    public string? AvatarUrl { get; set; }

    public string? Announcement { get; set; }
}
