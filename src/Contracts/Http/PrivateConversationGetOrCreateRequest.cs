/*
 * Holds one target user id string, initialised empty rather than null.
 */
namespace SecurityChat.Client.Contracts.Http;

public sealed class PrivateConversationGetOrCreateRequest
{
    public string TargetUserId { get; set; } = string.Empty;
}
