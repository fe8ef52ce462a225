namespace SecurityChat.Client.Contracts.Http;

/// <summary>
/// Update body for a channel: its id and name, plus an avatar URL and an announcement that may be
/// null.
/// </summary>
public sealed class ChannelUpdateRequest
{
    public string ChannelId { get; set; } = string.Empty;

    public string ConversationName { get; set; } = string.Empty;

    public string? ConversationAvatarUrl { get; set; }

    public string? ConversationAnnouncement { get; set; }
}
