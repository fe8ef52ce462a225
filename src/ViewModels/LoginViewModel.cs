/*
 * Drives the login screen: it signs in with username and password, restores a saved session at
 * startup, and renews tokens silently with the refresh token. Every success path puts the session
 * in the in-memory AuthStore and the persisted SessionStore, then raises LoginSucceeded for the
 * host to act on. After tokens are obtained, GetMeAsync fills in user id, username and avatar.
 * Changing the API address also derives a WebSocket address when possible, saves both and pushes
 * the new base URL through a callback.
 */
using SecurityChat.Client.Helpers;
using SecurityChat.Client.Contracts.Http;
using SecurityChat.Client.Services.Http;
using SecurityChat.Client.Services.Local;
using SecurityChat.Client.Models;
using SecurityChat.Client.Stores;

namespace SecurityChat.Client.ViewModels;

public sealed class LoginViewModel : ViewModelBase
{
    private readonly AuthApiClient _authApiClient;
    private readonly UserApiClient _userApiClient;
    private readonly SessionStore _sessionStore;
    private readonly AuthStore _authStore;
    private readonly ConnectionSettingsService _connectionSettingsService;
    /// <summary>
    /// These are callbacks from the host. Apply pushes a new API base address to the running
    /// client, and load and save read and persist the connection settings.
    /// </summary>
    private readonly Action<string> _applyApiBaseUrl;
    private readonly Func<ConnectionSettings> _loadConnectionSettings;
    private readonly Action<ConnectionSettings> _saveConnectionSettings;
    private string _apiBaseUrl;
    private bool _isLoading;
    private bool _rememberPassword;
    /// <summary>
    /// Serializes RefreshSessionAsync so two refreshes never run at once. A caller that waited then
    /// starts from the session the previous one stored.
    /// </summary>
    private readonly SemaphoreSlim _refreshLock = new(1, 1);

    public event Action? LoginSucceeded;
    public event Action? RegisterRequested;
    public event Action? SwitchAccountRequested;

    public LoginViewModel(
        AuthApiClient authApiClient,
        UserApiClient userApiClient,
        SessionStore sessionStore,
        AuthStore authStore,
        ConnectionSettingsService connectionSettingsService,
        Func<ConnectionSettings> loadConnectionSettings,
        Action<ConnectionSettings> saveConnectionSettings,
        Action<string> applyApiBaseUrl)
    {
        _authApiClient = authApiClient;
        _userApiClient = userApiClient;
        _sessionStore = sessionStore;
        _authStore = authStore;
        _connectionSettingsService = connectionSettingsService;
        _loadConnectionSettings = loadConnectionSettings;
        _saveConnectionSettings = saveConnectionSettings;
        _applyApiBaseUrl = applyApiBaseUrl;
        // Starts from the saved address by writing the field directly. This bypasses the setter,
        // so construction does not re-save the settings.
        _apiBaseUrl = loadConnectionSettings().ApiBaseUrl;
        // Login is disabled while IsLoading is true, and the IsLoading setter re-queries this
        // predicate.
        LoginCommand = new AsyncRelayCommand(LoginAsync, () => !IsLoading);
        GoRegisterCommand = new AsyncRelayCommand(() =>
        {
            RegisterRequested?.Invoke();
            return Task.CompletedTask;
        });
        SwitchAccountCommand = new RelayCommand(() => SwitchAccountRequested?.Invoke());
    }

    public string ApiBaseUrl
    {
        get => _apiBaseUrl;
        set
        {
            // Only a real change saves anything. The WebSocket address is derived from the new API
            // address when the helper can build one; otherwise the previous WebSocket address is
            // kept. Then the settings are saved and the new address is applied.
            if (SetProperty(ref _apiBaseUrl, value))
            {
                var settings = _connectionSettingsService.Load();
                settings.ApiBaseUrl = value;
                if (ConnectionAddressHelper.TryBuildWsBaseUrlFromApi(value, out var wsBaseUrl))
                {
                    settings.WsBaseUrl = wsBaseUrl;
                }
                _saveConnectionSettings(settings);
                _applyApiBaseUrl(value);
            }
        }
    }

