// Part of the in-memory stand-in for the chat server, which cannot be had here.
namespace SecurityChat.ChatServer;

internal sealed class FriendRequest
{
    public long Id;
    public long FromUserId;
    public long ToUserId;
    public string Message = "";
    // PENDING until handled, then ACCEPTED or REJECTED.
    public string Status = "PENDING";
}
