/*
 * Extends UserInfo with a Nickname string that defaults to empty.
 */
namespace SecurityChat.Client.Contracts.Http;

public sealed class UpdateCurrentUserRequest : UserInfo
{
    public string Nickname { get; set; } = string.Empty;
}
