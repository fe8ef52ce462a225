/*
 * Default HTTP API and WebSocket endpoints the client connects to.
 */
namespace SecurityChat.Client.Models;

public sealed class ConnectionSettings
{
    public string ApiBaseUrl { get; set; } = "http://im-server.example:9080";

    public string WsBaseUrl { get; set; } = "ws://im-server.example:9090/ws";
}
