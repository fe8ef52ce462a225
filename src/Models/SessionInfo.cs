/*
 * Observable login session that holds the access and refresh tokens with their expiry times, the
 * user's id, name and avatar, a stored encrypted password with its remember flag, and the last
 * login time. Every property goes through one private SetProperty. It raises PropertyChanged with
 * the caller's property name only when the new value differs.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SecurityChat.Client.Models;

public sealed class SessionInfo : INotifyPropertyChanged
{
    /// <summary>
    /// Tokens, ids and expiries may be null. LastLoginAt is non-nullable and holds
    /// default(DateTime) until it is set.
    /// </summary>
    private string? _accessToken;
    private string? _refreshToken;
    private DateTime? _accessTokenExpireAt;
    private DateTime? _refreshTokenExpireAt;
    private string? _userId;
    private string? _username;
    private string? _avatarUrl;
    private string? _encryptedPassword;
    private bool _rememberPassword;
    private DateTime _lastLoginAt;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string? AccessToken
    {
        get => _accessToken;
        set => SetProperty(ref _accessToken, value);
    }

    public string? RefreshToken
    {
        get => _refreshToken;
        set => SetProperty(ref _refreshToken, value);
    }

    public DateTime? AccessTokenExpireAt
    {
        get => _accessTokenExpireAt;
        set => SetProperty(ref _accessTokenExpireAt, value);
    }

    public DateTime? RefreshTokenExpireAt
    {
        get => _refreshTokenExpireAt;
        set => SetProperty(ref _refreshTokenExpireAt, value);
    }

    public string? UserId
    {
        get => _userId;
        set => SetProperty(ref _userId, value);
    }

    public string? Username
    {
        get => _username;
        set => SetProperty(ref _username, value);
    }

    public string? AvatarUrl
    {
        get => _avatarUrl;
        set => SetProperty(ref _avatarUrl, value);
    }

    public string? EncryptedPassword
    {
        get => _encryptedPassword;
        set => SetProperty(ref _encryptedPassword, value);
    }

    public bool RememberPassword
    {
        get => _rememberPassword;
        set => SetProperty(ref _rememberPassword, value);
    }

    public DateTime LastLoginAt
    {
        get => _lastLoginAt;
        set => SetProperty(ref _lastLoginAt, value);
    }

    /// <summary>
    /// Default equality compares strings by value, and nullable dates as equal when both are empty
    /// or both hold the same value. So assigning the same token string twice raises nothing.
    /// CallerMemberName supplies the calling property's name.
    /// </summary>
    private bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        return true;
    }
}
