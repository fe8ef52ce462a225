namespace SecurityChat.ChatServer;

internal sealed record UploadedFile(string Name, string ContentType, byte[] Bytes);
