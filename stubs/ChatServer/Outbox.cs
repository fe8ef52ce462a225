// Part of the in-memory stand-in for the chat server, which cannot be had here.
using System.Net.WebSockets;

namespace SecurityChat.ChatServer;

/// <summary>
/// Frames decided under the state lock and sent, in order, after it is released.
/// </summary>
internal sealed class Outbox
{
    private readonly List<(Connection Connection, string? Frame, WebSocketCloseStatus Status)> _items = new();

    public void Send(Connection connection, string type, string msgId, long seq, object? payload) =>
        _items.Add((connection, Json.Frame(type, msgId, seq, payload), default));

    public void Close(Connection connection, WebSocketCloseStatus status) => _items.Add((connection, null, status));

    public async Task FlushAsync()
    {
        foreach (var (connection, frame, status) in _items)
        {
            if (frame is null)
            {
                await connection.CloseAsync(status, "");
            }
            else
            {
                await connection.SendAsync(frame);
            }
        }
    }
}
