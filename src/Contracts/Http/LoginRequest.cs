namespace SecurityChat.Client.Contracts.Http;

/// <summary>
/// Login body carrying a username and a password.
/// </summary>
public sealed class LoginRequest
{
    public string Username { get; set; } = string.Empty;

    public string Password { get; set; } = string.Empty;
}
