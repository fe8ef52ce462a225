// Part of the in-memory stand-in for the chat server, which cannot be had here.
namespace SecurityChat.ChatServer;

/// <summary>
/// Builds the chat server. Program.cs runs it; tests start it in-process on free loopback ports:
/// <c>var app = ChatServerApp.Create(["--urls", "http://127.0.0.1:0"]); await app.StartAsync();</c>
/// and read the bound address from <c>app.Urls</c>. Every call starts with fresh, empty state.
/// </summary>
public static class ChatServerApp
{
    public static WebApplication Create(string[] args)
    {
        // Config files are not watched, so a test run can start many servers without running out
        // of file watchers.
        var builder = WebApplication.CreateBuilder([.. args, "--hostBuilder:reloadConfigOnChange=false"]);
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);

        var app = builder.Build();
        var state = new ChatState();
        app.UseWebSockets();
        ApiEndpoints.Map(app, state);
        WsHub.Map(app, state);
        return app;
    }
}
