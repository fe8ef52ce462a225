/*
 * Exercises the conversation list, message history and catch-up against the test server, using the
 * stores the client keeps: ConversationStore for the list and MessageStore for messages. Private
 * chats are reached through the store's get-or-create call. Messages are sent over a real WsClient
 * bound with a token, and chat.sent confirmations are counted before any HTTP read, so the server
 * has stored them first. The last fact checks that calls made with no valid token surface the
 * server's 401 as an HttpRequestException.
 */
using System.Net;
using System.Text.Json;
using SecurityChat.Client.Contracts.Http;
using SecurityChat.Client.Contracts.Ws;
using SecurityChat.Client.Services.Local;
using SecurityChat.Client.Services.Ws;
using SecurityChat.Client.Stores;
using static SecurityChat.Client.Tests.ChatServerHost;

namespace SecurityChat.Client.Tests;

/// <summary>
/// Jobs 8, 10 and 15 over HTTP: the conversation list, history and catch-up; and what
/// the client sees when a call carries no valid token.
/// </summary>
public sealed class ConversationJobTests(ChatServerHost host) : IClassFixture<ChatServerHost>
{
    // A store as MainWindow keeps it, set to the signed-in user.
    private static ConversationStore ListOf(AuthStore user)
    {
        // Each call builds a new store with its own LogService, so no list state is shared between
        // helpers or tests.
        var store = new ConversationStore(new LogService());
        store.SetCurrentUserId(Id(user));
        return store;
    }

    // The friends page's "chat" button.
    private async Task<string> PrivateChatAsync(AuthStore me, AuthStore friend) =>
        (await ListOf(me).GetOrCreatePrivateConversationAsync(host.Conversations, Token(me), Id(friend), "好友"))!.ConversationId;

    // chat.send of a text to a friend, shaped as ChatViewModel sends it.
    private static WsChatSendPayload TextTo(AuthStore peer, string text)
    {
        // relatedMessage, relatedUsers and resource are sent as explicit nulls. The same object is
        // carried twice, once as a JsonElement and once as a JSON string.
        var content = new { content = text, relatedMessage = (object?)null, relatedUsers = (object?)null, resource = (object?)null };
        return new WsChatSendPayload
        {
            ConversationType = "PRIVATE",
            PeerUserId = Id(peer),
            ClientMsgId = Guid.NewGuid().ToString("N"),
            ContentType = "TEXT",
            MessageRelationFlags = "00",
            Content = JsonSerializer.SerializeToElement(content),
            ContentJson = JsonSerializer.Serialize(content)
        };
    }

    [Fact]
    public async Task ConversationList_ShowsPrivateChatAndGroup_NewestFirst()
    {
        var a = await host.SignUpAsync(NewName("la"));
        var b = await host.SignUpAsync(NewName("lb"));
        await host.MakeFriendsAsync(a, b);
        var privateId = await PrivateChatAsync(a, b);
        var group = await host.Conversations.CreateGroupConversationAsync(new CreateGroupConversationRequest { Name = "周末", MemberUserIds = [Id(b)] }, Token(a));

        var list = ListOf(b);
        await list.LoadAsync(host.Conversations, Token(b), Id(b));

        // The group is listed first because it was created after the private chat, which makes it
        // the newest.
        Assert.Equal([group.Data!.ConversationId, privateId], list.VisibleItems.Select(x => x.ConversationId));
        Assert.Equal(("GROUP", "周末"), (list.Items[0].Type, list.Items[0].Title));
        // The peer comes from the conversation key; the title is the peer's name as b sees it.
        Assert.Equal(("PRIVATE", Id(a), "昵称" + a.CurrentSession!.Username), (list.Items[1].Type, list.Items[1].PeerUserId, list.Items[1].Title));
    }

