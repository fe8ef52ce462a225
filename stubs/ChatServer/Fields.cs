// Part of the in-memory stand-in for the chat server, which cannot be had here.
using System.Globalization;
using System.Text.Json;

namespace SecurityChat.ChatServer;

/// <summary>
/// Tolerant reads of a JSON object: ids may come as strings or numbers, missing fields read as
/// empty or null.
/// </summary>
internal class Fields(JsonElement element)
{
    private bool TryGet(string name, out JsonElement value)
    {
        value = default;
        if (element.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        foreach (var property in element.EnumerateObject())
        {
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                value = property.Value;
                return value.ValueKind != JsonValueKind.Null;
            }
        }

        return false;
    }

    public string Str(string name) => OptStr(name) ?? "";

    /// <summary>Null when the field is missing or null, so "leave unchanged" can be told from "".</summary>
    public string? OptStr(string name) => !TryGet(name, out var v) ? null : v.ValueKind switch
    {
        JsonValueKind.String => v.GetString(),
        JsonValueKind.Number => v.GetRawText(),
        JsonValueKind.True => "true",
        JsonValueKind.False => "false",
        _ => null
    };

    public long Id(string name) => long.TryParse(Str(name), out var id) ? id : 0;

    public long? Long(string name) => long.TryParse(Str(name), out var v) ? v : null;

    public int? Int(string name) => int.TryParse(Str(name), out var v) ? v : null;

    public double? Double(string name) =>
        double.TryParse(Str(name), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;

    public bool? Bool(string name) => bool.TryParse(Str(name), out var v) ? v : null;

    /// <summary>The raw JSON text of an object or array field, or "".</summary>
    public string Raw(string name) =>
        TryGet(name, out var v) && v.ValueKind is JsonValueKind.Object or JsonValueKind.Array ? v.GetRawText() : "";

    public List<long> Ids(string name)
    {
        var ids = new List<long>();
        if (TryGet(name, out var v) && v.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in v.EnumerateArray())
            {
                var text = item.ValueKind == JsonValueKind.String ? item.GetString() : item.GetRawText();
                ids.Add(long.TryParse(text, out var id) ? id : 0);
            }
        }

        return ids;
    }
}
