/*
 * Provides a base for typed JSON API clients. Each helper resolves a path against a base address
 * read fresh from a provider, adds an optional bearer token, and sends the request through the
 * shared HttpClient. It logs the call before and after sending, then turns a successful body into
 * the requested type. Non-success status codes throw after the response is logged, and
 * deserialization failures are logged with the target type name and rethrown.
 */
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
    /// <summary>
    /// Web defaults use camelCase names and case-insensitive property matching for both request and
    /// response bodies.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new(JsonSerializerDefaults.Web);
    private readonly LogService _logService = new();

    protected ApiClientBase(HttpClient httpClient, Func<Uri> baseAddressProvider)
    {
        HttpClient = httpClient;
        _baseAddressProvider = baseAddressProvider;
    }

    protected Uri BuildRequestUri(string path)
    {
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
        // Null or whitespace tokens send the request without any Authorization header.
        if (!string.IsNullOrWhiteSpace(accessToken))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        }

        await _logService.WriteAsync("INFO", "HTTP", $"GET {path}");
        using var response = await HttpClient.SendAsync(request);
        var content = await response.Content.ReadAsStringAsync();
        // The full response body is logged here, while PostAsync logs only its length.
        await _logService.WriteAsync("INFO", "HTTP", $"GET {path} => {(int)response.StatusCode} {response.StatusCode} {content}");
        // Runs after logging, so failing responses still reach the log before HttpRequestException
        // is thrown.
        response.EnsureSuccessStatusCode();

        try
        {
            return JsonSerializer.Deserialize<TResponse>(content, _jsonOptions)!;
        }
        catch (Exception ex)
        {
            await _logService.WriteAsync("ERROR", "HTTP", $"GET {path} deserialize to {typeof(TResponse).FullName} failed", ex);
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

        // Serialized once, so the same string is both the body and the source of the logged
        // length.
        var payloadJson = JsonSerializer.Serialize(request, _jsonOptions);
        httpRequest.Content = new StringContent(payloadJson, Encoding.UTF8, "application/json");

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

        // Disposing the request at the end of this method also disposes the caller's
        // MultipartFormDataContent, so that content cannot be resent.
        request.Content = content;

        await _logService.WriteAsync("INFO", "HTTP", $"POST {path} <= multipart");
        using var response = await HttpClient.SendAsync(request);
        var responseContent = await response.Content.ReadAsStringAsync();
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
