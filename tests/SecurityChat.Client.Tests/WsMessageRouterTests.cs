/*
 * Feeds hand-written server envelopes into WsMessageRouter and checks what MessageStore and an
 * open ChatViewModel for conversation c1 end up showing. Route builds the envelope as JSON text
 * and deserializes it with web defaults, so the router sees the shape a socket frame gives.
 * Receive, Sent and AddEcho build the common cases on top of Route. The router and the chat share
 * one MessageStore, ChannelStore and ErrorBannerModel, which is how a routed envelope reaches the
 * chat's rows. xUnit creates a new instance for each fact, so no state carries over between tests.
 */
using System.Net.Http;
using System.Text.Json;
using SecurityChat.Client.Contracts.Ws;
using SecurityChat.Client.Models;
using SecurityChat.Client.Services.Http;
using SecurityChat.Client.Services.Local;
using SecurityChat.Client.Services.Ws;
using SecurityChat.Client.Stores;
using SecurityChat.Client.ViewModels.Conversations;
using Xunit;

namespace SecurityChat.Client.Tests;

/// <summary>
/// Server envelopes through WsMessageRouter into MessageStore, read back as the open chat shows
/// them. The objects are joined as MainWindow and MainWorkspaceViewModel join them; the socket is
/// never connected and the HTTP clients point at an unused loopback port, since no test calls them.
/// </summary>
public sealed class WsMessageRouterTests
{
    private const string Me = "u1";
    private const string Peer = "u2";
    /// <summary>
    /// Web defaults use camelCase, case-insensitive property names, matching the lower-case keys in
    /// the envelopes built below.
    /// </summary>
    private static readonly JsonSerializerOptions WireOptions = new(JsonSerializerDefaults.Web);

    private readonly MessageStore _store = new();
    private readonly ChannelStore _channelStore = new();
    private readonly ErrorBannerModel _banner = new();
    private readonly WsMessageRouter _router;
    private readonly ChatViewModel _chat;

    public WsMessageRouterTests()
    {
        // The router gets its own new connection store; only the message store, channel store and
        // banner are shared with the chat.
        _router = new WsMessageRouter(new WsConnectionStore(), _store, _channelStore, _banner);
        var http = new HttpClient();
        Func<Uri> unused = () => new Uri("http://127.0.0.1:9");
        // The private conversation c1 with Peer is open, as after selecting it in the list.
        _chat = new ChatViewModel(
            _store,
            new MessageApiClient(http, unused),
            new FileApiClient(http, unused),
            new ConversationApiClient(http, unused),
            new ConversationStore(new LogService()),
            new FriendStore(),
            _channelStore,
            new WsClient(),
            "token",
            Me,
            "me",
            string.Empty,
            "c1",
            "Peer",
            "PRIVATE",
            Peer);
    }

    /// <summary>
    /// A fresh snapshot of the chat's shown rows on every read.
    /// </summary>
    private List<ChatMessageModel> Rows => _chat.Messages.ToList();

    private void Route(string type, string payload, string msgId = "", long seq = 0)
    {
        // In this raw string, double braces insert a value and single braces are literal JSON. seq
        // goes in unquoted as a number, and payload goes in as raw JSON.
        var json = $$"""{"type":"{{type}}","msgId":"{{msgId}}","seq":{{seq}},"payload":{{payload}}}""";
        _router.Route(JsonSerializer.Deserialize<WsEnvelope>(json, WireOptions)!);
    }

    private void Receive(string conversationId, string msgId, long seq, string text, string sender = Peer) =>
        Route("chat.receive", $$$"""{"conversationId":"{{{conversationId}}}","senderUserId":"{{{sender}}}","content":{"content":"{{{text}}}"}}""", msgId, seq);

    /// <summary>The local echo ChatViewModel adds before sending.</summary>
    private void AddEcho(string clientMsgId, string text) =>
        _store.AddLocalMessage(new ChatMessageModel
        {
            MsgId = clientMsgId,
            ConversationId = "c1",
            SenderUserId = Me,
            Text = text,
            MessageType = "USER",
            ContentType = "TEXT",
            Status = "CLIENT_SENDING",
            SentAt = DateTime.UtcNow,
            IsOutgoing = true
        });

    /// <summary>
    /// extra is spliced in right after sentAt, so it must begin with a comma.
    /// </summary>
    private void Sent(string clientMsgId, string msgId, long seq, string extra = "") =>
        Route("chat.sent", $$"""{"clientMsgId":"{{clientMsgId}}","conversationId":"c1","senderUserId":"{{Me}}","sentAt":"2025-01-01T10:00:00Z"{{extra}}}""", msgId, seq);

    [Fact]
    public void SystemErrorFailsEchoOnce_WhenRouterAndChatBothReject()
    {
        AddEcho("cm1", "hi");

        // The router and the chat both act on cm1. The assertions require one row in one failed
        // state, not a second failure.
        Route("system.error", """{"code":"FORBIDDEN","message":"not friends","clientMsgId":"cm1"}""");
        // The workspace handles the same envelope and rejects the send through the chat as well.
        _chat.HandleSendRejected("cm1", _banner.Message);

        var row = Assert.Single(Rows);
        Assert.Equal("你和对方已经不是好友了，暂时不能继续聊天，请先重新添加好友。", row.StatusText);
        // A failed send keeps seq 0.
        Assert.Equal(("FAILED", 0L), (row.Status, row.Seq));
        Assert.True(_banner.IsVisible);
        Assert.Equal(row.StatusText, _banner.Message);
    }

