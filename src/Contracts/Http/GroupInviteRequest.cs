/*
 * Pairs a conversation id with a list of invitee user ids; both are non-null by default.
 */
namespace SecurityChat.Client.Contracts.Http;

public sealed class GroupInviteRequest
{
    public string ConversationId { get; set; } = string.Empty;

    public List<string> InviteeUserIds { get; set; } = new();
}
