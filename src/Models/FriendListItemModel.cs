namespace SecurityChat.Client.Models;

/// <summary>
/// Plain data row of the friend list, with no change notification. Status is "READY" for a loaded
/// friend.
/// </summary>
public sealed class FriendListItemModel
{
    public string UserId { get; set; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;

    public string AvatarUrl { get; set; } = string.Empty;

    public string Status { get; set; } = string.Empty;
}
