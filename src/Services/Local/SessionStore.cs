/*
 * Persists the current login session and a list of remembered accounts as indented JSON files in a
 * SecurityChatClient folder under the per-user local application data directory, which the
 * constructor creates. SaveAsync writes the session and, when RememberPassword is set with a
 * non-blank username, also upserts that user into the account list through SaveAccountAsync. Each
 * account change reloads the whole list from disk, edits it in memory and rewrites the file.
 * EncryptPassword and DecryptPassword turn a password into Base64 text and back, and
 * AccountInfo.GetDecryptedPassword applies the second to an entry's stored value.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SecurityChat.Client.Models;

namespace SecurityChat.Client.Services.Local;

public sealed class SessionStore
{
    private readonly string _sessionFilePath;
    private readonly string _accountsFilePath;

    public SessionStore()
    {
        var root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var dir = Path.Combine(root, "SecurityChatClient");
        // CreateDirectory does nothing when the folder already exists, and the folder must exist
        // before any of the file writes below.
        Directory.CreateDirectory(dir);
        _sessionFilePath = Path.Combine(dir, "session.json");
        _accountsFilePath = Path.Combine(dir, "accounts.json");
    }

    public async Task SaveAsync(SessionInfo session)
    {
        var json = JsonSerializer.Serialize(session, new JsonSerializerOptions { WriteIndented = true });
        // The session file is replaced whole on every save, so only one session is kept at a time.
        await File.WriteAllTextAsync(_sessionFilePath, json);

        // 如果勾选了记住密码，保存账户信息
        if (session.RememberPassword && !string.IsNullOrWhiteSpace(session.Username))
        {
            await SaveAccountAsync(session);
        }
    }

    public async Task<SessionInfo?> LoadAsync()
    {
        // A missing file means no saved session and gives null, and JSON text "null" also gives
        // null; malformed JSON is not caught here, so the exception from Deserialize reaches the
        // caller.
        if (!File.Exists(_sessionFilePath)) return null;
        var json = await File.ReadAllTextAsync(_sessionFilePath);
        return JsonSerializer.Deserialize<SessionInfo>(json);
    }

    public Task ClearAsync()
    {
        if (File.Exists(_sessionFilePath))
            File.Delete(_sessionFilePath);
        return Task.CompletedTask;
    }

    #region 账户管理

    public async Task<List<AccountInfo>> LoadAccountsAsync()
    {
        if (!File.Exists(_accountsFilePath))
            return new List<AccountInfo>();

        // Read or parse failures, like a missing file or JSON text "null", all give an empty list,
        // so account callers never see null from this method.
        try
        {
            var json = await File.ReadAllTextAsync(_accountsFilePath);
            return JsonSerializer.Deserialize<List<AccountInfo>>(json) ?? new List<AccountInfo>();
        }
        catch
        {
            return new List<AccountInfo>();
        }
    }

    public async Task SaveAccountAsync(SessionInfo session)
    {
        if (string.IsNullOrWhiteSpace(session.Username))
            return;

        var accounts = await LoadAccountsAsync();

        // 查找是否已存在该账户
        var existing = accounts.FirstOrDefault(a => a.Username == session.Username);
        // Matching uses exact, case-sensitive Username equality, so "Alice" and "alice" become two
        // entries; a matched entry is updated in place and keeps its position in the list.
        if (existing != null)
        {
            existing.UserId = session.UserId;
            existing.AvatarUrl = session.AvatarUrl;
            existing.EncryptedPassword = session.EncryptedPassword;
            existing.RememberPassword = session.RememberPassword;
            existing.LastLoginAt = DateTime.Now;
        }
        else
        {
            accounts.Add(new AccountInfo
            {
                Username = session.Username,
                UserId = session.UserId,
                AvatarUrl = session.AvatarUrl,
                EncryptedPassword = session.EncryptedPassword,
                RememberPassword = session.RememberPassword,
                LastLoginAt = DateTime.Now
            });
        }

        var json = JsonSerializer.Serialize(accounts, new JsonSerializerOptions { WriteIndented = true });
        await File.WriteAllTextAsync(_accountsFilePath, json);
    }

    public async Task RemoveAccountAsync(string username)
    {
        var accounts = await LoadAccountsAsync();
        // Every entry with that exact username is dropped; when none matches, the file is still
        // rewritten, and a missing file is created holding an empty JSON array.
        accounts.RemoveAll(a => a.Username == username);

        var json = JsonSerializer.Serialize(accounts, new JsonSerializerOptions { WriteIndented = true });
        await File.WriteAllTextAsync(_accountsFilePath, json);
    }

    /// <summary>
    /// On Windows the password is encrypted with DPAPI for the current user before the Base64
    /// encoding, so only that user on that machine gets it back with DecryptPassword. Empty or null
    /// input gives an empty string.
    /// </summary>
    public static string EncryptPassword(string password)
    {
        if (string.IsNullOrEmpty(password))
            return string.Empty;

        // DPAPI 加密后再 Base64 编码
        var bytes = Encoding.UTF8.GetBytes(password);
        if (OperatingSystem.IsWindows())
            bytes = ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
        // Off Windows the bytes are only Base64-encoded: "ab" gives UTF-8 bytes 0x61 0x62 and the
        // text "YWI=".
        return Convert.ToBase64String(bytes);
    }

    public static string DecryptPassword(string encryptedPassword)
    {
        if (string.IsNullOrEmpty(encryptedPassword))
            return string.Empty;

        try
        {
            // Text that is not valid Base64 throws FormatException here, which the outer catch
            // turns into an empty string.
            var bytes = Convert.FromBase64String(encryptedPassword);
            if (OperatingSystem.IsWindows())
            {
                try
                {
                    bytes = ProtectedData.Unprotect(bytes, null, DataProtectionScope.CurrentUser);
                }
                catch (CryptographicException)
                {
                    // An entry saved before DPAPI was used holds the Base64 text alone.
                }
            }

            return Encoding.UTF8.GetString(bytes);
        }
        catch
        {
            return string.Empty;
        }
    }

    #endregion
}

public sealed class AccountInfo
{
    public string Username { get; set; } = string.Empty;
    public string? UserId { get; set; }
    public string? AvatarUrl { get; set; }
    public string? EncryptedPassword { get; set; }
    public bool RememberPassword { get; set; }
    public DateTime LastLoginAt { get; set; }

    /// <summary>
    /// A null EncryptedPassword is passed on as an empty string, which DecryptPassword returns
    /// unchanged as empty.
    /// </summary>
    public string GetDecryptedPassword() => SessionStore.DecryptPassword(EncryptedPassword ?? string.Empty);
}