    [Fact]
    public async Task ConversationList_NextPage_SkipsAConversationAlreadyListed()
    {
        var a = await host.SignUpAsync(NewName("pa"));
        var b = await host.SignUpAsync(NewName("pb"));
        await host.MakeFriendsAsync(a, b);
        async Task<string> NewGroupAsync() =>
            (await host.Conversations.CreateGroupConversationAsync(new CreateGroupConversationRequest { Name = "小组", MemberUserIds = [Id(b)] }, Token(a))).Data!.ConversationId;
        // Eleven groups are created, so the first load cannot list all of them if its page is
        // smaller than eleven.
        for (var i = 0; i < 11; i++)
        {
            await NewGroupAsync();
        }

        var list = ListOf(a);
        await list.LoadAsync(host.Conversations, Token(a), Id(a));
        // A newer group pushes the last of page 1 onto page 2.
        await NewGroupAsync();
        await list.LoadNextPageAsync(host.Conversations, Token(a), Id(a));

        // Eleven rows, not twelve: the group added after the first load is not fetched by the
        // next-page call. A row shifted onto the next page by that group is listed only once.
        Assert.Equal(11, list.Items.Count);
        Assert.Equal(11, list.Items.Select(x => x.ConversationId).Distinct().Count());
    }

    [Fact]
    public async Task History_LoadsSentMessagesInOrder_AndCatchUpAddsNewerOnes()
    {
        var a = await host.SignUpAsync(NewName("ha"));
        var b = await host.SignUpAsync(NewName("hb"));
        await host.MakeFriendsAsync(a, b);
        var ws = new WsClient();
        var sent = 0;
        // The handler runs on the socket's receive path, so the counter is updated with
        // Interlocked and read with Volatile.
        ws.MessageReceived += e => { if (e.Type == WsMessageTypes.ChatSent) Interlocked.Increment(ref sent); };
        await ws.ConnectAsync(host.WsAddress);
        await ws.SendAuthBindAsync(Token(a));
        foreach (var text in new[] { "一", "二", "三" })
        {
            await ws.SendChatAsync(TextTo(b, text));
        }

        // Waits for all three confirmations before reading history, so every message is stored on
        // the server first.
        await WaitUntilAsync(() => Volatile.Read(ref sent) == 3);
        var conversationId = await PrivateChatAsync(b, a);
        var messages = new MessageStore();
        await messages.LoadHistoryAsync(host.Messages, Token(b), conversationId);
        // History is loaded into the store before SwitchConversation, and Items then shows the
        // loaded messages.
        messages.SwitchConversation(conversationId);
        Assert.Equal(["一", "二", "三"], messages.Items.Select(m => m.Text));
        Assert.All(messages.Items, m => Assert.Equal(Id(a), m.SenderUserId));
        // The list preview the workspace takes from history.
        Assert.Equal("三", messages.GetLastMessage(conversationId)!.DisplayText);

        // Pull what came after the last synced seq, more than one page of 50.
        var missed = Enumerable.Range(4, 52).Select(i => i.ToString()).ToArray();
        foreach (var text in missed)
        {
            await ws.SendChatAsync(TextTo(b, text));
        }

        await WaitUntilAsync(() => Volatile.Read(ref sent) == 55);
        // Starts from the last seq synced by history (3 here). Reaching 55 means more than one
        // batch of 50 must be pulled.
        await messages.PullAfterSeqAsync(host.Messages, Token(b), conversationId, messages.GetLastSyncedSeq(conversationId));
        Assert.Equal(["一", "二", "三", .. missed], messages.Items.Select(m => m.Text));
        Assert.Equal(55, messages.GetLastSyncedSeq(conversationId));
        await ws.CloseAsync();
    }

    [Fact]
    public async Task CallsWithoutAValidToken_Surface401AsHttpRequestException()
    {
        // An existing file is passed, so the only failure the upload can raise is the server's
        // refusal.
        var file = Path.Combine(TestEnvironment.DataHome, Guid.NewGuid().ToString("N") + ".txt");
        await File.WriteAllTextAsync(file, "x");
        Func<Task>[] calls =
        [
            () => new ConversationStore(new LogService()).LoadAsync(host.Conversations, "", ""),
            // The client makes the upload's token optional; the server still wants one.
            () => host.Files.UploadAsync(file)
        ];

        foreach (var call in calls)
        {
            // ThrowsAsync requires exactly HttpRequestException, not a subtype; its StatusCode
            // carries the server's status.
            var error = await Assert.ThrowsAsync<HttpRequestException>(call);
            Assert.Equal(HttpStatusCode.Unauthorized, error.StatusCode);
        }
    }
}
