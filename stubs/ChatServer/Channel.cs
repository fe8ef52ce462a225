// Part of the in-memory stand-in for the chat server, which cannot be had here.
namespace SecurityChat.ChatServer;

internal sealed class Channel
{
    public long Id;
    public long ConversationId;
    public long CreatedBy;
    public double Lat;
    public double Lng;
    public int RadiusKm;
    public string Status = "ACTIVE";
}
