namespace SecurityChat.Client.Contracts.Ws;

/// <summary>
/// Values of the envelope "type" field. Constants, because the router uses them as case labels.
/// </summary>
public static class WsMessageTypes
{
    // Sent by the client.
    public const string AuthBind = "auth.bind";
    public const string ChatSend = "chat.send";
    public const string ChatPull = "chat.pull";
    public const string ConversationEnter = "conversation.enter";
    public const string AckDelivered = "ack.delivered";
    public const string AckRead = "ack.read";

    // Pushed by the server.
    public const string ChatSent = "chat.sent";
    public const string ChatReceive = "chat.receive";
    public const string ChatDelivered = "chat.delivered";
    public const string ChatRead = "chat.read";
    public const string ChatHistory = "chat.history";
    public const string SystemKicked = "system.kicked";
}
