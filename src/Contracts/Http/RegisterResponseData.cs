namespace SecurityChat.Client.Contracts.Http;

/// <summary>
/// Registration result; the client only checks the envelope code.
/// </summary>
public sealed class RegisterResponseData
{
    public string UserId { get; set; } = string.Empty;

    public string Username { get; set; } = string.Empty;
}
