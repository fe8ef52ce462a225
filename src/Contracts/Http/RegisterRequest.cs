namespace SecurityChat.Client.Contracts.Http;

/// <summary>
/// Registration body with the username, password and nickname for a new account.
/// </summary>
public sealed class RegisterRequest
{
    public string Username { get; set; } = string.Empty;

    public string Password { get; set; } = string.Empty;

    public string Nickname { get; set; } = string.Empty;
}
