namespace SecurityChat.Client.Contracts.Http;

/// <summary>
/// Token pair of login and refresh replies; the expiry times arrive as strings and are parsed by
/// the caller.
/// </summary>
public sealed class LoginResponseData
{
    public string AccessToken { get; set; } = string.Empty;

    public string AccessTokenExpireAt { get; set; } = string.Empty;

    public string RefreshToken { get; set; } = string.Empty;

    public string RefreshTokenExpireAt { get; set; } = string.Empty;
}
