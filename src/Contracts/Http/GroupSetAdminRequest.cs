/*
 * Holds a conversation id, a target user id and an Admin flag that stays false unless set.
 */
namespace SecurityChat.Client.Contracts.Http;

public sealed class GroupSetAdminRequest
{
    public string ConversationId { get; set; } = string.Empty;

    public string TargetUserId { get; set; } = string.Empty;

    public bool Admin { get; set; }
}
