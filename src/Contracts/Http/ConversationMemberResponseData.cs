namespace SecurityChat.Client.Contracts.Http;

/// <summary>
/// Member row of a conversation or channel; LastReadSeq is a string, parsed for read receipts.
/// </summary>
public sealed class ConversationMemberResponseData
{
    public string UserId { get; set; } = string.Empty;

    public string Username { get; set; } = string.Empty;

    public string Nickname { get; set; } = string.Empty;

    public string AvatarUrl { get; set; } = string.Empty;

    public string Role { get; set; } = string.Empty;

    public string? LastReadSeq { get; set; }
}
