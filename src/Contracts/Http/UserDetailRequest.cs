/*
 * Holds one user id string, initialised empty rather than null.
 */
namespace SecurityChat.Client.Contracts.Http;

public sealed class UserDetailRequest
{
    public string UserId { get; set; } = string.Empty;
}
