/*
 * Pairs a request id with a boolean Accept flag, which stays false unless it is set.
 */
namespace SecurityChat.Client.Contracts.Http;

public sealed class FriendRequestHandleRequest
{
    public string RequestId { get; set; } = string.Empty;

    public bool Accept { get; set; }
}
