namespace SecurityChat.Client.Contracts.Http;

/// <summary>
/// Friend request body: the id of the target user and a message.
/// </summary>
public sealed class FriendRequestSendRequest
{
    public string TargetUserId { get; set; } = string.Empty;

    public string Message { get; set; } = string.Empty;
}
