using SecurityChat.Client.Models;

namespace SecurityChat.Client.Services.Local;

/// <summary>
/// Keeps ConnectionSettings in connection-settings.json; Load gives the defaults until they are saved.
/// </summary>
public sealed class ConnectionSettingsService : JsonSettingsFile<ConnectionSettings>
{
    public ConnectionSettingsService()
        : base("connection-settings.json")
    {
    }
}
