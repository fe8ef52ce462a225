using SecurityChat.Client.Contracts.Ws;
using SecurityChat.Client.Models;
using SecurityChat.Client.Services.Local;
using SecurityChat.Client.Stores;
using SecurityChat.Client.ViewModels;

namespace SecurityChat.Client.Services.Ws;

/// <summary>
/// Glue between the socket, the router and the window. Only the client of the latest AttachClient
/// drives anything: its envelopes go to the router, a kick goes to the window's callback, and a
/// dropped socket is reconnected, bound again with the session's token and the attached workspace
/// resynced.
/// </summary>
public sealed class WsSessionLifecycleCoordinator
{
    private const int ReconnectAttempts = 5;
    private static readonly TimeSpan ReconnectDelay = TimeSpan.FromSeconds(2);

    private readonly AuthStore _authStore;
    private readonly WsConnectionStore _wsConnectionStore;
    private readonly WsMessageRouter _wsMessageRouter;
    private readonly ErrorBannerModel _errorBanner;
    private readonly Func<Task> _onKickedAsync;
    private readonly LogService _logService = new();
    private WsClient? _wsClient;
    private MainWorkspaceViewModel? _workspaceViewModel;
    /// <summary>
    /// The client whose reconnect loop is running, so a second drop report does not start another.
    /// </summary>
    private WsClient? _reconnectingClient;

    public WsSessionLifecycleCoordinator(
        AuthStore authStore,
        WsConnectionStore wsConnectionStore,
        WsMessageRouter wsMessageRouter,
        ErrorBannerModel errorBanner,
        Func<Task> onKickedAsync)
    {
        _authStore = authStore;
        _wsConnectionStore = wsConnectionStore;
        _wsMessageRouter = wsMessageRouter;
        _errorBanner = errorBanner;
        _onKickedAsync = onKickedAsync;
    }

    /// <summary>
    /// Must run before the workspace view model subscribes to the same client: handlers run in
    /// subscription order, and the view model expects the router to have stored each message.
    /// </summary>
    public void AttachClient(WsClient wsClient)
    {
        if (_wsClient is not null)
        {
            _wsClient.MessageReceived -= OnMessageReceived;
            _wsClient.Disconnected -= OnDisconnected;
        }

        _wsClient = wsClient;
        wsClient.MessageReceived += OnMessageReceived;
        wsClient.Disconnected += OnDisconnected;
    }

    public void AttachWorkspace(MainWorkspaceViewModel workspaceViewModel)
    {
        _workspaceViewModel = workspaceViewModel;
    }

    private async void OnMessageReceived(WsEnvelope envelope)
    {
        _wsMessageRouter.Route(envelope);
        if (envelope.Type == WsMessageTypes.SystemKicked)
        {
            await _onKickedAsync();
        }
    }

    private async void OnDisconnected()
    {
        var wsClient = _wsClient;
        if (wsClient is null || ReferenceEquals(_reconnectingClient, wsClient))
        {
            return;
        }

        _reconnectingClient = wsClient;
        _wsConnectionStore.MarkDisconnected("连接已断开，正在重连");
        bool reconnected;
        try
        {
            await _logService.WriteAsync("WARN", "WS_LIFECYCLE", "WebSocket dropped, reconnecting.");
            reconnected = await ReconnectAsync(wsClient);
        }
        finally
        {
            if (ReferenceEquals(_reconnectingClient, wsClient))
            {
                _reconnectingClient = null;
            }
        }

        if (reconnected)
        {
            await ResyncWorkspaceAsync();
        }
    }

    /// <summary>
    /// Stops without a result once the session is gone or a newer client was attached; neither
    /// needs a banner, since sign-out or the new client already changed what the user sees.
    /// </summary>
    private async Task<bool> ReconnectAsync(WsClient wsClient)
    {
        for (var attempt = 1; attempt <= ReconnectAttempts; attempt++)
        {
            await Task.Delay(ReconnectDelay);
            var accessToken = _authStore.CurrentSession?.AccessToken;
            if (!ReferenceEquals(wsClient, _wsClient) || string.IsNullOrWhiteSpace(accessToken))
            {
                return false;
            }

            try
            {
                await wsClient.ReconnectAsync();
                await wsClient.SendAuthBindAsync(accessToken);
            }
            catch (Exception ex)
            {
                await _logService.WriteAsync("WARN", "WS_LIFECYCLE", $"Reconnect attempt {attempt} failed.", ex);
                continue;
            }

            // Replaced while connecting: the new socket belongs to nobody, so it is closed again.
            if (!ReferenceEquals(wsClient, _wsClient))
            {
                await wsClient.CloseAsync();
                return false;
            }

            _wsConnectionStore.MarkConnected();
            await _logService.WriteAsync("INFO", "WS_LIFECYCLE", $"Reconnected on attempt {attempt}.");
            return true;
        }

        _wsConnectionStore.MarkDisconnected("重连失败");
        _errorBanner.Message = "与服务器的连接已断开，重连失败，请重新登录。";
        _errorBanner.IsVisible = true;
        return false;
    }

    /// <summary>
    /// Pulls what was missed while the socket was down, then re-enters the open conversation.
    /// </summary>
    private async Task ResyncWorkspaceAsync()
    {
        var workspaceViewModel = _workspaceViewModel;
        if (workspaceViewModel is null)
        {
            return;
        }

        try
        {
            await workspaceViewModel.SyncAllConversationDifferencesAsync();
            await workspaceViewModel.ChatViewModel.ResyncCurrentConversationAsync();
        }
        catch (Exception ex)
        {
            await _logService.WriteAsync("ERROR", "WS_LIFECYCLE", "Resync after reconnect failed.", ex);
            _errorBanner.Message = "重连后同步消息失败";
            _errorBanner.IsVisible = true;
        }
    }
}
