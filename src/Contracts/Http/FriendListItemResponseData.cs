namespace SecurityChat.Client.Contracts.Http;

/// <summary>
/// One entry of a friend list: the friend's user id, username, nickname, remark and avatar URL.
/// </summary>
public sealed class FriendListItemResponseData
{
    public string UserId { get; set; } = string.Empty;

    public string Username { get; set; } = string.Empty;

    public string Nickname { get; set; } = string.Empty;

    public string Remark { get; set; } = string.Empty;

    public string AvatarUrl { get; set; } = string.Empty;
}
