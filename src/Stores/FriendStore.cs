/*
 * Keeps client-side lists of friends, incoming requests and outgoing requests, filled page by page
 * from FriendApiClient and changed in place after send, handle and delete calls. Each list has its
 * own 1-based page counter and has-more flag. The reset entry points set these back to page 1
 * before fetching, and the next-page methods step the counter before fetching. Handling and
 * deleting change the local lists only after the server answers with code "OK". Every step is
 * written through LogService.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using SecurityChat.Client.Contracts.Http;
using SecurityChat.Client.Models;
using SecurityChat.Client.Services.Http;
using SecurityChat.Client.Services.Local;

namespace SecurityChat.Client.Stores;

public sealed class FriendStore
{
    private readonly LogService _logService = new();

    /// <summary>
    /// Observable so that bound views see the in-place Add, Insert, Remove and Clear calls made by
    /// the methods below.
    /// </summary>
    public ObservableCollection<FriendListItemModel> Friends { get; } = new();
    public ObservableCollection<FriendRequestItemModel> IncomingRequests { get; } = new();
    public ObservableCollection<FriendRequestItemModel> OutgoingRequests { get; } = new();

    private const int RequestPageSize = 10;

    private const int FriendPageSize = 10;

    /// <summary>
    /// Page numbers start at 1 and are sent as-is to the API; they change only through the reset
    /// and next-page methods.
    /// </summary>
    public int IncomingPage { get; private set; } = 1;

    public int OutgoingPage { get; private set; } = 1;

    public int FriendPage { get; private set; } = 1;

    /// <summary>
    /// Guessed from page fullness rather than a server total, so it can stay true after the last
    /// page until an empty or short page turns it off.
    /// </summary>
    public bool HasMoreFriends { get; private set; }

    public bool HasMoreIncoming { get; private set; }

    public bool HasMoreOutgoing { get; private set; }

    /// <summary>
    /// Runs sequentially: the friends fetch finishes before both request lists are refetched from
    /// page 1.
    /// </summary>
    public async Task LoadAsync(FriendApiClient apiClient, string accessToken)
    {
        await _logService.WriteAsync("INFO", "FRIEND", "Load friends and requests start", null);

        await LoadFriendsAsync(apiClient, accessToken);
        await RefreshRequestsAsync(apiClient, accessToken);

        await _logService.WriteAsync("INFO", "FRIEND", "Load friends and requests done", null);
    }

    public async Task LoadFriendsAsync(FriendApiClient apiClient, string accessToken)
    {
        FriendPage = 1;
        HasMoreFriends = true;
        await LoadFriendPageAsync(apiClient, accessToken, true);
    }

    public async Task LoadNextFriendPageAsync(FriendApiClient apiClient, string accessToken)
    {
        // Once a short, empty or failed page has cleared the flag, further calls make no request
        // until LoadFriendsAsync runs again.
        if (!HasMoreFriends)
            return;
        // The counter moves forward before the fetch, so a failed fetch leaves it on the failed
        // page with HasMoreFriends false.
        FriendPage += 1;
        await LoadFriendPageAsync(apiClient, accessToken, false);
    }

    private async Task LoadFriendPageAsync(FriendApiClient apiClient, string accessToken, bool reset)
    {
        var friendsResponse = await apiClient.GetFriendListAsync(FriendPage, FriendPageSize, accessToken);

        // Clearing happens after the await, so old items stay visible during the call; on reset
        // the list is emptied even when the response fails.
        if (reset)
        {
            Friends.Clear();
        }

        if (friendsResponse?.Code == "OK" && friendsResponse.Data != null)
        {
            foreach (var item in friendsResponse.Data)
            {
                // Falls back from Remark to Nickname to Username, then to UserId; for example, a
                // blank Remark and Nickname "Ann" give "Ann".
                var displayName = !string.IsNullOrWhiteSpace(item.Remark)
                    ? item.Remark
                    : (!string.IsNullOrWhiteSpace(item.Nickname) ? item.Nickname : item.Username);

                Friends.Add(new FriendListItemModel
                {
                    UserId = item.UserId,
                    DisplayName = string.IsNullOrWhiteSpace(displayName) ? item.UserId : displayName,
                    AvatarUrl = item.AvatarUrl,
                    Status = "READY"
                });
            }

            // A full page of 10 keeps paging on: with 20 friends, pages 1 and 2 set true and page
            // 3 returns nothing and sets false.
            HasMoreFriends = friendsResponse.Data.Count >= FriendPageSize;
        }
        else
        {
            HasMoreFriends = false;
        }

        await _logService.WriteAsync("INFO", "FRIEND", $"Friend list loaded, count={Friends.Count}", null);
    }

    public async Task RefreshRequestsAsync(FriendApiClient apiClient, string accessToken)
    {
        IncomingPage = 1;
        OutgoingPage = 1;
        HasMoreIncoming = true;
        HasMoreOutgoing = true;
        // LoadRequestsAsync does not touch the page counters, so this method sets them back to 1
        // first.
        await LoadRequestsAsync(apiClient, accessToken, true);
    }

    public async Task LoadNextIncomingPageAsync(FriendApiClient apiClient, string accessToken)
    {
        if (!HasMoreIncoming)
            return;
        IncomingPage += 1;
        await LoadIncomingRequestsAsync(apiClient, accessToken, false);
    }

    public async Task LoadNextOutgoingPageAsync(FriendApiClient apiClient, string accessToken)
    {
        if (!HasMoreOutgoing)
            return;
        OutgoingPage += 1;
        await LoadOutgoingRequestsAsync(apiClient, accessToken, false);
    }

    public async Task LoadRequestsAsync(FriendApiClient apiClient, string accessToken, bool reset)
    {
        await LoadIncomingRequestsAsync(apiClient, accessToken, reset);
        await LoadOutgoingRequestsAsync(apiClient, accessToken, reset);
    }

    /// <summary>
    /// Public, so a caller passing reset true without setting IncomingPage back clears the list and
    /// refills it from whatever page is current.
    /// </summary>
    public async Task LoadIncomingRequestsAsync(FriendApiClient apiClient, string accessToken, bool reset)
    {
        var incomingResponse = await apiClient.GetIncomingRequestsAsync(IncomingPage, RequestPageSize, accessToken);

        if (reset)
            IncomingRequests.Clear();

        if (incomingResponse?.Code == "OK" && incomingResponse.Data != null)
        {
            foreach (var item in incomingResponse.Data)
            {
                // Only pending requests are shown; any other status is skipped, whatever its
                // letter case.
                if (!string.Equals(item.Status, "PENDING", StringComparison.OrdinalIgnoreCase))
                    continue;

                IncomingRequests.Add(new FriendRequestItemModel
                {
                    RequestId = item.RequestId,
                    DisplayName = string.IsNullOrWhiteSpace(item.FromUsername) ? item.FromUserId : item.FromUsername,
                    Message = item.Message,
                    Status = item.Status,
                    Direction = "INCOMING"
                });
            }

            // Counts the raw page before filtering, so a page of 10 with 3 pending adds 3 items
            // but keeps paging on.
            HasMoreIncoming = incomingResponse.Data.Count >= RequestPageSize;
        }
        else
        {
            HasMoreIncoming = false;
        }

        await _logService.WriteAsync("INFO", "FRIEND", $"Incoming requests loaded, page={IncomingPage}, count={IncomingRequests.Count}", null);
    }

    public async Task LoadOutgoingRequestsAsync(FriendApiClient apiClient, string accessToken, bool reset)
    {
        var outgoingResponse = await apiClient.GetOutgoingRequestsAsync(OutgoingPage, RequestPageSize, accessToken);

        if (reset)
            OutgoingRequests.Clear();

        if (outgoingResponse?.Code == "OK" && outgoingResponse.Data != null)
        {
            foreach (var item in outgoingResponse.Data)
            {
                if (!string.Equals(item.Status, "PENDING", StringComparison.OrdinalIgnoreCase))
                    continue;

                OutgoingRequests.Add(new FriendRequestItemModel
                {
                    RequestId = item.RequestId,
                    DisplayName = string.IsNullOrWhiteSpace(item.ToUsername) ? item.ToUserId : item.ToUsername,
                    Message = item.Message,
                    Status = item.Status,
                    Direction = "OUTGOING"
                });
            }

            // Same raw-count rule as incoming: skipped non-pending items still count toward a full
            // page.
            HasMoreOutgoing = outgoingResponse.Data.Count >= RequestPageSize;
        }
        else
        {
            HasMoreOutgoing = false;
        }

        await _logService.WriteAsync("INFO", "FRIEND", $"Outgoing requests loaded, page={OutgoingPage}, count={OutgoingRequests.Count}", null);
    }

    public async Task<bool> HandleIncomingRequestAsync(
        FriendApiClient apiClient,
        string accessToken,
        string requestId,
        string action)
    {
        await _logService.WriteAsync("INFO", "FRIEND", $"Handle request start, requestId={requestId}, action={action}", null);

        // Accept is true only for the exact, case-sensitive string "APPROVED"; any other action
        // value is sent as a rejection.
        var req = new FriendRequestHandleRequest
        {
            RequestId = requestId,
            Accept = action == "APPROVED"
        };

        var response = await apiClient.HandleRequestAsync(req, accessToken);

        if (response?.Code != "OK")
        {
            await _logService.WriteAsync("WARN", "FRIEND", $"Handle request failed, requestId={requestId}, action={action}, message={response?.Message}", null);
            return false;
        }

        // On success the handled request is dropped locally rather than the list being refetched,
        // so the pages already loaded keep their counters.
        var target = IncomingRequests.FirstOrDefault(x => x.RequestId == requestId);
        if (target != null)
        {
            IncomingRequests.Remove(target);
        }

        if (action == "APPROVED")
        {
            // Approval reloads friends from page 1, so the new friend appears and earlier friend
            // pages beyond the first are dropped.
            await LoadFriendsAsync(apiClient, accessToken);
        }

        await _logService.WriteAsync("INFO", "FRIEND", $"Handle request success, requestId={requestId}, action={action}", null);
        return true;
    }

    public async Task<(bool success, string message)> SendRequestAsync(
        FriendApiClient apiClient,
        string accessToken,
        string targetUserId,
        string message)
    {
        await _logService.WriteAsync("INFO", "FRIEND", $"Send request start, targetUserId={targetUserId}", null);

        var req = new FriendRequestSendRequest
        {
            TargetUserId = targetUserId,
            Message = message
        };

        var response = await apiClient.SendRequestAsync(req, accessToken);

        if (response?.Code != "OK")
        {
            // Uses the server's message when there is one, or a fixed fallback text otherwise;
            // this text is also returned to the caller.
            var errorMessage = response?.Message ?? "好友请求发送失败";
            await _logService.WriteAsync("WARN", "FRIEND", $"Send request failed, targetUserId={targetUserId}, message={errorMessage}", null);
            return (false, errorMessage);
        }

        // Adds a local placeholder at the top: its RequestId is a new 32-hex-character GUID, not
        // an id from the response, and its display name is the raw target user id. It stays until
        // a reset refetch clears the outgoing list.
        OutgoingRequests.Insert(0, new FriendRequestItemModel
        {
            RequestId = Guid.NewGuid().ToString("N"),
            DisplayName = targetUserId,
            Message = message,
            Status = "PENDING",
            Direction = "OUTGOING"
        });

        await _logService.WriteAsync("INFO", "FRIEND", $"Send request success, targetUserId={targetUserId}", null);
        return (true, "好友请求已发出");
    }

    public async Task<bool> DeleteFriendAsync(FriendApiClient apiClient, string accessToken, string friendUserId)
    {
        await _logService.WriteAsync("INFO", "FRIEND", $"Delete friend start, friendUserId={friendUserId}", null);

        var req = new FriendDeleteRequest
        {
            FriendUserId = friendUserId
        };

        var response = await apiClient.DeleteFriendAsync(req, accessToken);

        if (response?.Code != "OK")
        {
            await _logService.WriteAsync("WARN", "FRIEND", $"Delete friend failed, friendUserId={friendUserId}, message={response?.Message}", null);
            return false;
        }

        // Removes only the first friend with this UserId; a friend not loaded locally is simply
        // not found, and true is still returned.
        var removedFriend = Friends.FirstOrDefault(x => x.UserId == friendUserId);
        if (removedFriend != null)
        {
            Friends.Remove(removedFriend);
        }

        await _logService.WriteAsync("INFO", "FRIEND", $"Delete friend success, friendUserId={friendUserId}", null);
        return true;
    }
}
