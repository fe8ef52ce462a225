namespace SecurityChat.Client.Contracts.Http;

/// <summary>
/// Profile of the signed-in user or of another user looked up by id.
/// </summary>
public sealed class CurrentUserResponseData
{
    public string UserId { get; set; } = string.Empty;

    public string Username { get; set; } = string.Empty;

    public string Nickname { get; set; } = string.Empty;

    public string AvatarUrl { get; set; } = string.Empty;

    public string Gender { get; set; } = string.Empty;

    public string Birthday { get; set; } = string.Empty;

    public string Signature { get; set; } = string.Empty;
}
