namespace SecurityChat.ChatServer;

internal sealed class Session
{
    public long UserId;
    public string AccessToken = "";
    public string RefreshToken = "";
    public DateTime AccessExpireAt;
    public DateTime RefreshExpireAt;
}
