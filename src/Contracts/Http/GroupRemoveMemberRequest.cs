/*
 * Pairs a conversation id with a target user id; both default to empty strings.
 */
namespace SecurityChat.Client.Contracts.Http;

public sealed class GroupRemoveMemberRequest
{
    public string ConversationId { get; set; } = string.Empty;

    public string TargetUserId { get; set; } = string.Empty;
}
