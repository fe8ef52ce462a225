namespace SecurityChat.Client.Contracts.Http;

/// <summary>
/// Request body naming a channel and the user to remove from it.
/// </summary>
public sealed class ChannelRemoveMemberRequest
{
    public string ChannelId { get; set; } = string.Empty;

    public string TargetUserId { get; set; } = string.Empty;
}