    [Fact]
    public void ReadReceipt_LeavesOwnMessagesAboveTheReadSeqUnread()
    {
        AddEcho("cm1", "one");
        AddEcho("cm2", "two");
        Sent("cm1", "m7", 7);
        Sent("cm2", "m8", 8);

        // lastReadSeq 7 marks only the message at seq 7 as read; the one at 8 stays merely sent.
        Route("chat.read", $$"""{"conversationId":"c1","lastReadSeq":7,"readerUserId":"{{Peer}}"}""");

        Assert.Equal(new[] { "已读", "已发送" }, Rows.Select(x => x.StatusText));
    }

    [Fact]
    public void History_MergesWithoutDuplicatesInSeqOrder_AndSkipsSystemItems()
    {
        // m6 arrives live first. History then adds x4 and m5, keeps m6 as shown, and drops x6
        // because seq 6 is already present. It also skips the SYSTEM item m9, leaving rows at seqs
        // 4, 5 and 6.
        Receive("c1", "m6", 6, "six");

        Route("chat.history", """
            {"conversationId":"c1","list":[
              {"msgId":"m5","seq":5,"senderUserId":"u2","content":{"content":"five"}},
              {"msgId":"m6","seq":6,"senderUserId":"u2","content":{"content":"six"}},
              {"msgId":"m9","seq":9,"messageType":"SYSTEM","content":{"content":"joined"}},
              {"msgId":"x4","seq":4,"senderUserId":"u2","content":{"content":"four"}},
              {"msgId":"x6","seq":6,"senderUserId":"u2","content":{"content":"six again"}}]}
            """);

        Assert.Equal(new[] { "x4", "m5", "m6" }, Rows.Select(x => x.MsgId));
        // The skipped SYSTEM item at seq 9 does not advance the synced seq, which stays at 6.
        Assert.Equal(6L, _store.GetLastSyncedSeq("c1"));
    }

    [Fact]
    public void Sent_EchoedContentReplacesLocalContent_FoundByClientMsgId()
    {
        AddEcho("cm1", "photo.png");

        // contentJson is a JSON string nested inside JSON, hence the escaped quotes. Its resource
        // supplies the image URL the row then shows.
        Sent("cm1", "m7", 7, ""","contentJson":"{\"content\":\"photo.png\",\"resource\":{\"type\":\"IMAGE\",\"url\":\"/files/p.png\",\"mimeType\":\"image/png\"}}" """);

        var row = Assert.Single(Rows);
        Assert.Equal("/files/p.png", row.ImageResourceUrl);
        // The client id still maps to c1 after the confirmation.
        Assert.Equal("c1", _store.GetConversationIdByMessageId("cm1"));
    }

    [Fact]
    public void Sent_AfterOwnMessageAlreadyReceived_LeavesOneRowInSeqOrder()
    {
        AddEcho("cm1", "mine");
        // Another device's copy of the own message and a newer peer message arrive before the
        // confirmation.
        Receive("c1", "m9", 9, "mine", sender: Me);
        Receive("c1", "m8", 8, "peer's");

        // The confirmation carries m9, the msgId already received, so the echo and the received
        // copy merge into one row placed after seq 8.
        Sent("cm1", "m9", 9);

        Assert.Equal(new[] { 8L, 9L }, Rows.Select(x => x.Seq));
        // The merged seq 9 row is what the store reports as the conversation's last message.
        Assert.Same(Rows[1], _store.GetLastMessage("c1"));
    }

    [Fact]
    public void Sent_WithoutClientMsgId_IsDropped()
    {
        AddEcho("cm1", "hi");

        // With no clientMsgId, no echo can be matched, so the envelope changes nothing.
        Route("chat.sent", """{"conversationId":"c1"}""", "m7", 7);

        var row = Assert.Single(Rows);
        Assert.Equal(("cm1", 0L, "发送中"), (row.MsgId, row.Seq, row.StatusText));
    }

    [Fact]
    public void Receive_ForAnotherConversation_IsCachedButNotShown()
    {
        Receive("c2", "m3", 3, "elsewhere");

        Assert.Empty(Rows);
        Assert.Equal("elsewhere", _store.GetLastMessage("c2")?.Text);

        // Switching makes the cached message appear in the store's Items.
        _store.SwitchConversation("c2");
        Assert.Equal("m3", Assert.Single(_store.Items).MsgId);
    }

    [Fact]
    public void Receive_ByChannelId_GoesToTheChannelConversation_UnknownChannelIsDropped()
    {
        _channelStore.AddOrUpdate(new ChannelListItemModel { ChannelId = "ch1", ConversationId = "c9" });

        Route("chat.receive", """{"channelId":"ch1","senderUserId":"u3","content":{"content":"near"}}""", "m1", 1);
        // ch2 is not in the channel store, so this message finds no conversation. The asserts
        // below check it is stored neither under an empty id nor by its msgId.
        Route("chat.receive", """{"channelId":"ch2","senderUserId":"u3","content":{"content":"lost"}}""", "m2", 2);

        Assert.Equal("near", _store.GetLastMessage("c9")?.Text);
        Assert.Null(_store.GetLastMessage(string.Empty));
        Assert.Equal(string.Empty, _store.GetConversationIdByMessageId("m2"));
    }

    [Fact]
    public void Recall_StaysShownAfterLaterReadReceipt()
    {
        Receive("c1", "m5", 5, "oops");

        // The recall is applied directly on the store. The read receipt that follows names this
        // user as reader at seq 5, and it must not overwrite the recall text.
        _store.UpdateMessageRecalled("m5", Peer, "Bob", DateTime.UtcNow);
        Route("chat.read", """{"conversationId":"c1","lastReadSeq":5,"readerUserId":"u1"}""");

        var row = Assert.Single(Rows);
        Assert.Equal(("Bob 回撤了消息", "Bob 回撤了消息"), (row.DisplayText, row.StatusText));
    }
}
