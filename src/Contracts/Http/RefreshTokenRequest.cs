/*
 * Holds one refresh token string, which defaults to empty rather than null.
 */
namespace SecurityChat.Client.Contracts.Http;

public sealed class RefreshTokenRequest
{
    public string RefreshToken { get; set; } = string.Empty;
}
