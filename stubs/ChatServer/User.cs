// Part of the in-memory stand-in for the chat server, which cannot be had here.
namespace SecurityChat.ChatServer;

internal sealed class User
{
    public long Id;
    public string Username = "";
    public string Password = "";
    public string Nickname = "";
    public string AvatarUrl = "";
    public string Gender = "UNKNOWN";
    public string Birthday = "";
    public string Signature = "";

    public string DisplayName => string.IsNullOrWhiteSpace(Nickname) ? Username : Nickname;
}
