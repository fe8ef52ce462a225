/*
 * Holds the client's configurable defaults: HTTP and WebSocket server addresses, a default map
 * coordinate, a chat layout mode string and an ID-visibility flag.
 */
namespace SecurityChat.Client.Models;

public sealed class AppSettings
{
    public string ApiBaseUrl { get; set; } = "http://chat-server.example:9080";
    public string WsBaseUrl { get; set; } = "ws://chat-server.example:9090/ws";
    public double DefaultLatitude { get; set; } = 31.2304;
    public double DefaultLongitude { get; set; } = 121.4737;
    public string ChatLayoutMode { get; set; } = "SPLIT";
    public bool ShowIds { get; set; } = false;
}
