using System.IO;
using System.Text.Json;

namespace SecurityChat.Client.Services.Local;

/// <summary>
/// One settings object kept as JSON in a file under the per-user local application data folder
/// (SecurityChatClient), beside the files of SessionStore.
/// </summary>
public abstract class JsonSettingsFile<T> where T : new()
{
    private readonly string _filePath;

    protected JsonSettingsFile(string fileName)
    {
        var root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var dir = Path.Combine(root, "SecurityChatClient");
        Directory.CreateDirectory(dir);
        _filePath = Path.Combine(dir, fileName);
    }

    /// <summary>
    /// Returns the defaults when nothing is saved or the file cannot be read, so callers never get
    /// null.
    /// </summary>
    public T Load()
    {
        if (!File.Exists(_filePath))
            return new T();

        try
        {
            var json = File.ReadAllText(_filePath);
            return JsonSerializer.Deserialize<T>(json) ?? new T();
        }
        catch
        {
            return new T();
        }
    }

    public void Save(T settings)
    {
        var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(_filePath, json);
    }
}
