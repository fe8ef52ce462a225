namespace SecurityChat.Client.Contracts.Http;

/// <summary>
/// Nullable so that a missing page or size is sent as null and the server applies its default.
/// </summary>
public sealed class ConversationListRequest
{
    public int? Page { get; set; }

    public int? PageSize { get; set; }
}
