namespace SecurityChat.Client.Contracts.Http;

/// <summary>
/// One user found by a search: user id, username, nickname and status, all as strings.
/// </summary>
public sealed class UserSearchResponseData
{
    public string UserId { get; set; } = string.Empty;

    public string Username { get; set; } = string.Empty;

    public string Nickname { get; set; } = string.Empty;

    public string Status { get; set; } = string.Empty;
}
