using System.Runtime.CompilerServices;

namespace SecurityChat.Client.Tests;

/// <summary>
/// Points the client's local folder (LocalApplicationData/SecurityChatClient) at a fresh temporary
/// directory before any test runs, so no test touches a real profile.
/// </summary>
internal static class TestEnvironment
{
    public static string DataHome { get; private set; } = string.Empty;

    [ModuleInitializer]
    internal static void Initialize()
    {
        DataHome = Path.Combine(Path.GetTempPath(), "securitychat-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(DataHome);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
    }
}
