// Part of the in-memory stand-in for the chat server, which cannot be had here.
namespace SecurityChat.ChatServer;

/// <summary>
/// A business failure: answered with HTTP 200 and this code and message (or as a WS system.error).
/// </summary>
internal sealed class ApiError(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}
