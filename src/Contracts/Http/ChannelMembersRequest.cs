/*
 * Request body naming, by id, the channel whose member list is wanted.
 */
namespace SecurityChat.Client.Contracts.Http;

public sealed class ChannelMembersRequest
{
    public string ChannelId { get; set; } = string.Empty;
}
