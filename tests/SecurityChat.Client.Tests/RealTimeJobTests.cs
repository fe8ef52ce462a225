using SecurityChat.Client.Contracts.Http;
using SecurityChat.Client.Contracts.Ws;
using SecurityChat.Client.Models;
using SecurityChat.Client.Stores;

namespace SecurityChat.Client.Tests;

/// <summary>
/// The real-time jobs (11-15, 36-40) between two clients signed in to the stub server on loopback,
/// each joined as the app joins it (ClientSide) and run on its own stand-in dispatcher (UiThread).
/// </summary>
public sealed class RealTimeJobTests(ChatServerHost host) : IClassFixture<ChatServerHost>
{
    private const string NotFriendsText = "你和对方已经不是好友了，暂时不能继续聊天，请先重新添加好友。";

    [Fact]
    public Task TextFromChatTurnsSentWithServerSeq_AndReachesPeer() => UiThread.Run(async () =>
    {
        var (a, b) = await FriendsAsync("text");
        var conversationId = await a.OpenChatWithAsync(b);

        var echo = await a.SendTextAsync("你好");
        Assert.Equal(("CLIENT_SENDING", string.Empty), (echo.Status, a.Chat.InputText));

        await ClientSide.Until(() => echo.Status == "SENT");
        Assert.Equal((1L, "已发送"), (echo.Seq, echo.StatusText));
        var received = await ClientSide.WaitFor(() => b.Messages.GetLastMessage(conversationId));
        Assert.Equal((echo.MsgId, 1L, "你好", a.UserId), (received.MsgId, received.Seq, received.Text, received.SenderUserId));
    });

    [Fact]
    public Task AttachmentsArriveAsImageOrFileWithTheirUrl() => UiThread.Run(async () =>
    {
        var (a, b) = await FriendsAsync("file");
        var conversationId = await a.OpenChatWithAsync(b);
        var folder = Directory.CreateDirectory(Path.Combine(TestEnvironment.DataHome, Guid.NewGuid().ToString("N"))).FullName;
        File.WriteAllBytes(Path.Combine(folder, "photo.png"), [0x89, 0x50, 0x4E, 0x47]);
        File.WriteAllText(Path.Combine(folder, "notes.pdf"), "%PDF-1.4");

        await a.Chat.SendAttachmentAsync(Path.Combine(folder, "photo.png"));
        await a.Chat.SendAttachmentAsync(Path.Combine(folder, "notes.pdf"));

        await ClientSide.Until(() => b.Messages.GetLastSyncedSeq(conversationId) == 2);
        await b.OpenFromListAsync(conversationId);
        var (image, file) = (b.Chat.Messages.First(), b.Chat.Messages.Last());
        Assert.Equal(("IMAGE", true, "photo.png"), (image.ContentType, image.IsImageMessage, image.ResourceName));
        Assert.Equal(("FILE", false, true, "notes.pdf"), (file.ContentType, file.IsImageMessage, file.IsFileMessage, file.ResourceName));
        Assert.StartsWith("/files/", image.ImageResourceUrl);
        // The receiver gets the URLs the sender's upload returned.
        await ClientSide.Until(() => a.Chat.Messages.All(x => x.Status == "SENT"));
        Assert.Equal([image.ResourceUrl, file.ResourceUrl], a.Chat.Messages.Select(x => x.ResourceUrl));
        Assert.NotEqual(image.ResourceUrl, file.ResourceUrl);
    });

    [Fact]
    public Task DeliveredThenReadReachTheSender() => UiThread.Run(async () =>
    {
        var (a, b) = await FriendsAsync("receipt");
        var conversationId = await a.OpenChatWithAsync(b);
        var echo = await a.SendTextAsync("看到了吗");
        var received = await ClientSide.WaitFor(() => b.Messages.GetLastMessage(conversationId));

        // The workspace acks a private message from someone else as delivered when it arrives.
        await b.Ws.SendAckDeliveredAsync(received.MsgId, "PRIVATE");
        await ClientSide.Until(() => echo.Status == "DELIVERED");
        Assert.Equal("已送达", echo.StatusText);

        // Opening the chat by hand loads its history, where the pushed copy stays one row, and
        // acks it as read.
        await b.OpenFromListAsync(conversationId);
        Assert.Same(received, Assert.Single(b.Chat.Messages));
        await ClientSide.Until(() => echo.Status == "READ");
        Assert.Equal("已读", echo.StatusText);

        // Reopened, the sender's chat reloads the message from the server: still one row, still read.
        await a.OpenFromListAsync(conversationId);
        Assert.Same(echo, Assert.Single(a.Chat.Messages));
        Assert.Equal("已读", echo.StatusText);
    });

