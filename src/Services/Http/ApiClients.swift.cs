using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using SecurityChat.Client.Contracts.Http;
using SecurityChat.Client.Services.Local;

namespace SecurityChat.Client.Services.Http;

public abstract class ApiClientBase
{
    protected readonly HttpClient HttpClient;
    private readonly Func<Uri> _baseAddressProvider;
    private readonly JsonSerializerOptions _jsonOptions = new(JsonSerializerDefaults.Web);
    private readonly LogService _logService = new();

    protected ApiClientBase(HttpClient httpClient, Func<Uri> baseAddressProvider)
    {
        HttpClient = httpClient;
        _baseAddressProvider = baseAddressProvider;
    }

    protected Uri BuildRequestUri(string path)
    {
        // The provider is called on every request, so a changed server address takes effect on the
        // next call without rebuilding the client.
        var baseAddress = _baseAddressProvider();
        if (!baseAddress.IsAbsoluteUri)
        {
            throw new InvalidOperationException("API base address must be absolute.");
        }

        return new Uri(baseAddress, path);
    }

    protected async Task<TResponse> GetAsync<TResponse>(string path, string? accessToken = null)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, BuildRequestUri(path));
        if (!string.IsNullOrWhiteSpace(accessToken))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        }

        await _logService.WriteAsync("INFO", "HTTP", $"GET {path}");
        using var response = await HttpClient.SendAsync(request);
        var content = await response.Content.ReadAsStringAsync();
        // The GET log line records the full response body, while the JSON POST path logs only its
        // length.
        await _logService.WriteAsync("INFO", "HTTP", $"GET {path} => {(int)response.StatusCode} {response.StatusCode} {content}");
        // Logging happens before this check, so failed calls are still recorded with status and
        // body; a non-success status then throws HttpRequestException and no deserialization is
        // attempted.
        response.EnsureSuccessStatusCode();

        try
        {
            // The null-forgiving operator hides a null result: a body of the literal "null"
            // deserializes to null and reaches the caller unchecked.
            return JsonSerializer.Deserialize<TResponse>(content, _jsonOptions)!;
        }
        catch (Exception ex)
        {
            await _logService.WriteAsync("ERROR", "HTTP", $"GET {path} deserialize to {typeof(TResponse).FullName} failed", ex);
            // The error is logged with the target type, then rethrown unchanged so callers still
            // see the original exception.
            throw;
        }
    }

    protected async Task<TResponse> PostAsync<TRequest, TResponse>(string path, TRequest request, string? accessToken = null)
    {
        using var httpRequest = new HttpRequestMessage(HttpMethod.Post, BuildRequestUri(path));
        if (!string.IsNullOrWhiteSpace(accessToken))
        {
            httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        }

        // Web defaults use camelCase property names and case-insensitive matching, which both
        // request and response contracts rely on.
        var payloadJson = JsonSerializer.Serialize(request, _jsonOptions);
        httpRequest.Content = new StringContent(payloadJson, Encoding.UTF8, "application/json");

        // Only the payload length is logged, so login and refresh bodies are not written to the
        // log.
        await _logService.WriteAsync("INFO", "HTTP", $"POST {path} <= {payloadJson.Length} chars");
        using var response = await HttpClient.SendAsync(httpRequest);
        var content = await response.Content.ReadAsStringAsync();
        await _logService.WriteAsync("INFO", "HTTP", $"POST {path} => {(int)response.StatusCode} {response.StatusCode} {content.Length} chars");
        response.EnsureSuccessStatusCode();

        try
        {
            return JsonSerializer.Deserialize<TResponse>(content, _jsonOptions)!;
        }
        catch (Exception ex)
        {
            await _logService.WriteAsync("ERROR", "HTTP", $"POST {path} deserialize to {typeof(TResponse).FullName} failed", ex);
            throw;
        }
    }

    protected async Task<TResponse> PostMultipartAsync<TResponse>(string path, MultipartFormDataContent content, string? accessToken = null)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, BuildRequestUri(path));
        if (!string.IsNullOrWhiteSpace(accessToken))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        }

        // The request takes the caller's multipart content, and disposing the request at the end
        // of this method also disposes that content, so it cannot be reused after the call.
        request.Content = content;

        await _logService.WriteAsync("INFO", "HTTP", $"POST {path} <= multipart");
        using var response = await HttpClient.SendAsync(request);
        var responseContent = await response.Content.ReadAsStringAsync();
        // This line logs the full response body, unlike the JSON POST path.
        await _logService.WriteAsync("INFO", "HTTP", $"POST {path} => {(int)response.StatusCode} {response.StatusCode} {responseContent}");
        response.EnsureSuccessStatusCode();

        try
        {
            return JsonSerializer.Deserialize<TResponse>(responseContent, _jsonOptions)!;
        }
        catch (Exception ex)
        {
            await _logService.WriteAsync("ERROR", "HTTP", $"POST {path} deserialize to {typeof(TResponse).FullName} failed", ex);
            throw;
        }
    }
}

/// <summary>
/// Login and refresh send no bearer token; the server identifies the user from the request body
/// alone.
/// </summary>
public sealed class AuthApiClient : ApiClientBase
{
    public AuthApiClient(HttpClient httpClient, Func<Uri> baseAddressProvider)
        : base(httpClient, baseAddressProvider)
    {
    }

    public Task<ApiResponse<LoginResponseData>> LoginAsync(LoginRequest request)
        => PostAsync<LoginRequest, ApiResponse<LoginResponseData>>("/api/auth/login", request);

    public Task<ApiResponse<LoginResponseData>> RefreshAsync(RefreshTokenRequest request)
        => PostAsync<RefreshTokenRequest, ApiResponse<LoginResponseData>>("/api/auth/refresh", request);
}

/// <summary>
/// Every channel call is a POST with a JSON body and requires a bearer token, including the list
/// and member queries.
/// </summary>
public sealed class ChannelApiClient : ApiClientBase
{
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
    public Task<ApiResponseList<ChannelResponseData>> NearbyAsync(ChannelNearbyRequest request, string accessToken)
        => PostAsync<ChannelNearbyRequest, ApiResponseList<ChannelResponseData>>("/api/channels/nearby", request, accessToken);

    public Task<ApiResponseList<ConversationMemberResponseData>> MembersAsync(string channelId, string accessToken)
        => PostAsync<ChannelMembersRequest, ApiResponseList<ConversationMemberResponseData>>("/api/channels/members", new ChannelMembersRequest { ChannelId = channelId }, accessToken);
}
