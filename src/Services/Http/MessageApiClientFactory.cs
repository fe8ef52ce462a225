/*
 * Hands out the one MessageApiClient it was given: every Create call returns that same instance
 * and never builds a new one.
 */
using System.Net.Http;
using SecurityChat.Client.Services.Http;

namespace SecurityChat.Client.Services.Http;

public sealed class MessageApiClientFactory
{
    private readonly MessageApiClient _messageApiClient;

    public MessageApiClientFactory(MessageApiClient messageApiClient)
    {
        _messageApiClient = messageApiClient;
    }

    public MessageApiClient Create() => _messageApiClient;
}
