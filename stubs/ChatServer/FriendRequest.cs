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