    [Fact]
    public Task GroupReadShowsWhoReadIt() => UiThread.Run(async () =>
    {
        var (a, b) = await FriendsAsync("groupread");
        var groupId = await CreateGroupAsync(a, b);
        await a.OpenFromListAsync(groupId);
        var echo = await a.SendTextAsync("大家好");
        await ClientSide.Until(() => echo.Seq > 0);
        // A group shows its messages as delivered until someone reads them.
        Assert.Equal("已送达", echo.StatusText);

        await b.OpenFromListAsync(groupId);
        var read = await ClientSide.WaitFor(() => a.Received.FirstOrDefault(x => x.Type == WsMessageTypes.ChatRead));
        await a.ApplyReadAsync(read);

        Assert.Equal("1 人已读", echo.StatusText);
        a.Chat.OpenReadReceiptPopup(echo);
        Assert.Equal(["昵称groupread-b"], a.Chat.ReadReceiptItems.Select(x => x.DisplayName));
    });

    [Fact]
    public Task ReplyAndMentionArriveAsSent() => UiThread.Run(async () =>
    {
        var (a, b) = await FriendsAsync("reply");
        var groupId = await CreateGroupAsync(a, b);
        await a.OpenFromListAsync(groupId);
        await b.OpenFromListAsync(groupId);
        var first = await a.SendTextAsync("第一条");
        await ClientSide.Until(() => first.Seq > 0);

        a.Chat.ReplyToMessageCommand.Execute(first);
        await a.Chat.MentionUserAsync(b.UserId);
        await a.SendTextAsync(a.Chat.InputText + "看这里");

        var received = await ClientSide.WaitFor(() => b.Chat.Messages.FirstOrDefault(x => x.Seq == 2));
        Assert.Equal(("11", "看这里"), (received.MessageRelationFlags, received.Text));
        Assert.Equal("reply-a: 第一条", received.ReplyPreview);
        Assert.Equal(("@昵称reply-b", "@昵称reply-b 看这里"), (received.MentionPrefixText, received.DisplayText));
    });

    [Fact]
    public Task RevokeReachesBothSides() => UiThread.Run(async () =>
    {
        var (a, b) = await FriendsAsync("revoke");
        var conversationId = await a.OpenChatWithAsync(b);
        var echo = await a.SendTextAsync("发错了");
        // The row's 撤回 button was evaluated while the echo had no seq; once it is sent, the
        // command must tell the button to ask again, and then answer yes.
        var enabledWhenAskedAgain = false;
        a.Chat.RevokeMessageCommand.CanExecuteChanged += (_, _) => enabledWhenAskedAgain |= a.Chat.RevokeMessageCommand.CanExecute(echo);
        await ClientSide.Until(() => echo.Seq > 0);
        await b.OpenFromListAsync(conversationId);
        var copy = Assert.Single(b.Chat.Messages);

        Assert.True(enabledWhenAskedAgain);
        a.Chat.RevokeMessageCommand.Execute(echo);

        // The revoker's chat marks it once the server says OK, and the list preview follows.
        await ClientSide.Until(() => echo.IsRecalled);
        Assert.Equal(("revoke-a 回撤了消息", false), (echo.DisplayText, echo.CanRevoke));
        Assert.Equal(echo.DisplayText, a.Conversations.Items.Single(x => x.ConversationId == conversationId).LastMessage);
        // Every member, the revoker too, gets the SYSTEM notice; the workspace applies it.
        a.ApplyRecall(await ClientSide.WaitFor(() => a.Received.FirstOrDefault(ClientSide.IsSystemNotice)));
        b.ApplyRecall(await ClientSide.WaitFor(() => b.Received.FirstOrDefault(ClientSide.IsSystemNotice)));
        Assert.Equal("revoke-a 回撤了消息", echo.DisplayText);
        Assert.Same(copy, Assert.Single(b.Chat.Messages));
        Assert.Equal("昵称revoke-a 回撤了消息", copy.DisplayText);
    });

