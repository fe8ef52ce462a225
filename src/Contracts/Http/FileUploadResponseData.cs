namespace SecurityChat.Client.Contracts.Http;

/// <summary>
/// Stored file: its public URL, the name and type it was uploaded with, and its size in bytes.
/// </summary>
public sealed class FileUploadResponseData
{
    public string Url { get; set; } = string.Empty;

    public string OriginalFilename { get; set; } = string.Empty;

    public string ContentType { get; set; } = string.Empty;

    public long Size { get; set; }
}
