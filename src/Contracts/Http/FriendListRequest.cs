/*
 * Paging parameters that default to the first page with ten entries per page.
 */
namespace SecurityChat.Client.Contracts.Http;

public sealed class FriendListRequest
{
    public int Page { get; set; } = 1;

    public int PageSize { get; set; } = 10;
}
