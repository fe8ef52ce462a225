// Part of the in-memory stand-in for the chat server, which cannot be had here.
using System.Text.Json;

namespace SecurityChat.ChatServer;

/// <summary>
/// One API call: the JSON body (read through Fields), the signed-in user, the uploaded file of a
/// multipart call, and the socket frames to push once the state lock is released.
/// </summary>
internal sealed class Call(User? me, JsonElement body, UploadedFile? file, Outbox outbox) : Fields(body)
{
    public User Me { get; } = me!;
    public UploadedFile? File { get; } = file;
    public Outbox Outbox { get; } = outbox;
}
