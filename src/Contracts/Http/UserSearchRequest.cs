/*
 * Holds one keyword string, initialised empty rather than null.
 */
namespace SecurityChat.Client.Contracts.Http;

public sealed class UserSearchRequest
{
    public string Keyword { get; set; } = string.Empty;
}