    [Fact]
    public Task RejectedSendsFailWithTheirReason() => UiThread.Run(async () =>
    {
        var (a, b) = await FriendsAsync("reject");
        var conversationId = await a.OpenChatWithAsync(b);
        Assert.True(await b.Friends.DeleteFriendAsync(host.Friends, b.Token, a.UserId));

        var echo = await a.SendTextAsync("还在吗");

        await ClientSide.Until(() => echo.Status == "FAILED");
        Assert.Equal((NotFriendsText, 0L), (echo.StatusText, echo.Seq));
        Assert.Equal((true, NotFriendsText), (a.Banner.IsVisible, a.Banner.Message));
        Assert.False(a.Chat.RevokeMessageCommand.CanExecute(echo));
        Assert.Null(b.Messages.GetLastMessage(conversationId));

        // A group dissolved while it is still open on a member's screen.
        var groupId = await CreateGroupAsync(a, b);
        await b.OpenFromListAsync(groupId);
        Assert.Equal("OK", (await host.Conversations.DissolveGroupAsync(new GroupDissolveRequest { ConversationId = groupId }, a.Token)).Code);
        var late = await b.SendTextAsync("人呢");
        await ClientSide.Until(() => late.Status == "FAILED");
        Assert.Equal("会话已失效或不存在，请刷新后重试。", late.StatusText);
    });

    [Fact]
    public Task SecondSignInKicksTheFirst() => UiThread.Run(async () =>
    {
        var (first, b) = await FriendsAsync("kick");
        var conversationId = await first.OpenChatWithAsync(b);

        var second = await ClientSide.StartAsync(host, await SignInAgainAsync(first));

        await ClientSide.Until(() => first.Banner.IsVisible);
        Assert.Equal("当前账号已在另一台同类客户端上登录。", first.Banner.Message);
        Assert.Equal("未连接：客户已被其它设备挤下线。", first.Connection.ConnectionStateText);
        Assert.Equal(("已连接", false), (second.Connection.ConnectionStateText, second.Banner.IsVisible));

        // The kicked socket is closed: a send from it fails at once, and the peer's messages
        // reach the new sign-in only.
        await ClientSide.Until(() => !first.Ws.IsConnected);
        var echo = await first.SendTextAsync("我还在");
        await ClientSide.Until(() => echo.Status == "FAILED");
        Assert.Equal(("FAILED", "发送失败：未连接到服务器。"), (echo.Status, echo.StatusText));
        // An attachment still uploads, and its echo fails the same way.
        var photo = Path.Combine(TestEnvironment.DataHome, Guid.NewGuid().ToString("N") + ".png");
        File.WriteAllBytes(photo, [0x89, 0x50, 0x4E, 0x47]);
        await first.Chat.SendAttachmentAsync(photo);
        Assert.Equal(("FAILED", "发送失败：未连接到服务器。"), (first.Chat.Messages.Last().Status, first.Chat.Messages.Last().StatusText));
        await b.OpenChatWithAsync(first);
        await b.SendTextAsync("你在哪台上？");
        var received = await ClientSide.WaitFor(() => second.Messages.GetLastMessage(conversationId));
        Assert.Equal("你在哪台上？", received.Text);
        Assert.DoesNotContain(first.Chat.Messages, x => x.Text == "你在哪台上？");
    });

