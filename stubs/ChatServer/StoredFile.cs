namespace SecurityChat.ChatServer;

internal sealed record StoredFile(string Name, string ContentType, byte[] Bytes);
