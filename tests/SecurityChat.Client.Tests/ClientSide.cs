using SecurityChat.Client.Contracts.Ws;
using SecurityChat.Client.Models;
using SecurityChat.Client.Services.Http;
using SecurityChat.Client.Services.Local;
using SecurityChat.Client.Services.Ws;
using SecurityChat.Client.Stores;
using SecurityChat.Client.ViewModels;
using SecurityChat.Client.ViewModels.Conversations;

namespace SecurityChat.Client.Tests;

/// <summary>
/// One signed-in user's client, joined as MainWindow and MainWorkspaceViewModel join it: the
/// stores, a WsClient with WsMessageRouter on MessageReceived, the workspace bootstrap and the
/// ChatViewModel the workspace builds. Start it on a UiThread. The WPF-only workspace steps a job
/// needs are the methods below, each named after the step it repeats.
/// </summary>
internal sealed class ClientSide
{
    private readonly ChatServerHost _host;

    private ClientSide(ChatServerHost host, AuthStore auth)
    {
        _host = host;
        Auth = auth;
        Conversations = new ConversationStore(new LogService());
        var router = new WsMessageRouter(Connection, Messages, Channels, Banner);
        Ws.MessageReceived += router.Route;
        // Everything MainWorkspaceViewModel.OnWsMessageReceived would see, in arrival order.
        Ws.MessageReceived += Received.Add;
        Chat = new ChatViewModel(
            Messages,
            new MessageApiClientFactory(host.Messages).Create(),
            host.Files,
            host.Conversations,
            Conversations,
            Friends,
            Channels,
            Ws,
            Token,
            UserId,
            auth.CurrentSession!.Username ?? string.Empty,
            auth.CurrentSession.AvatarUrl ?? string.Empty,
            string.Empty,
            "未选择会话",
            string.Empty,
            string.Empty);
    }

    public AuthStore Auth { get; }
    public ConversationStore Conversations { get; }
    public MessageStore Messages { get; } = new();
    public FriendStore Friends { get; } = new();
    public ChannelStore Channels { get; } = new();
    public WsConnectionStore Connection { get; } = new();
    public ErrorBannerModel Banner { get; } = new();
    public WsClient Ws { get; } = new();
    public ChatViewModel Chat { get; }
    public List<WsEnvelope> Received { get; } = new();
    public string UserId => Auth.CurrentSession!.UserId!;
    public string Token => Auth.CurrentSession!.AccessToken!;

    /// <summary>MainWindow.ShowWorkspaceAsync: bootstrap (lists, histories, friends, socket).</summary>
    public static async Task<ClientSide> StartAsync(ChatServerHost host, AuthStore auth)
    {
        var side = new ClientSide(host, auth);
        side.Conversations.SetCurrentUserId(side.UserId);
        await new WorkspaceBootstrapService().InitializeAsync(
            auth, side.Conversations, side.Messages, side.Friends,
            host.Conversations, host.Messages, host.Friends,
            side.Ws, side.Connection, host.WsAddress.ToString());
        return side;
    }

    /// <summary>Friends page "chat": get-or-create, then EnterConversationAsync(Auto).</summary>
    public async Task<string> OpenChatWithAsync(ClientSide peer)
    {
        var friend = Friends.Friends.Single(x => x.UserId == peer.UserId);
        var conversation = await Conversations.GetOrCreatePrivateConversationAsync(_host.Conversations, Token, friend.UserId, friend.DisplayName);
        await Chat.SwitchConversationAsync(conversation, ConversationSelectionOrigin.Auto);
        return conversation!.ConversationId;
    }

    /// <summary>
    /// Conversations tab, then a click on the row: list reload, EnterConversationAsync(Manual)
    /// with its read sync.
    /// </summary>
    public async Task OpenFromListAsync(string conversationId)
    {
        await Conversations.LoadAsync(_host.Conversations, Token, UserId);
        await Chat.SwitchConversationAsync(Conversations.Items.Single(x => x.ConversationId == conversationId), ConversationSelectionOrigin.Manual);
        await SyncReadForConversationAsync();
    }

    /// <summary>MainWorkspaceViewModel.SyncReadForConversationAsync for the open chat.</summary>
    public async Task SyncReadForConversationAsync()
    {
        var lastSeq = Messages.Items.Select(x => x.Seq).DefaultIfEmpty(0).Max();
        if (lastSeq > 0)
        {
            await Ws.SendAckReadAsync(Chat.ConversationId, lastSeq, Chat.ConversationType);
            Conversations.MarkRead(Chat.ConversationId);
        }
    }

    /// <summary>MainWorkspaceViewModel.TryHandleSystemRecalledMessageAsync for a MESSAGE_REVOKED push.</summary>
    public void ApplyRecall(WsEnvelope notice)
    {
        var content = notice.Payload.GetProperty("content");
        Assert.Equal("MESSAGE_REVOKED", content.GetProperty("eventType").GetString());
        var revokerId = WsPayloadReader.TryGetString(notice.Payload, "senderUserId", out var id) ? id : string.Empty;
        Messages.UpdateMessageRecalled(
            content.GetProperty("eventPayload").GetProperty("msgId").GetString()!,
            revokerId,
            Chat.ResolveDisplayNameForUser(revokerId),
            WsPayloadReader.TryGetDateTime(notice.Payload, "sentAt") ?? DateTime.UtcNow);
        Chat.RefreshMessagePresentation();
    }

    /// <summary>MainWorkspaceViewModel.HandleChatReadAsync for the open chat: the reader's watermark.</summary>
    public async Task ApplyReadAsync(WsEnvelope read)
    {
        WsPayloadReader.TryGetString(read.Payload, "conversationId", out var conversationId);
        WsPayloadReader.TryGetLong(read.Payload, "lastReadSeq", out var lastReadSeq);
        WsPayloadReader.TryGetString(read.Payload, "readerUserId", out var readerUserId);
        Assert.Equal(Chat.ConversationId, conversationId);
        Chat.ApplyMemberReadWatermark(readerUserId, lastReadSeq);
        await Chat.RefreshReadStateAsync(conversationId, lastReadSeq);
    }

    /// <summary>Typing and pressing send, as the chat view does; returns the local echo.</summary>
    public async Task<ChatMessageModel> SendTextAsync(string text)
    {
        Chat.InputText = text;
        // The command stays disabled while the previous send is still going out.
        await Until(() => Chat.SendMessageCommand.CanExecute(null));
        Chat.SendMessageCommand.Execute(null);
        return Chat.Messages.Last();
    }

    public static async Task<T> WaitFor<T>(Func<T?> probe) where T : class
    {
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (true)
        {
            if (probe() is { } value)
            {
                return value;
            }

            if (DateTime.UtcNow > deadline)
            {
                throw new TimeoutException("Nothing arrived within 5 s.");
            }

            await Task.Delay(20);
        }
    }

    public static Task Until(Func<bool> condition) => WaitFor(() => condition() ? string.Empty : null);

    public static bool IsSystemNotice(WsEnvelope envelope) =>
        envelope.Type == WsMessageTypes.ChatReceive &&
        WsPayloadReader.TryGetString(envelope.Payload, "messageType", out var type) && type == "SYSTEM";
}
