namespace SecurityChat.Client.Contracts.Http;

/// <summary>
/// A channel is centred on the given point and reaches RadiusKm kilometres around it.
/// </summary>
public sealed class ChannelCreateRequest
{
    public string ConversationName { get; set; } = string.Empty;

    public double GeoLat { get; set; }

    public double GeoLng { get; set; }

    public int RadiusKm { get; set; }
}
