/*
 * Wraps friend request items in a list that starts empty, so it is never null.
 */
namespace SecurityChat.Client.Contracts.Http;

public sealed class FriendRequestPageData
{
    public List<FriendRequestItemResponseData> Items { get; set; } = new();
}
