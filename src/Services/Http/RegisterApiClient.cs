/*
 * Calls the registration endpoint, the only call in these clients that passes null as the access
 * token to ApiClientBase.PostAsync.
 */
using System.Net.Http;
using System.Threading.Tasks;
using SecurityChat.Client.Contracts.Http;
using SecurityChat.Client.Services;
using SecurityChat.Client.Services.Http;

namespace SecurityChat.Client.Services.Http;

public sealed class RegisterApiClient : ApiClientBase
{
    public RegisterApiClient(HttpClient httpClient, Func<Uri> baseAddressProvider)
        : base(httpClient, baseAddressProvider)
    {
    }

    public Task<ApiResponse<RegisterResponseData>> RegisterAsync(RegisterRequest request)
    {
        // The request object is forwarded unchanged and the typed registration result is returned.
        return PostAsync<RegisterRequest, ApiResponse<RegisterResponseData>>("/api/auth/register", request, null);
    }
}
