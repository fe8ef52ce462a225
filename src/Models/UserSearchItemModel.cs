namespace SecurityChat.Client.Models;

/// <summary>
/// Plain data row of the user search results, with no change notification.
/// </summary>
public sealed class UserSearchItemModel
{
    public string UserId { get; set; } = string.Empty;

    public string Username { get; set; } = string.Empty;

    public string Nickname { get; set; } = string.Empty;

    public string Status { get; set; } = string.Empty;
}
