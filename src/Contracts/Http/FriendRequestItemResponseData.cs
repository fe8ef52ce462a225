namespace SecurityChat.Client.Contracts.Http;

/// <summary>
/// One friend request; the same shape serves the received and the sent list.
/// </summary>
public sealed class FriendRequestItemResponseData
{
    public string RequestId { get; set; } = string.Empty;

    public string FromUserId { get; set; } = string.Empty;

    public string FromUsername { get; set; } = string.Empty;

    public string ToUserId { get; set; } = string.Empty;

    public string ToUsername { get; set; } = string.Empty;

    public string Message { get; set; } = string.Empty;

    public string Status { get; set; } = string.Empty;
}
