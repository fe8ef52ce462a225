using System.Windows.Input;
using SecurityChat.Client.Contracts.Http;
using SecurityChat.Client.Services.Http;
using SecurityChat.Client.Services.Local;
using SecurityChat.Client.Stores;
using SecurityChat.Client.ViewModels;
using static SecurityChat.Client.Tests.ChatServerHost;

namespace SecurityChat.Client.Tests;

/// <summary>
/// Jobs 1, 2 and 4: register, sign in and restore a saved session, through the view models built
/// as MainWindow builds them. The only tests that touch session.json, so they run one at a time.
/// </summary>
public sealed class AccountJobTests(ChatServerHost host) : IClassFixture<ChatServerHost>
{
    private sealed record LoginForm(LoginViewModel Login, AuthStore Auth, SessionStore Sessions);

    // As in MainWindow: the clients read the API address at call time and the apply callback
    // moves it; connection settings go through the real service.
    private LoginForm NewLoginForm(Uri? server = null)
    {
        var apiBase = server ?? host.ApiBaseAddress;
        var settings = new ConnectionSettingsService();
        var auth = new AuthStore();
        var sessions = new SessionStore();
        var login = new LoginViewModel(
            new AuthApiClient(host.HttpClient, () => apiBase),
            new UserApiClient(host.HttpClient, () => apiBase),
            sessions,
            auth,
            settings,
            () => settings.Load(),
            s => settings.Save(s),
            url => apiBase = new Uri(url));
        return new LoginForm(login, auth, sessions);
    }

    // The view's button: Execute is async void, so wait until the command is enabled again.
    private static async Task ClickAsync(ICommand command)
    {
        command.Execute(null);
        await WaitUntilAsync(() => command.CanExecute(null));
    }

    private async Task<LoginForm> SignInAsync(string name, string password)
    {
        var form = NewLoginForm();
        form.Login.Username = name;
        form.Login.Password = password;
        await ClickAsync(form.Login.LoginCommand);
        return form;
    }

    [Fact]
    public async Task Register_ThenSignIn_StoresSessionAndRaisesLoginSucceeded()
    {
        var name = NewName("acc");
        var register = new RegisterViewModel(new RegisterApiClient(host.HttpClient, () => host.ApiBaseAddress));
        var registered = 0;
        register.RegisterSucceeded += () => registered++;
        register.Username = name;
        register.Password = "secret1";
        register.Nickname = "小明";
        await ClickAsync(register.RegisterCommand);
        Assert.Equal((1, ""), (registered, register.ErrorMessage));

        // The same name again: the server's text shows and the form stays.
        await ClickAsync(register.RegisterCommand);
        Assert.Equal((1, "用户名已被注册"), (registered, register.ErrorMessage));

        var form = NewLoginForm();
        var succeeded = 0;
        form.Login.LoginSucceeded += () => succeeded++;
        form.Login.Username = name;
        form.Login.Password = "secret1";
        form.Login.RememberPassword = true;
        await ClickAsync(form.Login.LoginCommand);
        Assert.Equal((1, ""), (succeeded, form.Login.ErrorMessage));

        var session = form.Auth.CurrentSession!;
        var me = (await host.Users.GetMeAsync(session.AccessToken!)).Data!;
        Assert.Equal((me.UserId, name, "小明"), (session.UserId, session.Username, me.Nickname));
        Assert.Equal(session.AccessToken, (await form.Sessions.LoadAsync())!.AccessToken);
        Assert.Equal("secret1", (await form.Sessions.LoadAccountsAsync()).Single(a => a.Username == name).GetDecryptedPassword());
    }

    [Fact]
    public async Task WrongPassword_ShowsServerMessage_AndSignsNobodyIn()
    {
        var name = NewName("acc");
        await host.SignUpAsync(name);

        var form = NewLoginForm();
        var succeeded = 0;
        form.Login.LoginSucceeded += () => succeeded++;
        form.Login.Username = name;
        form.Login.Password = "wrong";
        await ClickAsync(form.Login.LoginCommand);

        Assert.Equal(("用户名或密码错误", 0), (form.Login.ErrorMessage, succeeded));
        Assert.Null(form.Auth.CurrentSession);
    }

    [Fact]
    public async Task RestoreAtStart_SignsInFromSavedSession_RefreshingATokenDueToExpire()
    {
        var name = NewName("acc");
        await host.SignUpAsync(name);
        var saved = (await SignInAsync(name, "pw-" + name)).Auth.CurrentSession!;

        // A fresh start: new stores, as the window's Loaded handler runs it.
        var start = NewLoginForm();
        var succeeded = 0;
        start.Login.LoginSucceeded += () => succeeded++;
        Assert.True(await start.Login.TryRestoreSessionAsync());
        Assert.Equal((1, saved.UserId, saved.AccessToken), (succeeded, start.Auth.CurrentSession!.UserId, start.Auth.CurrentSession.AccessToken));

        // Within 15 minutes of expiry the token is refreshed first; the new pair is saved and works.
        saved.AccessTokenExpireAt = DateTime.UtcNow.AddMinutes(5);
        await new SessionStore().SaveAsync(saved);
        // With the server out of reach the start fails, but the saved session stays for the next.
        Assert.False(await NewLoginForm(new Uri("http://127.0.0.1:9")).Login.TryRestoreSessionAsync());
        var later = NewLoginForm();
        Assert.True(await later.Login.TryRestoreSessionAsync());
        var refreshed = later.Auth.CurrentSession!;
        Assert.NotEqual(saved.AccessToken, refreshed.AccessToken);
        Assert.Equal(refreshed.AccessToken, (await later.Sessions.LoadAsync())!.AccessToken);
        Assert.Equal(("OK", name), ((await host.Users.GetMeAsync(refreshed.AccessToken!)).Code, refreshed.Username));
    }

    [Fact]
    public async Task RestoreAtStart_WithRevokedTokens_FailsAndForgetsSavedSession()
    {
        var name = NewName("acc");
        await host.SignUpAsync(name);
        var saved = (await SignInAsync(name, "pw-" + name)).Auth.CurrentSession!;
        // Refreshed elsewhere: the saved pair is dead, so /me answers 401 and the refresh fails.
        Assert.Equal("OK", (await host.Auth.RefreshAsync(new RefreshTokenRequest { RefreshToken = saved.RefreshToken! })).Code);

        var start = NewLoginForm();
        Assert.False(await start.Login.TryRestoreSessionAsync());
        Assert.Null(start.Auth.CurrentSession);
        Assert.Null(await start.Sessions.LoadAsync());
    }
}
