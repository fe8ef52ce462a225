/*
 * Wraps message history items in a property named List, which starts empty.
 */
namespace SecurityChat.Client.Contracts.Http;

public sealed class MessageHistoryPageData
{
    public List<MessageHistoryItemResponseData> List { get; set; } = new();
}
