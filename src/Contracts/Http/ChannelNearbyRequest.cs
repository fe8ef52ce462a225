/*
 * Query for channels around a point: latitude, longitude, a radius in whole kilometres, and
 * optional paging.
 */
namespace SecurityChat.Client.Contracts.Http;

public sealed class ChannelNearbyRequest
{
    public double GeoLat { get; set; }

    public double GeoLng { get; set; }

    public int RadiusKm { get; set; }

    public int? Page { get; set; }

    public int? PageSize { get; set; }
}
