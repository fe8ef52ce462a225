using System.Text.Json;

namespace SecurityChat.Client.Contracts.Ws;

/// <summary>
/// Payload of chat.send. Only the target of ConversationType is filled: ConversationId for GROUP,
/// PeerUserId for PRIVATE, ChannelId for CHANNEL; the other two stay empty.
/// </summary>
public sealed class WsChatSendPayload
{
    public string ConversationType { get; set; } = string.Empty;

    public string ConversationId { get; set; } = string.Empty;

    public string PeerUserId { get; set; } = string.Empty;

    public string ChannelId { get; set; } = string.Empty;

    /// <summary>
    /// Id of the local echo; the server returns it in chat.sent or system.error.
    /// </summary>
    public string ClientMsgId { get; set; } = string.Empty;

    public string ContentType { get; set; } = string.Empty;

    public string MessageRelationFlags { get; set; } = string.Empty;

    public JsonElement Content { get; set; }

    public string ContentJson { get; set; } = string.Empty;
}
