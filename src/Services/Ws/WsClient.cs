using System.IO;
using System.Net.WebSockets;
using System.Text.Json;
using SecurityChat.Client.Contracts.Ws;

namespace SecurityChat.Client.Services.Ws;

/// <summary>
/// The chat WebSocket: JSON text envelopes {type, msgId, seq, payload} in camelCase. Received
/// envelopes are raised through the SynchronizationContext captured by ConnectAsync (the WPF
/// dispatcher in the app), or straight from the receive loop, in order, when there is none.
/// </summary>
public sealed class WsClient
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    // A ClientWebSocket allows one send at a time, and sends come from many callers.
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private volatile ClientWebSocket? _socket;
    private CancellationTokenSource? _receiveCts;
    private SynchronizationContext? _context;
    private Uri? _uri;

    public event Action<WsEnvelope>? MessageReceived;

    /// <summary>
    /// The socket dropped or the server closed it. Not raised after CloseAsync or when a new
    /// connection replaces the old one.
    /// </summary>
    public event Action? Disconnected;

    public bool IsConnected => _socket?.State == WebSocketState.Open;

    /// <summary>
    /// Any previous connection of this client is closed first, so signing in again on the same
    /// client never leaves two sockets receiving.
    /// </summary>
    public Task ConnectAsync(Uri uri)
    {
        _context = SynchronizationContext.Current;
        _uri = uri;
        return ConnectCoreAsync(uri);
    }

    /// <summary>
    /// Connects again to the address of the last ConnectAsync with a fresh socket. Events keep
    /// going through the context ConnectAsync captured, whatever thread this runs on.
    /// </summary>
    public Task ReconnectAsync()
    {
        if (_uri is null)
        {
            throw new InvalidOperationException("ConnectAsync has not been called.");
        }

        return ConnectCoreAsync(_uri);
    }

    public Task CloseAsync()
    {
        return StopCurrentSocketAsync();
    }

    public Task SendAuthBindAsync(string accessToken)
    {
        return SendAsync(WsMessageTypes.AuthBind, new { token = accessToken });
    }

    public Task SendChatAsync(WsChatSendPayload payload)
    {
        return SendAsync(WsMessageTypes.ChatSend, payload);
    }

    public Task SendChatPullAsync(WsChatPullPayload payload)
    {
        return SendAsync(WsMessageTypes.ChatPull, payload);
    }

    public Task SendConversationEnterAsync(string conversationId)
    {
        return SendAsync(WsMessageTypes.ConversationEnter, new { conversationId });
    }

    public Task SendAckDeliveredAsync(string msgId, string conversationType)
    {
        return SendAsync(WsMessageTypes.AckDelivered, new { msgId, conversationType });
    }

    public Task SendAckReadAsync(string conversationId, long lastReadSeq, string conversationType)
    {
        return SendAsync(WsMessageTypes.AckRead, new { conversationId, lastReadSeq, conversationType });
    }

    private async Task ConnectCoreAsync(Uri uri)
    {
        await StopCurrentSocketAsync();

        var socket = new ClientWebSocket();
        try
        {
            await socket.ConnectAsync(uri, CancellationToken.None);
        }
        catch
        {
            socket.Dispose();
            throw;
        }

        var receiveCts = new CancellationTokenSource();
        _receiveCts = receiveCts;
        _socket = socket;
        // Task.Run keeps the loop off the caller's context; envelopes reach it only through Raise.
        _ = Task.Run(() => ReceiveLoopAsync(socket, receiveCts.Token));
    }

    /// <summary>
    /// Detaches the current socket first, so its receive loop raises nothing more, then closes it.
    /// The loop disposes the socket once the server answers the close, or at the latest when the
    /// delayed cancel aborts its receive.
    /// </summary>
    private async Task StopCurrentSocketAsync()
    {
        var socket = _socket;
        var receiveCts = _receiveCts;
        _socket = null;
        _receiveCts = null;
        if (socket is null)
        {
            return;
        }

        await _sendLock.WaitAsync();
        try
        {
            if (socket.State == WebSocketState.Open)
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, timeout.Token);
            }
        }
        catch
        {
            // The socket is being dropped anyway; the cancel below ends its loop.
        }
        finally
        {
            _sendLock.Release();
        }

        receiveCts?.CancelAfter(TimeSpan.FromSeconds(2));
    }

    /// <summary>
    /// Sends one envelope with a fresh msgId and seq 0. Throws when not connected or when the send
    /// fails, so the caller can mark its message failed.
    /// </summary>
    private async Task SendAsync(string type, object payload)
    {
        var envelope = new WsEnvelope
        {
            Type = type,
            MsgId = Guid.NewGuid().ToString("N"),
            Seq = 0,
            Payload = JsonSerializer.SerializeToElement(payload, JsonOptions)
        };
        var bytes = JsonSerializer.SerializeToUtf8Bytes(envelope, JsonOptions);

        await _sendLock.WaitAsync();
        try
        {
            var socket = _socket;
            if (socket is null || socket.State != WebSocketState.Open)
            {
                // ChatViewModel shows this text on the failed message.
                throw new InvalidOperationException("未连接到服务器。");
            }

            await socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    private async Task ReceiveLoopAsync(ClientWebSocket socket, CancellationToken cancellationToken)
    {
        var buffer = new byte[8192];
        using var message = new MemoryStream();
        try
        {
            while (true)
            {
                WebSocketReceiveResult result;
                try
                {
                    result = await socket.ReceiveAsync(buffer, cancellationToken);
                }
                catch
                {
                    // Dropped, or aborted by StopCurrentSocketAsync.
                    break;
                }

                if (result.MessageType == WebSocketMessageType.Close)
                {
                    break;
                }

                // A message may span several frames; it is handled once the last one is in.
                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage)
                {
                    continue;
                }

                if (result.MessageType == WebSocketMessageType.Text)
                {
                    var envelope = Deserialize(message.ToArray());
                    if (envelope is not null)
                    {
                        Raise(socket, () => MessageReceived?.Invoke(envelope));
                    }
                }

                message.SetLength(0);
            }
        }
        finally
        {
            socket.Dispose();
        }

        // Still the current socket means nobody closed or replaced it on purpose.
        Raise(socket, () => Disconnected?.Invoke());
    }

    private static WsEnvelope? Deserialize(byte[] json)
    {
        try
        {
            return JsonSerializer.Deserialize<WsEnvelope>(json, JsonOptions);
        }
        catch (JsonException)
        {
            // A malformed frame is skipped rather than ending the connection.
            return null;
        }
    }

    /// <summary>
    /// Runs the action only while the socket is still this client's current one, checked at the
    /// moment it runs, so nothing arrives from a socket that was closed or replaced meanwhile.
    /// </summary>
    private void Raise(ClientWebSocket socket, Action action)
    {
        var context = _context;
        if (context is null)
        {
            if (_socket == socket)
            {
                action();
            }

            return;
        }

        context.Post(_ =>
        {
            if (_socket == socket)
            {
                action();
            }
        }, null);
    }
}
