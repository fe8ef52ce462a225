/*
 * Wraps the message-history and message-revoke endpoints as typed POST calls through
 * ApiClientBase, each carrying the caller's access token.
 */
using System.Net.Http;
using System.Threading.Tasks;
using SecurityChat.Client.Contracts.Http;
using SecurityChat.Client.Services;
using SecurityChat.Client.Services.Http;

namespace SecurityChat.Client.Services.Http;

public sealed class MessageApiClient : ApiClientBase
{
    public MessageApiClient(HttpClient httpClient, Func<Uri> baseAddressProvider)
        : base(httpClient, baseAddressProvider)
    {
    }

    public Task<ApiResponseList<MessageHistoryItemResponseData>> GetHistoryAsync(MessageHistoryRequest request, string accessToken)
    {
        // The request object, including any paging or cursor fields it holds, is forwarded
        // unchanged; results come back as a list response.
        return PostAsync<MessageHistoryRequest, ApiResponseList<MessageHistoryItemResponseData>>(
            "/api/messages/history",
            request,
            accessToken);
    }

    public Task<ApiResponse<object>> RevokeAsync(RevokeMessageRequest request, string accessToken)
    {
        // Returns only the response envelope, so success has to be read from its status fields.
        return PostAsync<RevokeMessageRequest, ApiResponse<object>>("/api/messages/revoke", request, accessToken);
    }
}
