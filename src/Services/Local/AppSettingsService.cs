using SecurityChat.Client.Models;

namespace SecurityChat.Client.Services.Local;

/// <summary>
/// Keeps AppSettings in app-settings.json; Load gives the defaults until they are saved.
/// </summary>
public sealed class AppSettingsService : JsonSettingsFile<AppSettings>
{
    public AppSettingsService()
        : base("app-settings.json")
    {
    }
}
