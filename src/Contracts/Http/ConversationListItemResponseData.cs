namespace SecurityChat.Client.Contracts.Http;

/// <summary>
/// Sequence numbers, counts and times arrive as strings and are parsed by the callers, so a value
/// that does not parse keeps the old one instead of failing the whole list.
/// </summary>
public sealed class ConversationListItemResponseData
{
    public string ConversationId { get; set; } = string.Empty;

    public string Type { get; set; } = string.Empty;

    public string? Title { get; set; }

    public string? AvatarUrl { get; set; }

    public string? Announcement { get; set; }

    /// <summary>
    /// "private:{userId1}:{userId2}" for private chats; the peer id is taken from it.
    /// </summary>
    public string? ConversationKey { get; set; }

    public string? LastMessageSeq { get; set; }

    public string? LastMessageAt { get; set; }

    public string? LastDeliveredSeq { get; set; }

    public string? LastReadSeq { get; set; }

    public string? UnreadCount { get; set; }

    /// <summary>
    /// Nullable so that a missing isHidden field keeps the current state.
    /// </summary>
    public bool? IsHidden { get; set; }
}
