using System.Text.Json;

namespace SecurityChat.Client.Contracts.Http;

/// <summary>
/// Event of a SYSTEM message, e.g. MESSAGE_REVOKED with {msgId} as its payload.
/// </summary>
public sealed class MessageSystemEventData
{
    public string EventType { get; set; } = string.Empty;

    public JsonElement? EventPayload { get; set; }
}
