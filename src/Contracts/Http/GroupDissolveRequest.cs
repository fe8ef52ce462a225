/*
 * Holds a single conversation id string, initialised empty rather than null.
 */
namespace SecurityChat.Client.Contracts.Http;

public sealed class GroupDissolveRequest
{
    public string ConversationId { get; set; } = string.Empty;
}
