using System.IO;

namespace SecurityChat.Client.Services.Local;

/// <summary>
/// Appends log lines to one file per day under the local application data folder
/// (SecurityChatClient/logs). Many independent instances share one static lock, and a failed write
/// is swallowed, since logging must never break the caller.
/// </summary>
public sealed class LogService
{
    private static readonly object WriteLock = new();

    /// <summary>
    /// Writes synchronously and returns a completed task. Several async void handlers of the same
    /// WebSocket event start by awaiting this, and completing at once keeps them running in
    /// subscription order.
    /// </summary>
    public Task WriteAsync(string level, string category, string message, Exception? exception = null)
    {
        try
        {
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] [{category}] {message}";
            if (exception is not null)
            {
                line += $" | {exception}";
            }

            var root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var dir = Path.Combine(root, "SecurityChatClient", "logs");
            var path = Path.Combine(dir, $"{DateTime.Now:yyyy-MM-dd}.log");
            lock (WriteLock)
            {
                Directory.CreateDirectory(dir);
                File.AppendAllText(path, line + Environment.NewLine);
            }
        }
        catch
        {
        }

        return Task.CompletedTask;
    }
}
