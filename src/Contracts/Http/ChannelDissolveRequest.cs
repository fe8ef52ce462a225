/*
 * Request body naming, by id, the channel to dissolve.
 */
namespace SecurityChat.Client.Contracts.Http;

public sealed class ChannelDissolveRequest
{
    public string ChannelId { get; set; } = string.Empty;
}
