/*
 * Conversation details in which every text field defaults to an empty string and IsHidden is a
 * nullable flag.
 */
using System.Text.Json.Serialization;

namespace SecurityChat.Client.Contracts.Http;

public sealed class PrivateConversationGetOrCreateResponseData
{
    public string ConversationId { get; set; } = string.Empty;

    public string Type { get; set; } = string.Empty;

    public string ConversationKey { get; set; } = string.Empty;

    public string Announcement { get; set; } = string.Empty;

    public string Status { get; set; } = string.Empty;

    public string LastMessageSeq { get; set; } = string.Empty;

    /// <summary>
    /// The explicit JSON name pins the key to isHidden, and null covers both a missing key and an
    /// explicit null.
    /// </summary>
    [JsonPropertyName("isHidden")]
    public bool? IsHidden { get; set; }
}
