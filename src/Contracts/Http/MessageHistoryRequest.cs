/*
 * Conversation id with optional BeforeSeq and AfterSeq bounds that are null when unset; the page
 * size defaults to ten.
 */
namespace SecurityChat.Client.Contracts.Http;

public sealed class MessageHistoryRequest
{
    public string ConversationId { get; set; } = string.Empty;

    public long? BeforeSeq { get; set; }

    public long? AfterSeq { get; set; }

    public int PageSize { get; set; } = 10;
}
