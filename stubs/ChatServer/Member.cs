// Part of the in-memory stand-in for the chat server, which cannot be had here.
namespace SecurityChat.ChatServer;

internal sealed class Member
{
    public long UserId;
    public string Role = "MEMBER";
    public long LastReadSeq;
    public long LastDeliveredSeq;
    // Hiding is per member: it only takes the conversation out of this member's view.
    public bool Hidden;
}
