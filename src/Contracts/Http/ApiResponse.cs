namespace SecurityChat.Client.Contracts.Http;

/// <summary>
/// Server envelope for single-object replies: Code is "OK" on success, Message is shown on
/// failure, and Data stays null when the reply carries none.
/// </summary>
public sealed class ApiResponse<T>
{
    public string Code { get; set; } = string.Empty;

    public string? Message { get; set; }

    public T? Data { get; set; }
}
