/*
 * Holds one conversation id string, which defaults to empty rather than null.
 */
namespace SecurityChat.Client.Contracts.Http;

public sealed class GroupLeaveRequest
{
    public string ConversationId { get; set; } = string.Empty;
}
