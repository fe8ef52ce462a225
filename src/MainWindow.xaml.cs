/*
 * Composes the client and navigates between the login, register, account-switcher and workspace
 * views by replacing RootContent.Content. The constructor builds the stores, the API clients and
 * the WebSocket lifecycle coordinator. All API clients share one HttpClient and read the base
 * address through a callback, so a changed server URL applies without rebuilding them. Leaving a
 * session (logout, account switch, settings change, kick) follows the same order: close and
 * replace the WebSocket client, clear the auth store, and reset the conversation store's user id;
 * logout, a settings change and a kick also clear the saved sessions. Each workspace entry builds
 * a fresh MainWorkspaceViewModel and disposes the previous one.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using SecurityChat.Client.Helpers;
using SecurityChat.Client.Models;
using SecurityChat.Client.Services.Http;
using SecurityChat.Client.Services.Local;
using SecurityChat.Client.Services.Ws;
using SecurityChat.Client.Stores;
using SecurityChat.Client.ViewModels;
using SecurityChat.Client.Views;
using System.Windows.Controls;

namespace SecurityChat.Client;

public partial class MainWindow : Window
{
    private readonly AppSettingsService _appSettingsService = new();
    private readonly ConnectionSettingsService _connectionSettingsService = new();
    private readonly ConversationStore _conversationStore;
    private readonly LogService _logService = new();
    private readonly WorkspaceBootstrapService _workspaceBootstrapService = new();
    private readonly HttpClient _httpClient;
    private readonly AuthStore _authStore = new();
    private readonly SessionStore _sessionStore = new();
    private readonly MessageStore _messageStore = new();
    private readonly FriendStore _friendStore = new();
    private readonly ChannelStore _channelStore = new();
    private readonly WsConnectionStore _wsConnectionStore = new();
    private readonly ErrorBannerModel _errorBanner = new();
    private readonly LoginViewModel _loginViewModel;
    private readonly RegisterViewModel _registerViewModel;
    private readonly ConversationApiClient _conversationApiClient;
    private readonly MessageApiClient _messageApiClient;
    private readonly FileApiClient _fileApiClient;
    private readonly ChannelApiClient _channelApiClient;
    private readonly UserApiClient _userApiClient;
    private readonly FriendApiClient _friendApiClient;
    private readonly ProfileWindowService _profileWindowService;
    private readonly WsSessionLifecycleCoordinator _wsSessionLifecycleCoordinator;
    /// <summary>
    /// Replaced by ResetWsClientAsync on every session teardown; the coordinator is re-attached to
    /// each new instance.
    /// </summary>
    private WsClient _wsClient;
    private MainWorkspaceViewModel? _workspaceViewModel;
    /// <summary>
    /// Overwritten in the constructor from the saved connection settings, and later by
    /// ApplyApiBaseUrl.
    /// </summary>
    private Uri _apiBaseAddress = new("http://messaging.example:9080");
    /// <summary>
    /// Makes HandleKickedAsync act once per workspace session; ShowWorkspaceAsync re-arms it.
    /// </summary>
    private bool _kickedBySameDeviceLogin;
    /// <summary>
    /// Lets the account switcher's Back restore the previous session only when the switcher was
    /// opened from a live workspace.
    /// </summary>
    private bool _showAccountSwitcherFromWorkspace;

    public MainWindow()
    {
        InitializeComponent();

        _conversationStore = new ConversationStore(_logService);
        // Falls back to an empty user id when no session exists yet.
        _conversationStore.SetCurrentUserId(_authStore.CurrentSession?.UserId ?? string.Empty);
        _wsClient = new WsClient();
        var connectionSettings = _connectionSettingsService.Load();
        _apiBaseAddress = new Uri(connectionSettings.ApiBaseUrl);
        // The converter holds the base URL statically, so image URLs are resolved against the same
        // server as API calls.
        ImageUrlToSourceConverter.SetApiBaseUrl(connectionSettings.ApiBaseUrl);
        _httpClient = new HttpClient();
        // Passing the GetApiBaseAddress method rather than the current Uri means each request
        // reads whatever ApplyApiBaseUrl last set.
        var authApiClient = new AuthApiClient(_httpClient, GetApiBaseAddress);
        _userApiClient = new UserApiClient(_httpClient, GetApiBaseAddress);
        _conversationApiClient = new ConversationApiClient(_httpClient, GetApiBaseAddress);
        _messageApiClient = new MessageApiClient(_httpClient, GetApiBaseAddress);
        _fileApiClient = new FileApiClient(_httpClient, GetApiBaseAddress);
        _channelApiClient = new ChannelApiClient(_httpClient, GetApiBaseAddress);
        _friendApiClient = new FriendApiClient(_httpClient, GetApiBaseAddress);
        var registerApiClient = new RegisterApiClient(_httpClient, GetApiBaseAddress);
        _profileWindowService = new ProfileWindowService(_authStore, _sessionStore, _userApiClient, _errorBanner);
        var wsMessageRouter = new WsMessageRouter(_wsConnectionStore, _messageStore, _channelStore, _errorBanner);
        _wsSessionLifecycleCoordinator = new WsSessionLifecycleCoordinator(
            _authStore,
            _wsConnectionStore,
            wsMessageRouter,
            _errorBanner,
            HandleKickedAsync);
        // The coordinator must watch the current client; ResetWsClientAsync repeats this for every
        // replacement.
        _wsSessionLifecycleCoordinator.AttachClient(_wsClient);

        _loginViewModel = new LoginViewModel(
            authApiClient,
            _userApiClient,
            _sessionStore,
            _authStore,
            _connectionSettingsService,
            () => _connectionSettingsService.Load(),
            settings => _connectionSettingsService.Save(settings),
            apiBaseUrl =>
            {
                // Applies the new URL in memory first, then persists it with a derived WebSocket
                // URL into app settings.
                ApplyApiBaseUrl(apiBaseUrl);
                PersistApiBaseUrl(apiBaseUrl);
            });
        _registerViewModel = new RegisterViewModel(registerApiClient);

        // App settings are reloaded on each login so the workspace gets the latest WebSocket URL.
        _loginViewModel.LoginSucceeded += async () => await ShowWorkspaceAsync(_appSettingsService.Load());
        _loginViewModel.RegisterRequested += ShowRegisterView;
        _loginViewModel.SwitchAccountRequested += ShowAccountSwitcher;
        _registerViewModel.BackToLoginRequested += ShowLoginView;
        _registerViewModel.RegisterSucceeded += ShowLoginView;

        // Session restore waits until the window is loaded; the login view is shown only when
        // restore returns false.
        Loaded += async (_, _) =>
        {
            var restored = await _loginViewModel.TryRestoreSessionAsync();
            if (!restored)
            {
                ShowLoginView();
            }
        };
    }

    private void ShowLoginView()
    {
        // Reloads the persisted URL because the workspace settings may have changed it since the
        // login view model was built.
        _loginViewModel.ApplyApiBaseUrl(_connectionSettingsService.Load().ApiBaseUrl);
        DisposeWorkspaceViewModel();
        _errorBanner.Clear();
        _showAccountSwitcherFromWorkspace = false;
        RootContent.Content = new LoginView
        {
            DataContext = _loginViewModel
        };
    }

    private void ShowRegisterView()
    {
        DisposeWorkspaceViewModel();
        _errorBanner.Clear();
        RootContent.Content = new RegisterView
        {
            DataContext = _registerViewModel
        };
    }

    private async Task ShowWorkspaceAsync(AppSettings settings)
    {
        _errorBanner.Clear();
        // Re-arms the kick guard for the new session.
        _kickedBySameDeviceLogin = false;

        // Sets the user id before bootstrap so the conversation store is scoped to the signed-in
        // account.
        _conversationStore.SetCurrentUserId(_authStore.CurrentSession?.UserId ?? string.Empty);

        try
        {
            // A bootstrap failure does not block the workspace: the error is shown in the banner,
            // the connection is marked disconnected, and the view model is still built below.
            await _workspaceBootstrapService.InitializeAsync(
                _authStore,
                _conversationStore,
                _messageStore,
                _friendStore,
                _conversationApiClient,
                _messageApiClient,
                _friendApiClient,
                _wsClient,
                _wsConnectionStore,
                settings.WsBaseUrl);
        }
        catch (Exception ex)
        {
            _wsConnectionStore.MarkDisconnected(ex.Message);
            _errorBanner.Message = ex.Message;
            _errorBanner.IsVisible = true;
        }

        // Unhooks and disposes any earlier workspace view model before replacing it.
        DisposeWorkspaceViewModel();
        _workspaceViewModel = new MainWorkspaceViewModel(
            _authStore,
            _conversationStore,
            _wsConnectionStore,
            _messageStore,
            new MessageApiClientFactory(_messageApiClient),
            _friendStore,
            _friendApiClient,
            _conversationApiClient,
            _fileApiClient,
            _channelStore,
            _channelApiClient,
            _userApiClient,
            userId => _profileWindowService.ShowFriendDetailWindowAsync(this, userId),
            member => _profileWindowService.ShowGroupMemberDetailWindowAsync(this, member),
            _appSettingsService,
            _connectionSettingsService,
            settings,
            _errorBanner,
            _wsClient);
        _wsSessionLifecycleCoordinator.AttachWorkspace(_workspaceViewModel);
        _workspaceViewModel.LogoutRequested += OnLogout;
        _workspaceViewModel.SwitchAccountRequested += OnSwitchAccount;
        _workspaceViewModel.SettingsChanged += OnWorkspaceSettingsChanged;
        RootContent.Content = new MainWorkspaceView
        {
            DataContext = _workspaceViewModel
        };
        if (!string.IsNullOrWhiteSpace(_authStore.CurrentSession?.AccessToken))
        {
            // The sync task is discarded, so this method returns without waiting for it; it only
            // runs when an access token is present.
            _ = _workspaceViewModel.SyncAllConversationDifferencesAsync(true);
        }
    }

    /// <summary>
    /// async void because it is an event handler; an exception here is raised on the dispatcher and
    /// reaches the handler registered in App.
    /// </summary>
    private async void OnLogout()
    {
        // The socket is closed before credentials are cleared.
        await ResetWsClientAsync();
        _authStore.Clear();
        await _sessionStore.ClearAsync();
        _conversationStore.SetCurrentUserId(string.Empty);

        _errorBanner.Clear();
        ShowLoginView();
    }

    private void OnSwitchAccount()
    {
        _errorBanner.Clear();
        // Must be set before ShowAccountSwitcher, which passes it to the view model and reads it
        // again on Back.
        _showAccountSwitcherFromWorkspace = true;
        ShowAccountSwitcher();
    }

    public void ShowUserProfileWindow()
    {
        // Does nothing unless a workspace is showing.
        if (_workspaceViewModel == null)
        {
            return;
        }

        _profileWindowService.ShowUserProfileWindow(this);
    }

    public async Task ShowFriendDetailWindowAsync(string userId)
    {
        await _profileWindowService.ShowFriendDetailWindowAsync(this, userId);
    }

    public Task ShowGroupMemberDetailWindowAsync(GroupMemberItemModel member)
    {
        // A null member is ignored.
        return member == null
            ? Task.CompletedTask
            : _profileWindowService.ShowGroupMemberDetailWindowAsync(this, member);
    }

    private Task RefreshWorkspaceConversationsAsync()
    {
        return _workspaceViewModel == null
            ? Task.CompletedTask
            : _workspaceViewModel.RefreshConversationListAsync();
    }

    private void ShowAccountSwitcher()
    {
        _errorBanner.Clear();
        // Snapshot taken before any handler clears the auth store, so Back can put the same
        // session back.
        var currentSession = _authStore.CurrentSession;
        var accountSwitcherViewModel = new AccountSwitcherViewModel(_sessionStore, _authStore, _showAccountSwitcherFromWorkspace);
        accountSwitcherViewModel.LoginRequested += async account =>
        {
            await ResetWsClientAsync();
            _authStore.Clear();
            _conversationStore.SetCurrentUserId(string.Empty);
            // The login view model performs the sign-in; a successful login reaches the workspace
            // through its LoginSucceeded event.
            await _loginViewModel.LoginWithAccountAsync(account);
        };
        accountSwitcherViewModel.AddNewAccountRequested += async () =>
        {
            await ResetWsClientAsync();
            _authStore.Clear();
            _conversationStore.SetCurrentUserId(string.Empty);
            ShowLoginView();
        };
        accountSwitcherViewModel.BackRequested += async () =>
        {
            // Example: after a kick the auth store is already cleared when the snapshot is taken,
            // so currentSession is null and Back goes to the login view.
            if (_showAccountSwitcherFromWorkspace && currentSession?.AccessToken is not null)
            {
                _authStore.SetSession(currentSession);
                await ShowWorkspaceAsync(_appSettingsService.Load());
                return;
            }

            ShowLoginView();
        };

        RootContent.Content = new AccountSwitcherView
        {
            DataContext = accountSwitcherViewModel
        };
    }

    /// <summary>
    /// Events are unhooked before Dispose so the old view model cannot trigger navigation
    /// afterwards.
    /// </summary>
    private void DisposeWorkspaceViewModel()
    {
        if (_workspaceViewModel is null)
        {
            return;
        }

        _workspaceViewModel.LogoutRequested -= OnLogout;
        _workspaceViewModel.SwitchAccountRequested -= OnSwitchAccount;
        _workspaceViewModel.SettingsChanged -= OnWorkspaceSettingsChanged;
        _workspaceViewModel.Dispose();
        _workspaceViewModel = null;
    }

    private async Task OnWorkspaceSettingsChanged(AppSettings settings)
    {
        // Applies the URL in memory and saves both URLs as given, then drops the session, because
        // the old tokens belong to the previous server.
        ApplyApiBaseUrl(settings.ApiBaseUrl);
        _connectionSettingsService.Save(new ConnectionSettings
        {
            ApiBaseUrl = settings.ApiBaseUrl,
            WsBaseUrl = settings.WsBaseUrl
        });
        _loginViewModel.ApplyApiBaseUrl(settings.ApiBaseUrl);
        await ResetWsClientAsync();
        _authStore.Clear();
        await _sessionStore.ClearAsync();
        _conversationStore.SetCurrentUserId(string.Empty);
        _errorBanner.Message = "服务器地址已更新，请重新登录";
        _errorBanner.IsVisible = true;
        ShowLoginView();
    }

    private async Task ResetWsClientAsync()
    {
        if (_wsClient is not null)
        {
            await _wsClient.CloseAsync();
        }

        // The store is marked disconnected even though the new client is not connected yet.
        _wsConnectionStore.MarkDisconnected("WebSocket reset.");
        _wsClient = new WsClient();
        _wsSessionLifecycleCoordinator.AttachClient(_wsClient);
    }

    private void ApplyApiBaseUrl(string apiBaseUrl)
    {
        // Only updates memory; PersistApiBaseUrl writes the value to disk.
        _apiBaseAddress = new Uri(apiBaseUrl);
        ImageUrlToSourceConverter.SetApiBaseUrl(apiBaseUrl);
    }

    private Uri GetApiBaseAddress()
    {
        return _apiBaseAddress;
    }

    private void PersistApiBaseUrl(string apiBaseUrl)
    {
        // If no WebSocket URL can be derived, nothing is saved, although the caller has already
        // applied the URL in memory.
        if (!ConnectionAddressHelper.TryBuildWsBaseUrlFromApi(apiBaseUrl, out var wsBaseUrl))
        {
            return;
        }

        var appSettings = _appSettingsService.Load();
        appSettings.ApiBaseUrl = apiBaseUrl;
        appSettings.WsBaseUrl = wsBaseUrl;
        _appSettingsService.Save(appSettings);
    }

    private async Task HandleKickedAsync()
    {
        // Example: two kick notifications in a row; the first sets the flag and tears down, and
        // the second returns here until ShowWorkspaceAsync clears the flag.
        if (_kickedBySameDeviceLogin)
        {
            return;
        }

        _kickedBySameDeviceLogin = true;
        await ResetWsClientAsync();
        _authStore.Clear();
        await _sessionStore.ClearAsync();
        _conversationStore.SetCurrentUserId(string.Empty);
        // Shown after the auth store is cleared, so the switcher's Back leads to login rather than
        // back to the workspace.
        ShowAccountSwitcher();
    }
}
