// Part of the in-memory stand-in for the chat server, which cannot be had here.
namespace SecurityChat.ChatServer;

internal sealed class Session
{
    public long UserId;
    public string AccessToken = "";
    public string RefreshToken = "";
    public DateTime AccessExpireAt;
    public DateTime RefreshExpireAt;
}
