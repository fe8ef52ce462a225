/*
 * Loads a signed-in user's workspace in a fixed order: conversations, then each conversation's
 * message history, then friends, and last opens the WebSocket and binds it with the access token.
 * Nothing runs when the current session has no access token. After each history loads, the
 * conversation's LastMessage and LastMessageAt are set from the newest message in the message
 * store.
 */
using SecurityChat.Client.Services.Http;
using SecurityChat.Client.Services.Ws;
using SecurityChat.Client.Stores;

namespace SecurityChat.Client.Services.Local;

public sealed class WorkspaceBootstrapService
{
    public async Task InitializeAsync(
        AuthStore authStore,
        ConversationStore conversationStore,
        MessageStore messageStore,
        FriendStore friendStore,
        ConversationApiClient conversationApiClient,
        MessageApiClient messageApiClient,
        FriendApiClient friendApiClient,
        WsClient wsClient,
        WsConnectionStore wsConnectionStore,
        string wsBaseUrl)
    {
        var accessToken = authStore.CurrentSession?.AccessToken;
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            return;
        }

        // UserId falls back to an empty string when the session has none.
        await conversationStore.LoadAsync(
            conversationApiClient,
            accessToken,
            authStore.CurrentSession?.UserId ?? string.Empty);

        // Conversations with a blank id are skipped, and histories load one at a time, each
        // awaited before the next starts.
        foreach (var conversation in conversationStore.Items.Where(x => !string.IsNullOrWhiteSpace(x.ConversationId)))
        {
            await messageStore.LoadHistoryAsync(
                messageApiClient,
                accessToken,
                conversation.ConversationId);

            var lastMessage = messageStore.GetLastMessage(conversation.ConversationId);
            // A conversation with no messages keeps whatever preview fields the conversation load
            // gave it.
            if (lastMessage is null)
            {
                continue;
            }

            conversation.LastMessage = lastMessage.DisplayText;
            conversation.LastMessageAt = lastMessage.SentAt;
        }

        await friendStore.LoadAsync(friendApiClient, accessToken);

        // wsBaseUrl must be an absolute URI or the Uri constructor throws after all data has
        // loaded; MarkConnected runs only once both connect and bind finish without throwing.
        await wsClient.ConnectAsync(new Uri(wsBaseUrl));
        await wsClient.SendAuthBindAsync(accessToken);
        wsConnectionStore.MarkConnected();
    }
}
