namespace SecurityChat.Client.Contracts.Http;

/// <summary>
/// A location channel and the conversation its messages go to; CreatedBy is the owner's user id.
/// </summary>
public sealed class ChannelResponseData
{
    public string ChannelId { get; set; } = string.Empty;

    public string ConversationId { get; set; } = string.Empty;

    public string ConversationName { get; set; } = string.Empty;

    public string ConversationAvatarUrl { get; set; } = string.Empty;

    public string ConversationAnnouncement { get; set; } = string.Empty;

    public string Status { get; set; } = string.Empty;

    public string CreatedBy { get; set; } = string.Empty;
}
