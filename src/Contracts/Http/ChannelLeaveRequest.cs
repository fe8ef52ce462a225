/*
 * Request body naming, by id, the channel the caller wants to leave.
 */
namespace SecurityChat.Client.Contracts.Http;

public sealed class ChannelLeaveRequest
{
    public string ChannelId { get; set; } = string.Empty;
}
