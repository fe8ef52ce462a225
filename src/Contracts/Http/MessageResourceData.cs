namespace SecurityChat.Client.Contracts.Http;

/// <summary>
/// Attachment of an IMAGE or FILE message.
/// </summary>
public sealed class MessageResourceData
{
    public string Type { get; set; } = string.Empty;

    public string Url { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public string MimeType { get; set; } = string.Empty;

    public long Size { get; set; }
}
