namespace SecurityChat.Client.Helpers;

/// <summary>
/// Message status strings: CLIENT_SENDING (local echo), SENT, DELIVERED, READ, FAILED, REVOKED,
/// and "" for no status shown.
/// </summary>
public static class MessageStatusMapper
{
    /// <summary>
    /// The upper-case token callers compare against; null or blank gives "".
    /// </summary>
    public static string Normalize(string? status)
    {
        return string.IsNullOrWhiteSpace(status)
            ? string.Empty
            : status.Trim().ToUpperInvariant();
    }

    /// <summary>
    /// Text shown on the status line; "" for no status or one the client does not know.
    /// </summary>
    public static string ToChinese(string? status)
    {
        return Normalize(status) switch
        {
            "CLIENT_SENDING" => "发送中",
            "SENT" => "已发送",
            "DELIVERED" => "已送达",
            "READ" => "已读",
            "FAILED" => "发送失败",
            "REVOKED" => "已撤回",
            _ => string.Empty
        };
    }
}
