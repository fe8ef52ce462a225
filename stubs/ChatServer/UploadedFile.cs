// Part of the in-memory stand-in for the chat server, which cannot be had here.
namespace SecurityChat.ChatServer;

internal sealed record UploadedFile(string Name, string ContentType, byte[] Bytes);
