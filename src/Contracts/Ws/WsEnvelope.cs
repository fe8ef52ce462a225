using System.Text.Json;

namespace SecurityChat.Client.Contracts.Ws;

/// <summary>
/// One WebSocket frame. MsgId is the server message id as a string and Seq the message sequence
/// number, 0 when the frame carries none.
/// </summary>
public sealed class WsEnvelope
{
    public string Type { get; set; } = string.Empty;

    public string MsgId { get; set; } = string.Empty;

    public long Seq { get; set; }

    public JsonElement Payload { get; set; }
}
