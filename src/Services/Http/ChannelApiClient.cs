/*
 * Client side of the channel HTTP API. Each method picks a path under /api/channels and a reply
 * type, then passes the body and access token to the inherited PostAsync, so sending and reading
 * replies happen in ApiClientBase. Calls that change membership or end a channel read their reply
 * as ApiResponse<object?>, with no typed data. Create and update get the channel back, and the
 * listing calls get an ApiResponseList. MineAsync and MembersAsync build their bodies from plain
 * arguments, and the other methods send the caller's request object as it is.
 */
using System.Net.Http;
using SecurityChat.Client.Contracts.Http;

namespace SecurityChat.Client.Services.Http;

/// <summary>
/// Every channel call is a POST with a JSON body and requires a bearer token, including the list
/// and member queries.
/// </summary>
public sealed class ChannelApiClient : ApiClientBase
{
    /// <summary>
    /// Both arguments go straight to ApiClientBase. This class holds no state of its own, so one
    /// instance can serve every channel call.
    /// </summary>
    public ChannelApiClient(HttpClient httpClient, Func<Uri> baseAddressProvider)
        : base(httpClient, baseAddressProvider)
    {
    }

    public Task<ApiResponse<ChannelResponseData>> CreateAsync(ChannelCreateRequest request, string accessToken)
        => PostAsync<ChannelCreateRequest, ApiResponse<ChannelResponseData>>("/api/channels/create", request, accessToken);

    public Task<ApiResponse<ChannelResponseData>> UpdateAsync(ChannelUpdateRequest request, string accessToken)
        => PostAsync<ChannelUpdateRequest, ApiResponse<ChannelResponseData>>("/api/channels/update", request, accessToken);

    public Task<ApiResponse<object?>> JoinAsync(ChannelJoinRequest request, string accessToken)
        => PostAsync<ChannelJoinRequest, ApiResponse<object?>>("/api/channels/join", request, accessToken);

    public Task<ApiResponse<object?>> LeaveAsync(ChannelLeaveRequest request, string accessToken)
        => PostAsync<ChannelLeaveRequest, ApiResponse<object?>>("/api/channels/leave", request, accessToken);

    /// <summary>
    /// The user to drop is named by TargetUserId in the request. The path is /remove, not
    /// /remove-member.
    /// </summary>
    public Task<ApiResponse<object?>> RemoveMemberAsync(ChannelRemoveMemberRequest request, string accessToken)
        => PostAsync<ChannelRemoveMemberRequest, ApiResponse<object?>>("/api/channels/remove", request, accessToken);

    public Task<ApiResponse<object?>> DissolveAsync(ChannelDissolveRequest request, string accessToken)
        => PostAsync<ChannelDissolveRequest, ApiResponse<object?>>("/api/channels/dissolve", request, accessToken);

    /// <summary>
    /// Null page or page size is serialized as is, leaving the server to apply its own defaults.
    /// </summary>
    public Task<ApiResponseList<ChannelResponseData>> MineAsync(int? page, int? pageSize, string accessToken) =>
        PostAsync<ChannelListRequest, ApiResponseList<ChannelResponseData>>("/api/channels/mine", new ChannelListRequest { Page = page, PageSize = pageSize }, accessToken);

    /// <summary>
    /// Asks for the first page of ten channels.
    /// </summary>
    public Task<ApiResponseList<ChannelResponseData>> MineAsync(string accessToken) => MineAsync(1, 10, accessToken);
    /// <summary>
    /// RadiusKm is an int on the request, so a radius can only be asked for in whole kilometres.
    /// </summary>
    public Task<ApiResponseList<ChannelResponseData>> NearbyAsync(ChannelNearbyRequest request, string accessToken)
        => PostAsync<ChannelNearbyRequest, ApiResponseList<ChannelResponseData>>("/api/channels/nearby", request, accessToken);

    /// <summary>
    /// Only the channel id is needed, so the body is built here. Members come back as
    /// ConversationMemberResponseData entries.
    /// </summary>
    public Task<ApiResponseList<ConversationMemberResponseData>> MembersAsync(string channelId, string accessToken)
        => PostAsync<ChannelMembersRequest, ApiResponseList<ConversationMemberResponseData>>("/api/channels/members", new ChannelMembersRequest { ChannelId = channelId }, accessToken);
}
