/*
 * Message payload whose Content text is never null, while the resource, related message, related
 * users and system event parts are optional and stay null when absent.
 */
namespace SecurityChat.Client.Contracts.Http;

public sealed class MessageContentData
{
    public string Content { get; set; } = string.Empty;

    public MessageResourceData? Resource { get; set; }

    public MessageRelatedMessageData? RelatedMessage { get; set; }

    public MessageRelatedUsersData? RelatedUsers { get; set; }

    public MessageSystemEventData? SystemEvent { get; set; }
}
