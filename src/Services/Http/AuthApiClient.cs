/*
 * Posts login and token-refresh requests to the auth endpoints through ApiClientBase and returns
 * the server envelope around a token pair, whose expiry strings the caller parses.
 */
using System.Net.Http;
using SecurityChat.Client.Contracts.Http;

namespace SecurityChat.Client.Services.Http;

public sealed class AuthApiClient : ApiClientBase
{
    public AuthApiClient(HttpClient httpClient, Func<Uri> baseAddressProvider)
        : base(httpClient, baseAddressProvider)
    {
    }

    public Task<ApiResponse<LoginResponseData>> LoginAsync(LoginRequest request)
        => PostAsync<LoginRequest, ApiResponse<LoginResponseData>>("/api/auth/login", request);

    /// <summary>
    /// Refresh answers with the same LoginResponseData shape as login.
    /// </summary>
    public Task<ApiResponse<LoginResponseData>> RefreshAsync(RefreshTokenRequest request)
        => PostAsync<RefreshTokenRequest, ApiResponse<LoginResponseData>>("/api/auth/refresh", request);
}
