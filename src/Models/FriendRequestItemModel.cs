namespace SecurityChat.Client.Models;

/// <summary>
/// Plain data row of the incoming or outgoing friend requests, with no change notification.
/// Direction is "INCOMING" or "OUTGOING".
/// </summary>
public sealed class FriendRequestItemModel
{
    public string RequestId { get; set; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;

    public string Message { get; set; } = string.Empty;

    public string Status { get; set; } = string.Empty;

    public string Direction { get; set; } = string.Empty;
}
