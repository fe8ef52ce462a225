// Part of the in-memory stand-in for the chat server, which cannot be had here.
using System.Text.Json;

namespace SecurityChat.ChatServer;

/// <summary>
/// The 40 POST endpoints under /api the client's API clients call (auth, users, friends and files;
/// conversations, groups and messages; channels, one file each), plus GET /files/... for uploads.
/// Envelope {code, message, data}: "OK" on success; a business error is HTTP 200 with another
/// code and a readable message; a missing or unknown bearer token is HTTP 401.
/// </summary>
internal static partial class ApiEndpoints
{
    public static void Map(WebApplication app, ChatState s)
    {
        MapUsers(app, s);
        MapConversations(app, s);
        MapChannels(app, s);
    }

    private static ApiError Bad(string message) => new("BAD_REQUEST", message);
    private static ApiError NotFound(string message) => new("NOT_FOUND", message);
    private static ApiError Forbidden(string message) => new("FORBIDDEN", message);
    private static ApiError Conflict(string message) => new("CONFLICT", message);

    // 1-based pages; the client asks for 10 at a time.
    private static List<T> Page<T>(IEnumerable<T> items, Call c)
    {
        var size = Math.Clamp(c.Int("pageSize") ?? 10, 1, 100);
        return items.Skip((Math.Max(c.Int("page") ?? 1, 1) - 1) * size).Take(size).ToList();
    }

    private static Member TargetIn(Conversation conversation, Call c) =>
        conversation.MemberOf(c.Id("targetUserId")) ?? throw NotFound("该用户不是成员");

    private static bool IsManager(Member member) => member.Role is "OWNER" or "ADMIN";

    /// <summary>
    /// Maps one POST endpoint: reads the JSON body (or the multipart "file" part), checks the bearer
    /// token, runs the handler under the state lock and wraps its result in the envelope.
    /// </summary>
    private static void Post(WebApplication app, ChatState s, string path, Func<Call, object?> handler, bool auth, bool multipart)
    {
        app.MapPost(path, async (HttpContext http) =>
        {
            JsonElement body = default;
            UploadedFile? file = null;
            if (multipart)
            {
                if (http.Request.HasFormContentType &&
                    (await http.Request.ReadFormAsync()).Files.GetFile("file") is { } formFile)
                {
                    using var stream = new MemoryStream();
                    await formFile.CopyToAsync(stream);
                    file = new UploadedFile(
                        Path.GetFileName(formFile.FileName),
                        string.IsNullOrWhiteSpace(formFile.ContentType) ? "application/octet-stream" : formFile.ContentType,
                        stream.ToArray());
                }
            }
            else
            {
                try
                {
                    body = await JsonSerializer.DeserializeAsync<JsonElement>(http.Request.Body);
                }
                catch (JsonException)
                {
                    // An empty or broken body reads as an empty object.
                }
            }

            var outbox = new Outbox();
            IResult result;
            lock (s.Gate)
            {
                var header = http.Request.Headers.Authorization.ToString();
                var me = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
                    ? s.UserByAccessToken(header["Bearer ".Length..].Trim())
                    : null;
                if (auth && me is null)
                {
                    result = Results.Json(new { code = "UNAUTHORIZED", message = "未登录或登录已过期", data = (object?)null }, Json.Options, statusCode: 401);
                }
                else
                {
                    try
                    {
                        var data = handler(new Call(me, body, file, outbox));
                        result = Results.Json(new { code = "OK", message = "success", data }, Json.Options);
                    }
                    catch (ApiError e)
                    {
                        result = Results.Json(new { code = e.Code, message = e.Message, data = (object?)null }, Json.Options);
                    }
                }
            }

            await outbox.FlushAsync();
            return result;
        });
    }
}
