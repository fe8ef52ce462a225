/*
 * Holds one friend user id string, initialised empty so it is never null.
 */
namespace SecurityChat.Client.Contracts.Http;

public sealed class FriendDeleteRequest
{
    public string FriendUserId { get; set; } = string.Empty;
}
