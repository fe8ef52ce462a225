// Stand-in for the real chat server, which cannot be had here. It is written from the client's own
// calls alone (src/Services/Http, src/Services/Ws and the view models that read the replies) and
// keeps everything in memory, so every start begins empty.
//
// Start: dotnet run --project stubs/ChatServer -- --urls "http://127.0.0.1:9080;http://127.0.0.1:9090"
// (HTTP API and the WebSocket at /ws are served on every given address.)
using SecurityChat.ChatServer;

ChatServerApp.Create(args).Run();