    [Fact]
    public Task MissedMessagesComeBackByPullAndByDiffSync() => UiThread.Run(async () =>
    {
        var (a, b) = await FriendsAsync("pull");
        var conversationId = await a.OpenChatWithAsync(b);
        await SendConfirmedAsync(a, "一");
        await b.OpenFromListAsync(conversationId);

        // B's line drops while A sends two more.
        await b.Ws.CloseAsync();
        await SendConfirmedAsync(a, "二");
        await SendConfirmedAsync(a, "三");
        Assert.Single(b.Chat.Messages);

        // Back on a fresh socket, the open chat pulls what it missed: chat.pull, then chat.history.
        await b.Ws.ReconnectAsync();
        await b.Ws.SendAuthBindAsync(b.Token);
        b.Chat.PullOfflineCommand.Execute(null);
        await ClientSide.Until(() => b.Chat.Messages.Count() == 3);
        Assert.Equal(["一", "二", "三"], b.Chat.Messages.Select(x => x.Text));

        // Missed again; the workspace's diff sync pulls over HTTP from the synced seq.
        await b.Ws.CloseAsync();
        await SendConfirmedAsync(a, "四");
        await b.Conversations.LoadAsync(host.Conversations, b.Token, b.UserId);
        var listed = b.Conversations.Items.Single(x => x.ConversationId == conversationId);
        Assert.Equal((4L, 3L), (listed.LastMessageSeq, b.Messages.GetLastSyncedSeq(conversationId)));
        await b.Messages.PullAfterSeqAsync(host.Messages, b.Token, conversationId, 3);
        Assert.Equal([1L, 2L, 3L, 4L], b.Chat.Messages.Select(x => x.Seq));
        Assert.Equal("四", b.Chat.Messages.Last().Text);
    });

    [Fact]
    public Task HeaderHideButton_HidesAndUnhidesTheConversation() => UiThread.Run(async () =>
    {
        var (a, b) = await FriendsAsync("hide");
        var hide = a.Chat.ToggleHiddenCommand;
        // A bound button asks CanExecute again only when CanExecuteChanged is raised.
        var hideButtonEnabled = hide.CanExecute(null);
        hide.CanExecuteChanged += (_, _) => hideButtonEnabled = hide.CanExecute(null);
        Assert.False(hideButtonEnabled);

        var conversationId = await a.OpenChatWithAsync(b);
        Assert.True(hideButtonEnabled);

        // The command turns itself off while the server call runs.
        hide.Execute(null);
        await ClientSide.Until(() => hide.CanExecute(null));
        Assert.True(a.Chat.IsHidden);
        Assert.DoesNotContain(a.Conversations.VisibleItems, x => x.ConversationId == conversationId);
        // The server kept it.
        await a.Conversations.LoadAsync(host.Conversations, a.Token, a.UserId);
        Assert.True(a.Conversations.Items.Single(x => x.ConversationId == conversationId).IsHidden);

        hide.Execute(null);
        await ClientSide.Until(() => hide.CanExecute(null));
        Assert.Contains(a.Conversations.VisibleItems, x => x.ConversationId == conversationId);
    });

    /// <summary>Two friends, each signed in on a client of their own.</summary>
    private async Task<(ClientSide A, ClientSide B)> FriendsAsync(string prefix)
    {
        var a = await host.SignUpAsync(prefix + "-a");
        var b = await host.SignUpAsync(prefix + "-b");
        await host.MakeFriendsAsync(a, b);
        return (await ClientSide.StartAsync(host, a), await ClientSide.StartAsync(host, b));
    }

    private async Task<string> CreateGroupAsync(ClientSide owner, ClientSide member)
    {
        var created = await host.Conversations.CreateGroupConversationAsync(
            new CreateGroupConversationRequest { Name = "群聊", MemberUserIds = [member.UserId] },
            owner.Token);
        return created.Data!.ConversationId;
    }

    /// <summary>A second sign-in of the same account, with a session of its own.</summary>
    private async Task<AuthStore> SignInAgainAsync(ClientSide side)
    {
        var username = side.Auth.CurrentSession!.Username!;
        var login = await host.Auth.LoginAsync(new LoginRequest { Username = username, Password = "pw-" + username });
        var auth = new AuthStore();
        auth.SetSession(new SessionInfo { AccessToken = login.Data!.AccessToken, RefreshToken = login.Data.RefreshToken, UserId = side.UserId, Username = username });
        return auth;
    }

    private static async Task SendConfirmedAsync(ClientSide side, string text)
    {
        var echo = await side.SendTextAsync(text);
        await ClientSide.Until(() => echo.Status == "SENT");
    }
}
