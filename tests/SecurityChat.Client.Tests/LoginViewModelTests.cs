using System.Net.Http;
using SecurityChat.Client.Services.Http;
using SecurityChat.Client.Services.Local;
using SecurityChat.Client.Stores;
using SecurityChat.Client.ViewModels;
using Xunit;

namespace SecurityChat.Client.Tests;

public sealed class LoginViewModelTests
{
    /// <summary>
    /// The login form's address is saved with the WebSocket address derived from it. Built
    /// as MainWindow builds it; the apply callback, which in MainWindow touches WPF, only records.
    /// </summary>
    [Fact]
    public void ApiBaseUrl_SavesDerivedWsAddress_AndKeepsItForNonHttpValue()
    {
        var settingsService = new ConnectionSettingsService();
        var applied = new List<string>();
        var http = new HttpClient();
        Func<Uri> unused = () => new Uri("http://127.0.0.1:9");
        var login = new LoginViewModel(
            new AuthApiClient(http, unused),
            new UserApiClient(http, unused),
            new SessionStore(),
            new AuthStore(),
            settingsService,
            () => settingsService.Load(),
            settings => settingsService.Save(settings),
            applied.Add);

        login.ApiBaseUrl = "http://127.0.0.1:9080";
        Assert.Equal(("http://127.0.0.1:9080", "ws://127.0.0.1:9090/ws"), (settingsService.Load().ApiBaseUrl, settingsService.Load().WsBaseUrl));

        login.ApiBaseUrl = "chat.local";
        Assert.Equal(("chat.local", "ws://127.0.0.1:9090/ws"), (settingsService.Load().ApiBaseUrl, settingsService.Load().WsBaseUrl));
        Assert.Equal(new[] { "http://127.0.0.1:9080", "chat.local" }, applied);
    }
}
