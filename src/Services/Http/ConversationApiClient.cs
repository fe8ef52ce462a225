/*
 * Wraps the server's conversation and group endpoints as typed calls. Each method builds or
 * forwards a request body and hands it to ApiClientBase.PostAsync with a fixed path and the
 * caller's access token. It returns that task directly, as a single-item or list response. The
 * HttpClient and the base-address delegate are passed straight to the base class.
 */
using System.Net.Http;
using System.Threading.Tasks;
using SecurityChat.Client.Contracts.Http;
using SecurityChat.Client.Services;
using SecurityChat.Client.Services.Http;

namespace SecurityChat.Client.Services.Http;

public sealed class ConversationApiClient : ApiClientBase
{
    public ConversationApiClient(HttpClient httpClient, Func<Uri> baseAddressProvider)
        : base(httpClient, baseAddressProvider)
    {
    }

    /// <summary>
    /// page and pageSize are passed through as given, including null; no client-side defaults are
    /// filled in here.
    /// </summary>
    public Task<ApiResponseList<ConversationListItemResponseData>> GetConversationListAsync(int? page, int? pageSize, string accessToken)
    {
        return PostAsync<ConversationListRequest, ApiResponseList<ConversationListItemResponseData>>(
            "/api/conversations/list",
            new ConversationListRequest { Page = page, PageSize = pageSize },
            accessToken);
    }

    /// <summary>
    /// Always asks for page 1, so this overload fetches only the first page at the given size.
    /// </summary>
    public Task<ApiResponseList<ConversationListItemResponseData>> GetConversationListAsync(int? pageSize, string accessToken)
    {
        return GetConversationListAsync(1, pageSize, accessToken);
    }

    /// <summary>
    /// The request object is forwarded unchanged; the endpoint path indicates it returns an
    /// existing private conversation or creates one.
    /// </summary>
    public Task<ApiResponse<PrivateConversationGetOrCreateResponseData>> GetOrCreatePrivateConversationAsync(PrivateConversationGetOrCreateRequest request, string accessToken)
    {
        return PostAsync<PrivateConversationGetOrCreateRequest, ApiResponse<PrivateConversationGetOrCreateResponseData>>(
            "/api/conversations/private/get-or-create",
            request,
            accessToken);
    }

    public Task<ApiResponse<CreateGroupConversationResponseData>> CreateGroupConversationAsync(CreateGroupConversationRequest request, string accessToken)
    {
        return PostAsync<CreateGroupConversationRequest, ApiResponse<CreateGroupConversationResponseData>>(
            "/api/groups/create",
            request,
            accessToken);
    }

    /// <summary>
    /// Only the conversation ID is sent; the whole member list comes back in one list response,
    /// with no paging parameters.
    /// </summary>
    public Task<ApiResponseList<ConversationMemberResponseData>> GetConversationMembersAsync(string conversationId, string accessToken)
    {
        return PostAsync<ConversationMembersRequest, ApiResponseList<ConversationMemberResponseData>>(
            "/api/conversations/members",
            new ConversationMembersRequest { ConversationId = conversationId },
            accessToken);
    }

    /// <summary>
    /// The group-management calls that follow return ApiResponse&lt;object&gt;, so callers get no
    /// typed payload and can only inspect the response envelope.
    /// </summary>
    public Task<ApiResponse<object>> InviteGroupMemberAsync(GroupInviteRequest request, string accessToken)
    {
        return PostAsync<GroupInviteRequest, ApiResponse<object>>(
            "/api/groups/invite",
            request,
            accessToken);
    }

    public Task<ApiResponse<object>> RemoveGroupMemberAsync(GroupRemoveMemberRequest request, string accessToken)
    {
        return PostAsync<GroupRemoveMemberRequest, ApiResponse<object>>(
            "/api/groups/remove",
            request,
            accessToken);
    }

    public Task<ApiResponse<object>> SetGroupAdminAsync(GroupSetAdminRequest request, string accessToken)
    {
        return PostAsync<GroupSetAdminRequest, ApiResponse<object>>(
            "/api/groups/set-admin",
            request,
            accessToken);
    }

    public Task<ApiResponse<object>> TransferGroupOwnerAsync(GroupTransferOwnerRequest request, string accessToken)
    {
        return PostAsync<GroupTransferOwnerRequest, ApiResponse<object>>(
            "/api/groups/transfer-owner",
            request,
            accessToken);
    }

    public Task<ApiResponse<object>> LeaveGroupAsync(GroupLeaveRequest request, string accessToken)
    {
        return PostAsync<GroupLeaveRequest, ApiResponse<object>>(
            "/api/groups/leave",
            request,
            accessToken);
    }

    public Task<ApiResponse<object>> DissolveGroupAsync(GroupDissolveRequest request, string accessToken)
    {
        return PostAsync<GroupDissolveRequest, ApiResponse<object>>(
            "/api/groups/dissolve",
            request,
            accessToken);
    }

    /// <summary>
    /// Sits under the conversations path rather than the groups path, so it can apply to any
    /// conversation.
    /// </summary>
    public Task<ApiResponse<object>> SetConversationHiddenAsync(ConversationSetHiddenRequest request, string accessToken)
    {
        return PostAsync<ConversationSetHiddenRequest, ApiResponse<object>>(
            "/api/conversations/set-hidden",
            request,
            accessToken);
    }

    /// <summary>
    /// Reuses ConversationListRequest for paging but posts to the groups path, so the result has
    /// the same item shape as the conversation list.
    /// </summary>
    public Task<ApiResponseList<ConversationListItemResponseData>> GetMyGroupsAsync(int? page, int? pageSize, string accessToken)
    {
        return PostAsync<ConversationListRequest, ApiResponseList<ConversationListItemResponseData>>(
            "/api/groups/mine",
            new ConversationListRequest { Page = page, PageSize = pageSize },
            accessToken);
    }

    public Task<ApiResponseList<ConversationListItemResponseData>> GetMyGroupsAsync(string accessToken)
    {
        // Fixed to page 1 with 10 items; use the paged overload for anything beyond the first ten
        // groups.
        return GetMyGroupsAsync(1, 10, accessToken);
    }

    /// <summary>
    /// Fetches one conversation by ID and reuses the list-item shape, so a single conversation and
    /// a list row carry the same fields.
    /// </summary>
    public Task<ApiResponse<ConversationListItemResponseData>> GetConversationAsync(string conversationId, string accessToken)
    {
        return PostAsync<ConversationReadRequest, ApiResponse<ConversationListItemResponseData>>(
            "/api/conversations/get",
            new ConversationReadRequest { ConversationId = conversationId },
            accessToken);
    }

    /// <summary>
    /// The server replies with the conversation in list-item shape, letting callers refresh their
    /// row from the response.
    /// </summary>
    public Task<ApiResponse<ConversationListItemResponseData>> UpdateConversationAsync(ConversationUpdateRequest request, string accessToken)
    {
        return PostAsync<ConversationUpdateRequest, ApiResponse<ConversationListItemResponseData>>(
            "/api/conversations/update",
            request,
            accessToken);
    }
}
