using Microsoft.AspNetCore.Builder;
using SecurityChat.ChatServer;
using SecurityChat.Client.Contracts.Http;
using SecurityChat.Client.Models;
using SecurityChat.Client.Services.Http;
using SecurityChat.Client.Stores;

namespace SecurityChat.Client.Tests;

/// <summary>
/// The stub chat server started in-process on a free loopback port, with the client's HTTP API
/// clients pointed at it the way MainWindow builds them. One per test class (IClassFixture), or
/// one per test through CreateAsync.
/// </summary>
public sealed class ChatServerHost : IAsyncLifetime
{
    private WebApplication? _app;

    public Uri ApiBaseAddress { get; private set; } = null!;
    public Uri WsAddress { get; private set; } = null!;
    public HttpClient HttpClient { get; } = new();

    public AuthApiClient Auth => new(HttpClient, () => ApiBaseAddress);
    public RegisterApiClient Register => new(HttpClient, () => ApiBaseAddress);
    public UserApiClient Users => new(HttpClient, () => ApiBaseAddress);
    public ConversationApiClient Conversations => new(HttpClient, () => ApiBaseAddress);
    public MessageApiClient Messages => new(HttpClient, () => ApiBaseAddress);
    public FileApiClient Files => new(HttpClient, () => ApiBaseAddress);
    public FriendApiClient Friends => new(HttpClient, () => ApiBaseAddress);
    public ChannelApiClient Channels => new(HttpClient, () => ApiBaseAddress);

    public static async Task<ChatServerHost> CreateAsync()
    {
        var host = new ChatServerHost();
        await host.InitializeAsync();
        return host;
    }

    public async Task InitializeAsync()
    {
        _app = ChatServerApp.Create(["--urls", "http://127.0.0.1:0"]);
        await _app.StartAsync();
        var url = _app.Urls.First();
        ApiBaseAddress = new Uri(url);
        WsAddress = new Uri("ws" + url["http".Length..] + "/ws");
    }

    public async Task DisposeAsync()
    {
        HttpClient.Dispose();
        if (_app is not null)
        {
            await _app.StopAsync();
            await _app.DisposeAsync();
        }
    }

    /// <summary>
    /// Registers a user and signs it in through the client's own API clients, as RegisterViewModel
    /// and LoginViewModel do; the returned store holds the session.
    /// </summary>
    public async Task<AuthStore> SignUpAsync(string username)
    {
        var registered = await Register.RegisterAsync(new RegisterRequest { Username = username, Password = "pw-" + username, Nickname = "昵称" + username });
        Assert.Equal("OK", registered.Code);
        var login = await Auth.LoginAsync(new LoginRequest { Username = username, Password = "pw-" + username });
        Assert.Equal("OK", login.Code);
        var me = await Users.GetMeAsync(login.Data!.AccessToken);
        var authStore = new AuthStore();
        authStore.SetSession(new SessionInfo
        {
            AccessToken = login.Data.AccessToken,
            RefreshToken = login.Data.RefreshToken,
            UserId = me.Data!.UserId,
            Username = me.Data.Username
        });
        return authStore;
    }

    /// <summary>A user name no other test of the same server uses.</summary>
    public static string NewName(string prefix) => prefix + Guid.NewGuid().ToString("N")[..8];

    public static string Token(AuthStore user) => user.CurrentSession!.AccessToken!;

    public static string Id(AuthStore user) => user.CurrentSession!.UserId!;

    /// <summary>Polls every 20 ms for up to 5 s; fails the test if the condition never holds.</summary>
    public static async Task WaitUntilAsync(Func<bool> condition)
    {
        for (var waited = 0; !condition(); waited += 20)
        {
            Assert.True(waited < 5000, "condition not met within 5 s");
            await Task.Delay(20);
        }
    }

    /// <summary>Makes two signed-in users friends through the friend request flow.</summary>
    public async Task MakeFriendsAsync(AuthStore a, AuthStore b)
    {
        await Friends.SendRequestAsync(new FriendRequestSendRequest { TargetUserId = b.CurrentSession!.UserId! }, a.CurrentSession!.AccessToken!);
        var pending = await Friends.GetIncomingRequestsAsync(1, 10, b.CurrentSession!.AccessToken!);
        var request = pending.Data!.Single(x => x.FromUserId == a.CurrentSession.UserId);
        var handled = await Friends.HandleRequestAsync(new FriendRequestHandleRequest { RequestId = request.RequestId, Accept = true }, b.CurrentSession.AccessToken!);
        Assert.Equal("OK", handled.Code);
    }
}
