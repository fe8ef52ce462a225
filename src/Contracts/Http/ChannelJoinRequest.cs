/*
 * Request body naming, by id, the channel the caller wants to join.
 */
namespace SecurityChat.Client.Contracts.Http;

public sealed class ChannelJoinRequest
{
    public string ChannelId { get; set; } = string.Empty;
}
