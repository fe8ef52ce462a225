// Part of the in-memory stand-in for the chat server, which cannot be had here.
namespace SecurityChat.ChatServer;

internal sealed class Conversation
{
    public long Id;
    public string Type = "";
    public string Title = "";
    public string AvatarUrl = "";
    public string Announcement = "";
    // "private:{smaller id}:{larger id}" for PRIVATE, empty otherwise.
    public string Key = "";
    public DateTime CreatedAt;
    public DateTime? LastMessageAt;
    public long LastSeq;
    public bool Dissolved;
    public readonly List<Member> Members = new();
    public readonly List<Message> Messages = new();

    public Member? MemberOf(long userId) => Members.Find(m => m.UserId == userId);
}
