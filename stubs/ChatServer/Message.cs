// Part of the in-memory stand-in for the chat server, which cannot be had here.
namespace SecurityChat.ChatServer;

internal sealed class Message
{
    public long MsgId;
    public long ConversationId;
    public long Seq;
    public long SenderUserId;
    public string ContentType = "TEXT";
    public string RelationFlags = "00";
    public string ContentJson = "{}";
    public DateTime SentAt;
    public bool Recalled;
}
