/*
 * Wraps the friend endpoints as typed calls. It covers the paged friend list, incoming and
 * outgoing friend requests, answering, sending and deleting. Each method posts a request body
 * through ApiClientBase.PostAsync with the caller's access token and returns that task directly.
 */
using System.Net.Http;
using System.Threading.Tasks;
using SecurityChat.Client.Contracts.Http;
using SecurityChat.Client.Services;
using SecurityChat.Client.Services.Http;

namespace SecurityChat.Client.Services.Http;

public sealed class FriendApiClient : ApiClientBase
{
    public FriendApiClient(HttpClient httpClient, Func<Uri> baseAddressProvider)
        : base(httpClient, baseAddressProvider)
    {
    }

    public Task<ApiResponseList<FriendListItemResponseData>> GetFriendListAsync(int? page, int? pageSize, string accessToken)
    {
        // Null arguments are replaced with page 1 and size 10, so (null, 20) requests page 1 with
        // 20 items; explicit values are sent unchanged.
        return PostAsync<FriendListRequest, ApiResponseList<FriendListItemResponseData>>(
            "/api/friends/list",
            new FriendListRequest { Page = page ?? 1, PageSize = pageSize ?? 10 },
            accessToken);
    }

    public Task<ApiResponseList<FriendListItemResponseData>> GetFriendListAsync(string accessToken)
    {
        // Same defaults as a call with two nulls: page 1, ten friends.
        return GetFriendListAsync(1, 10, accessToken);
    }

    /// <summary>
    /// These endpoints are paged like the friend list, so the page and its size are posted.
    /// </summary>
    public Task<ApiResponseList<FriendRequestItemResponseData>> GetIncomingRequestsAsync(int page, int pageSize, string accessToken)
    {
        return PostAsync<FriendRequestIncomingRequest, ApiResponseList<FriendRequestItemResponseData>>(
            "/api/friends/pending/received",
            new FriendRequestIncomingRequest { Page = page, PageSize = pageSize },
            accessToken);
    }

    /// <summary>
    /// Same paging as the incoming call but posts to the sent path, so it lists requests the
    /// current user has made.
    /// </summary>
    public Task<ApiResponseList<FriendRequestItemResponseData>> GetOutgoingRequestsAsync(int page, int pageSize, string accessToken)
    {
        return PostAsync<FriendRequestOutgoingRequest, ApiResponseList<FriendRequestItemResponseData>>(
            "/api/friends/pending/sent",
            new FriendRequestOutgoingRequest { Page = page, PageSize = pageSize },
            accessToken);
    }

    public Task<ApiResponse<object>> HandleRequestAsync(FriendRequestHandleRequest request, string accessToken)
    {
        // The decision itself travels inside the request object; the typed payload is dropped,
        // leaving only the response envelope.
        return PostAsync<FriendRequestHandleRequest, ApiResponse<object>>("/api/friends/handle", request, accessToken);
    }

    public Task<ApiResponse<object>> SendRequestAsync(FriendRequestSendRequest request, string accessToken)
    {
        // Sending a friend request posts to the apply path, not a path named after sending.
        return PostAsync<FriendRequestSendRequest, ApiResponse<object>>("/api/friends/apply", request, accessToken);
    }

    public Task<ApiResponse<object>> DeleteFriendAsync(FriendDeleteRequest request, string accessToken)
    {
        return PostAsync<FriendDeleteRequest, ApiResponse<object>>("/api/friends/delete", request, accessToken);
    }
}