    public string Username { get => _username; set => SetProperty(ref _username, value); }
    public string Password { get => _password; set => SetProperty(ref _password, value); }
    public bool IsLoading
    {
        get => _isLoading;
        set
        {
            if (SetProperty(ref _isLoading, value))
            {
                LoginCommand.RaiseCanExecuteChanged();
            }
        }
    }
    public string ErrorMessage { get => _errorMessage; set => SetProperty(ref _errorMessage, value); }
    public bool RememberPassword { get => _rememberPassword; set => SetProperty(ref _rememberPassword, value); }

    private string _username = string.Empty;
    private string _password = string.Empty;
    private string _errorMessage = string.Empty;

    public AsyncRelayCommand LoginCommand { get; }
    public AsyncRelayCommand GoRegisterCommand { get; }
    public RelayCommand SwitchAccountCommand { get; }

    /// <summary>
    /// Returns true only when a stored session with an access token is confirmed by GetMeAsync. It
    /// refreshes first if the token is due, and once more if the profile call throws. On success it
    /// saves the profile fields and raises LoginSucceeded.
    /// </summary>
    public async Task<bool> TryRestoreSessionAsync()
    {
        var session = await _sessionStore.LoadAsync();
        if (session?.AccessToken == null) return false;

        // The session must be in AuthStore before ShouldRefreshAccessToken and RefreshSessionAsync
        // can see it.
        _authStore.SetSession(session);

        // If access token needs refresh, refresh it first
        if (_authStore.ShouldRefreshAccessToken())
        {
            var refreshed = await RefreshSessionAsync();
            if (!refreshed) return false;
            session = _authStore.CurrentSession;
        }

        if (session?.AccessToken == null) return false;

        try
        {
            var me = await _userApiClient.GetMeAsync(session.AccessToken);
            // An answer other than OK returns false without trying a refresh. Only a thrown call
            // reaches the retry below.
            if (me?.Code != "OK" || me.Data == null) return false;

            session.UserId = me.Data.UserId;
            // A blank username from the server keeps the stored one.
            session.Username = string.IsNullOrWhiteSpace(me.Data.Username) ? session.Username : me.Data.Username;
            session.AvatarUrl = me.Data.AvatarUrl;
            _authStore.SetSession(session);
            await _sessionStore.SaveAsync(session);
            LoginSucceeded?.Invoke();
            return true;
        }
        catch
        {
            // Access token may be expired despite the check — try refresh
            var refreshed = await RefreshSessionAsync();
            // A refresh the server refused has already cleared the stored session.
            if (!refreshed || _authStore.CurrentSession?.AccessToken == null) return false;

            // This is the second and last attempt with the refreshed token. Any further failure
            // returns false.
            try
            {
                var me = await _userApiClient.GetMeAsync(_authStore.CurrentSession!.AccessToken);
                if (me?.Code != "OK" || me.Data == null) return false;

                _authStore.CurrentSession.UserId = me.Data.UserId;
                _authStore.CurrentSession.Username = string.IsNullOrWhiteSpace(me.Data.Username)
                    ? _authStore.CurrentSession.Username : me.Data.Username;
                _authStore.CurrentSession.AvatarUrl = me.Data.AvatarUrl;
                await _sessionStore.SaveAsync(_authStore.CurrentSession);
                LoginSucceeded?.Invoke();
                return true;
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// 尝试用 Refresh Token 静默刷新 Access Token。
    /// </summary>
    public async Task<bool> RefreshSessionAsync()
    {
        await _refreshLock.WaitAsync();
        try
        {
            // Prefers the in-memory session and falls back to disk when AuthStore holds none.
            var session = _authStore.CurrentSession ?? await _sessionStore.LoadAsync();
            if (session?.RefreshToken == null) return false;

            try
            {
                var response = await _authApiClient.RefreshAsync(new RefreshTokenRequest { RefreshToken = session.RefreshToken });
                // A response other than OK counts as the server refusing the refresh token. The
                // session is wiped from memory and disk, and the user must sign in again.
                if (response?.Code != "OK" || response.Data == null)
                {
                    _authStore.Clear();
                    await _sessionStore.ClearAsync();
                    return false;
                }

                session.AccessToken = response.Data.AccessToken;
                session.RefreshToken = response.Data.RefreshToken;
                // An expiry string that DateTime.TryParse cannot read leaves that expiry null
                // instead of failing.
                session.AccessTokenExpireAt = DateTime.TryParse(response.Data.AccessTokenExpireAt, out var accessExpireAt) ? accessExpireAt : null;
                session.RefreshTokenExpireAt = DateTime.TryParse(response.Data.RefreshTokenExpireAt, out var refreshExpireAt) ? refreshExpireAt : null;

                _authStore.SetSession(session);
                await _sessionStore.SaveAsync(session);
                return true;
            }
            catch
            {
                // A call that failed is no refusal, so the saved session stays for the next try.
                return false;
            }
        }
        finally
        {
            // Released in finally so an exception from loading the session cannot leave later
            // refreshes waiting forever.
            _refreshLock.Release();
        }
    }

    private async Task LoginAsync()
    {
        // Clears the previous error. IsLoading disables LoginCommand until the finally block
        // below.
        ErrorMessage = string.Empty;
        IsLoading = true;
        try
        {
            var response = await _authApiClient.LoginAsync(new LoginRequest { Username = Username, Password = Password });
            if (response?.Code != "OK" || response.Data == null)
            {
                // Shows the server's message, or a fixed fallback when the response carries none.
                ErrorMessage = response?.Message ?? "登录失败";
                return;
            }

            var session = new SessionInfo
            {
                AccessToken = response.Data.AccessToken,
                RefreshToken = response.Data.RefreshToken,
                Username = Username,
                AccessTokenExpireAt = DateTime.TryParse(response.Data.AccessTokenExpireAt, out var exp) ? exp : null,
                RefreshTokenExpireAt = DateTime.TryParse(response.Data.RefreshTokenExpireAt, out var refreshExp) ? refreshExp : null,
                RememberPassword = RememberPassword
            };

            // The password is kept only when the user asked for it, in the form
            // SessionStore.EncryptPassword returns.
            if (RememberPassword)
            {
                session.EncryptedPassword = SessionStore.EncryptPassword(Password);
            }

            var me = await _userApiClient.GetMeAsync(session.AccessToken);
            // A profile answer other than OK does not fail the login; the session keeps the typed
            // username and gets no user id or avatar. A thrown profile call, though, lands in the
            // catch and aborts the login.
            if (me?.Code == "OK" && me.Data != null)
            {
                session.UserId = me.Data.UserId;
                session.Username = string.IsNullOrWhiteSpace(me.Data.Username) ? session.Username : me.Data.Username;
                session.AvatarUrl = me.Data.AvatarUrl;
            }

            _authStore.SetSession(session);
            await _sessionStore.SaveAsync(session);
            LoginSucceeded?.Invoke();
        }
        catch (Exception ex)
        {
            // Any exception, from either call or from the save, becomes the shown error text.
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// 快速切换已保存账户登录
    /// </summary>
    public async Task LoginWithAccountAsync(AccountInfo account)
    {
        // Fills the form from the saved account, so LoginAsync runs exactly as if these values
        // were typed. That includes storing the password again when RememberPassword is set.
        Username = account.Username;
        Password = account.GetDecryptedPassword();
        RememberPassword = account.RememberPassword;
        await LoginAsync();
    }

    /// <summary>
    /// Sets the address from outside the form. Writing the field skips the setter's save, this
    /// method saves through the load and save callbacks, and then it raises the change notification
    /// itself so bindings refresh.
    /// </summary>
    public void ApplyApiBaseUrl(string apiBaseUrl)
    {
        _apiBaseUrl = apiBaseUrl;
        var settings = _loadConnectionSettings();
        settings.ApiBaseUrl = apiBaseUrl;
        if (ConnectionAddressHelper.TryBuildWsBaseUrlFromApi(apiBaseUrl, out var wsBaseUrl))
        {
            settings.WsBaseUrl = wsBaseUrl;
        }
        _saveConnectionSettings(settings);
        _applyApiBaseUrl(apiBaseUrl);
        OnPropertyChanged(nameof(ApiBaseUrl));
    }
}
