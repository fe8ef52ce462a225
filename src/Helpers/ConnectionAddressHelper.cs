namespace SecurityChat.Client.Helpers;

/// <summary>
/// Server-address checks for the login form and the settings page.
/// </summary>
public static class ConnectionAddressHelper
{
    // The WebSocket server listens on its own port beside the HTTP API, as in the defaults
    // (http://host:9080 and ws://host:9090/ws).
    private const int WsPort = 9090;
    private const string WsPath = "/ws";

    public static bool TryNormalizeApiBaseUrl(string? value, out string normalized)
    {
        normalized = string.Empty;
        if (string.IsNullOrWhiteSpace(value) || !Uri.TryCreate(value, UriKind.Absolute, out var uri))
        {
            return false;
        }

        if (!string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        normalized = uri.ToString().TrimEnd('/');
        return true;
    }

    public static bool TryNormalizeWsBaseUrl(string? value, out string normalized)
    {
        normalized = string.Empty;
        if (string.IsNullOrWhiteSpace(value) || !Uri.TryCreate(value, UriKind.Absolute, out var uri))
        {
            return false;
        }

        if (!string.Equals(uri.Scheme, Uri.UriSchemeWs, StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(uri.Scheme, Uri.UriSchemeWss, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        normalized = uri.ToString().TrimEnd('/');
        return true;
    }

    /// <summary>
    /// http(s)://HOST[:port][/path] gives ws(s)://HOST:9090/ws. Anything else gives false and an
    /// empty address, so callers leave the WS setting as it is.
    /// </summary>
    public static bool TryBuildWsBaseUrlFromApi(string? apiBaseUrl, out string wsBaseUrl)
    {
        wsBaseUrl = string.Empty;
        if (!TryNormalizeApiBaseUrl(apiBaseUrl, out var normalized))
        {
            return false;
        }

        var apiUri = new Uri(normalized);
        var wsScheme = string.Equals(apiUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            ? Uri.UriSchemeWss
            : Uri.UriSchemeWs;
        wsBaseUrl = new UriBuilder(wsScheme, apiUri.Host, WsPort, WsPath).Uri.ToString();
        return true;
    }
}
