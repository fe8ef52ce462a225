namespace SecurityChat.Client.Contracts.Http;

/// <summary>
/// Envelope for list replies; Data is the bare JSON array, not a page object, and callers judge
/// "has more" from its Count.
/// </summary>
public sealed class ApiResponseList<T>
{
    public string Code { get; set; } = string.Empty;

    public string? Message { get; set; }

    public List<T>? Data { get; set; }
}
