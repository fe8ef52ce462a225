/*
 * Wraps a page of friend list items; Items starts as an empty list and is never null.
 */
namespace SecurityChat.Client.Contracts.Http;

public sealed class FriendListPageData
{
    public List<FriendListItemResponseData> Items { get; set; } = new();
}
