/*
 * Paging parameters that default to page one with twenty entries per page.
 */
namespace SecurityChat.Client.Contracts.Http;

public sealed class FriendRequestIncomingRequest
{
    public int Page { get; set; } = 1;

    public int PageSize { get; set; } = 20;
}
