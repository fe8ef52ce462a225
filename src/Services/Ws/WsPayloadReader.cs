using System.Globalization;
using System.Text.Json;

namespace SecurityChat.Client.Services.Ws;

/// <summary>
/// Tolerant readers for WebSocket payloads and history items. The out values are "" or 0 when a
/// call returns false, because callers pass them on even then.
/// </summary>
public static class WsPayloadReader
{
    /// <summary>
    /// A JSON string or number. A missing, null or blank value, or a payload that is not an
    /// object, gives false and "".
    /// </summary>
    public static bool TryGetString(JsonElement payload, string propertyName, out string value)
    {
        value = string.Empty;
        if (!TryGetProperty(payload, propertyName, out var element))
        {
            return false;
        }

        // Ids arrive both as strings and as numbers, so a number is returned as its JSON text.
        var text = element.ValueKind switch
        {
            JsonValueKind.String => element.GetString(),
            JsonValueKind.Number => element.GetRawText(),
            _ => null
        };
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        value = text;
        return true;
    }

    /// <summary>
    /// A JSON integer. Anything else, a string holding digits too, gives false and 0.
    /// </summary>
    public static bool TryGetLong(JsonElement payload, string propertyName, out long value)
    {
        value = 0;
        if (!TryGetProperty(payload, propertyName, out var element))
        {
            return false;
        }

        return element.ValueKind == JsonValueKind.Number && element.TryGetInt64(out value);
    }

    /// <summary>
    /// Not a Try method: null when the value is missing or is not a date string.
    /// </summary>
    public static DateTime? TryGetDateTime(JsonElement payload, string propertyName)
    {
        if (!TryGetString(payload, propertyName, out var text))
        {
            return null;
        }

        // RoundtripKind keeps a "Z" time as UTC and turns an offset time into local time, so
        // ToLocalTime shows either one right.
        return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var value)
            ? value
            : null;
    }

    /// <summary>
    /// The message text: content.content when the payload carries the content object, otherwise
    /// the "content" field of the parsed contentJson string; "" when neither has one.
    /// </summary>
    public static string GetContentText(JsonElement payload)
    {
        if (TryGetProperty(payload, "content", out var content) &&
            TryGetString(content, "content", out var text))
        {
            return text;
        }

        if (!TryGetString(payload, "contentJson", out var contentJson))
        {
            return string.Empty;
        }

        try
        {
            using var document = JsonDocument.Parse(contentJson);
            return TryGetString(document.RootElement, "content", out var jsonText) ? jsonText : string.Empty;
        }
        catch (JsonException)
        {
            return string.Empty;
        }
    }

    private static bool TryGetProperty(JsonElement payload, string propertyName, out JsonElement element)
    {
        element = default;
        return payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty(propertyName, out element);
    }
}
