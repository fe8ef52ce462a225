/*
 * Drives one open chat pane. It sends text and attachments over the websocket client, first adding
 * a local echo to the message store and marking that echo failed on error. It loads history and
 * members over HTTP, pulls offline messages, revokes messages, and keeps per-conversation drafts,
 * mention picks and the reply target. Member names, avatars and read watermarks sit in
 * dictionaries. LoadConversationMembersAsync and the watermark methods fill them, and
 * ApplyMessagePresentation reads them to rebuild each message's sender, previews, status, read
 * summary and revoke flag. SwitchConversationAsync clears those caches, then loads members before
 * history, so the history pass already sees the member names.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using SecurityChat.Client.Contracts.Http;
using SecurityChat.Client.Contracts.Ws;
using SecurityChat.Client.Helpers;
using SecurityChat.Client.Models;
using SecurityChat.Client.Services.Http;
using SecurityChat.Client.Services.Local;
using SecurityChat.Client.Services.Ws;
using SecurityChat.Client.Stores;

namespace SecurityChat.Client.ViewModels.Conversations;

public sealed class ChatViewModel : ViewModelBase
{
    /// <summary>
    /// 20 * 1024 * 1024 = 20,971,520 bytes. SendAttachmentAsync rejects a file only when its length
    /// is strictly greater, and it does so before any upload, so a file of exactly 20,971,520 bytes
    /// is still sent.
    /// </summary>
    private const long MaxAttachmentBytes = 20 * 1024 * 1024;
    /// <summary>
    /// Window used by CanRevokeMessage. A message can be revoked only while the time since SentAt
    /// is between zero and this many minutes, both ends included.
    /// </summary>
    private const int MessageRevokeTimeoutMinutes = 1;

    private readonly MessageStore _messageStore;
    private readonly MessageApiClient _messageApiClient;
    private readonly FileApiClient _fileApiClient;
    private readonly ConversationApiClient _conversationApiClient;
    private readonly ConversationStore _conversationStore;
    private readonly FriendStore _friendStore;
    private readonly ChannelStore _channelStore;
    private readonly WsClient _wsClient;
    private readonly LogService _logService = new();
    /// <summary>
    /// Display name per member user id, filled by LoadConversationMembersAsync and cleared on each
    /// switch. ResolveSenderDisplayName checks it before the friend list, and
    /// RefreshReadReceiptItems walks it as the member roster.
    /// </summary>
    private readonly Dictionary<string, string> _memberDisplayNames = new();
    private readonly Dictionary<string, string> _memberAvatarUrls = new();
    /// <summary>
    /// Last read seq per member. It is the basis of the group read counts, the receipt list and the
    /// private READ status. ApplyMemberReadWatermark only ever raises a value, while
    /// LoadConversationMembersAsync writes the server value directly.
    /// </summary>
    private readonly Dictionary<string, long> _memberLastReadSeq = new();
    private readonly Dictionary<string, long> _memberLastDeliveredSeq = new();
    /// <summary>
    /// Every member id seen in the member list. ResolvePrivatePeerUserId falls back to it when no
    /// peer id was given.
    /// </summary>
    private readonly HashSet<string> _memberUserIds = new();
    private readonly ObservableCollection<ChatMentionTargetItemModel> _mentionTargets = new();
    /// <summary>
    /// Unsent input per conversation id. SwitchConversationAsync does not clear it, so a draft
    /// comes back when the user returns to that conversation.
    /// </summary>
    private readonly Dictionary<string, string> _conversationDrafts = new();
    private readonly string _accessToken;
    private readonly string _currentUserId;
    private readonly string _currentUsername;
    private readonly string _currentAvatarUrl;

    /// <summary>
    /// Peer id for a private chat, taken from the constructor or the selected conversation. When it
    /// is blank, ResolvePrivatePeerUserId uses the first member that is not the current user.
    /// </summary>
    private string _privatePeerUserId = string.Empty;
    private string _conversationId = string.Empty;
    private string _conversationTitle = string.Empty;
    private string _conversationType = string.Empty;
    private string _inputText = string.Empty;
    private string _replyPreviewText = string.Empty;
    /// <summary>
    /// Holds only "SPLIT" or "UNIFIED", because SetChatLayoutMode maps every other input to
    /// "SPLIT".
    /// </summary>
    private string _chatLayoutMode = "SPLIT";
    private ChatMessageModel? _selectedReadReceiptMessage;
    private ChatMessageModel? _replyTargetMessage;
    private bool _isReadReceiptPopupOpen;
    private bool _showIds;
    private bool _isHidden;
    /// <summary>
    /// Last logged sender-name inputs per message id. LogSenderDisplayNameIfChanged uses it to
    /// write a log line only when those inputs change, rather than on every presentation pass.
    /// </summary>
    private readonly Dictionary<string, string> _messageDisplayNameSnapshots = new();

    public event Action? ConversationHiddenChanged;
    public ObservableCollection<ChatReadReceiptItemModel> ReadReceiptItems { get; } = new();
    /// <summary>
    /// Raised with a user-facing text whenever an attachment fails validation, upload or sending.
    /// </summary>
    public event Action<string>? AttachmentErrorOccurred;
    public event Action<string>? MessageActionErrorOccurred;

    public ChatViewModel(
        MessageStore messageStore,
        MessageApiClient messageApiClient,
        FileApiClient fileApiClient,
        ConversationApiClient conversationApiClient,
        ConversationStore conversationStore,
        FriendStore friendStore,
        ChannelStore channelStore,
        WsClient wsClient,
        string accessToken,
        string currentUserId,
        string currentUsername,
        string currentAvatarUrl,
        string conversationId,
        string conversationTitle,
        string conversationType = "PRIVATE",
        string privatePeerUserId = "")
    {
        _messageStore = messageStore;
        _messageApiClient = messageApiClient;
        _fileApiClient = fileApiClient;
        _conversationApiClient = conversationApiClient;
        _conversationStore = conversationStore;
        _friendStore = friendStore;
        _channelStore = channelStore;
        _wsClient = wsClient;
        _accessToken = accessToken;
        _currentUserId = currentUserId;
        _currentUsername = currentUsername;
        _currentAvatarUrl = currentAvatarUrl;
        _conversationId = conversationId;
        _conversationTitle = conversationTitle;
        _conversationType = conversationType;
        _privatePeerUserId = privatePeerUserId;
        // Subscribes before switching the store to the initial conversation.
        // OnConversationMessagesChanged drops notifications for any id other than ConversationId.
        _messageStore.ConversationMessagesChanged += OnConversationMessagesChanged;
        _messageStore.SwitchConversation(_conversationId);

        // These predicates read InputText and ConversationId, which is why those setters call
        // RaiseCanExecuteChanged. Without those calls the buttons would keep a stale enabled
        // state.
        SendMessageCommand = new AsyncRelayCommand(SendMessageAsync, () => !string.IsNullOrWhiteSpace(InputText) && !string.IsNullOrWhiteSpace(ConversationId));
        LoadHistoryCommand = new AsyncRelayCommand(LoadHistoryAsync, () => !string.IsNullOrWhiteSpace(ConversationId));
        PullOfflineCommand = new AsyncRelayCommand(PullOfflineAsync, () => !string.IsNullOrWhiteSpace(ConversationId));
        ReplyToMessageCommand = new AsyncRelayCommand<ChatMessageModel>(ReplyToMessageAsync);
        // CanRevokeMessage depends on elapsed time, which changes without any property change.
        // ApplyMessagePresentation therefore re-raises CanExecuteChanged on every pass.
        RevokeMessageCommand = new AsyncRelayCommand<ChatMessageModel>(RevokeMessageAsync, CanRevokeMessage);
        CloseReadReceiptPopupCommand = new AsyncRelayCommand(CloseReadReceiptPopupAsync, () => IsReadReceiptPopupOpen);
        ToggleHiddenCommand = new AsyncRelayCommand(ToggleHiddenAsync, () => !string.IsNullOrWhiteSpace(ConversationId));
    }

    /// <summary>
    /// Hands out the store's own collection. The store swaps its contents on SwitchConversation, so
    /// callers raise PropertyChanged for Messages to make the view rebind.
    /// </summary>
    public IEnumerable<ChatMessageModel> Messages => _messageStore.Items;

    public bool HasMessages => _messageStore.Items.Count > 0;

    public ObservableCollection<ChatMentionTargetItemModel> MentionTargets => _mentionTargets;
    public string ConversationId
    {
        get => _conversationId;
        private set
        {
            // The dependent commands are notified only on a real change, because SetProperty
            // returns false when the value is the same.
            if (SetProperty(ref _conversationId, value))
            {
                SendMessageCommand.RaiseCanExecuteChanged();
                LoadHistoryCommand.RaiseCanExecuteChanged();
                PullOfflineCommand.RaiseCanExecuteChanged();
                ToggleHiddenCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string ConversationTitle
    {
        get => _conversationTitle;
        private set => SetProperty(ref _conversationTitle, value);
    }

    public string ConversationType
    {
        get => _conversationType;
        private set
        {
            // The four derived flags below read ConversationType, so they are raised here whenever
            // it changes.
            if (SetProperty(ref _conversationType, value))
            {
                OnPropertyChanged(nameof(IsGroupConversation));
                OnPropertyChanged(nameof(IsChannelConversation));
                OnPropertyChanged(nameof(IsPrivateConversation));
                OnPropertyChanged(nameof(CanMentionInCurrentConversation));
            }
        }
    }

    /// <summary>
    /// The comparisons ignore case. An empty or unrecognized type makes all three flags false, and
    /// mentions are then disabled.
    /// </summary>
    public bool IsGroupConversation => string.Equals(ConversationType, "GROUP", StringComparison.OrdinalIgnoreCase);

    public bool IsChannelConversation => string.Equals(ConversationType, "CHANNEL", StringComparison.OrdinalIgnoreCase);

    public bool IsPrivateConversation => string.Equals(ConversationType, "PRIVATE", StringComparison.OrdinalIgnoreCase);

    public bool CanMentionInCurrentConversation => IsGroupConversation || IsChannelConversation;

    public string CurrentUserId => _currentUserId;

    public string InputText
    {
        get => _inputText;
        set
        {
            // Each keystroke saves a draft under the current id. An empty value removes the draft
            // through SaveDraft.
            if (SetProperty(ref _inputText, value))
            {
                SaveDraft(ConversationId, value);
                SendMessageCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string ReplyPreviewText
    {
        get => _replyPreviewText;
        private set
        {
            if (SetProperty(ref _replyPreviewText, value))
            {
                OnPropertyChanged(nameof(HasReplyPreview));
            }
        }
    }

    public bool HasReplyPreview => !string.IsNullOrWhiteSpace(ReplyPreviewText);

    public string ChatLayoutMode
    {
        get => _chatLayoutMode;
        private set
        {
            if (SetProperty(ref _chatLayoutMode, value))
            {
                OnPropertyChanged(nameof(IsSplitChatLayout));
                OnPropertyChanged(nameof(IsUnifiedChatLayout));
            }
        }
    }
    /// <summary>
    /// The same SetProperty/OnPropertyChanged pattern applies here. The binding relies on the
    /// change notification for ShowIds.
    /// </summary>
    public bool ShowIds
    {
        get => _showIds;
        set
        {
            if (SetProperty(ref _showIds, value))
            {
                // 通知绑定属性更新
                OnPropertyChanged(nameof(ShowIds));
            }
        }
    }

    /// <summary>
    /// IsUnifiedChatLayout is simply the negation of this flag, so the two are never both true.
    /// </summary>
    public bool IsSplitChatLayout => string.Equals(ChatLayoutMode, "SPLIT", StringComparison.OrdinalIgnoreCase);

    public bool IsUnifiedChatLayout => !IsSplitChatLayout;

    public bool IsHidden
    {
        get => _isHidden;
        set
        {
            if (SetProperty(ref _isHidden, value))
            {
                ToggleHiddenCommand.RaiseCanExecuteChanged();
                OnPropertyChanged(nameof(IsHiddenText));
            }
        }
    }

    /// <summary>
    /// The label names the action the toggle will take, chosen by the current hidden state.
    /// </summary>
    public string IsHiddenText => IsHidden ? "显示会话" : "隐藏会话";

    public AsyncRelayCommand SendMessageCommand { get; }

    public AsyncRelayCommand LoadHistoryCommand { get; }

    public AsyncRelayCommand PullOfflineCommand { get; }

    public AsyncRelayCommand CloseReadReceiptPopupCommand { get; }

    public AsyncRelayCommand ToggleHiddenCommand { get; }

    public AsyncRelayCommand<ChatMessageModel> ReplyToMessageCommand { get; }

    public AsyncRelayCommand<ChatMessageModel> RevokeMessageCommand { get; }

    public ChatMessageModel? SelectedReadReceiptMessage
    {
        get => _selectedReadReceiptMessage;
        set
        {
            if (SetProperty(ref _selectedReadReceiptMessage, value))
            {
                OnPropertyChanged(nameof(HasSelectedReadReceiptMessage));
            }
        }
    }

    public bool IsReadReceiptPopupOpen
    {
        get => _isReadReceiptPopupOpen;
        set
        {
            if (SetProperty(ref _isReadReceiptPopupOpen, value))
            {
                OnPropertyChanged(nameof(HasSelectedReadReceiptMessage));
                CloseReadReceiptPopupCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// True only while the popup is open and a message is selected. For that reason the setters of
    /// both properties raise this flag.
    /// </summary>
    public bool HasSelectedReadReceiptMessage => IsReadReceiptPopupOpen && SelectedReadReceiptMessage != null;

    public event Action<string, string, DateTime?>? LocalMessageSent;
    public event Action? ScrollToLatestRequested;

    public void SetChatLayoutMode(string? mode)
    {
        // Null, empty and any other text all become "SPLIT". Messages is then raised so item
        // templates that depend on the layout rebind.
        ChatLayoutMode = string.Equals(mode, "UNIFIED", StringComparison.OrdinalIgnoreCase) ? "UNIFIED" : "SPLIT";
        OnPropertyChanged(nameof(Messages));
    }

    public Task MentionUserAsync(string? userId)
    {
        if (!CanMentionUser(userId))
        {
            return Task.CompletedTask;
        }

        // Only users already in the mention targets can be mentioned, meaning loaded members other
        // than the current user. An unknown id does nothing.
        var target = _mentionTargets.FirstOrDefault(x => string.Equals(x.UserId, userId, StringComparison.Ordinal));
        if (target == null || string.IsNullOrWhiteSpace(target.DisplayName))
        {
            return Task.CompletedTask;
        }

        target.IsSelected = true;
        var mentionText = "@" + target.DisplayName;
        InputText = string.IsNullOrWhiteSpace(InputText)
            ? mentionText + " "
            : InputText.TrimEnd() + " " + mentionText + " ";
        return Task.CompletedTask;
    }

    /// <summary>
    /// Fails in private chats, for blank ids and for the current user.
    /// </summary>
    public bool CanMentionUser(string? userId)
    {
        return CanMentionInCurrentConversation
               && !string.IsNullOrWhiteSpace(userId)
               && !string.Equals(userId, _currentUserId, StringComparison.Ordinal);
    }

    /// <summary>
    /// The path is: validate the file, upload it over HTTP, build a resource from the upload
    /// result, add an IMAGE or FILE local echo, then send over the websocket. Failures before the
    /// echo only raise AttachmentErrorOccurred. Failures after it also mark the echo failed.
    /// </summary>
    public async Task SendAttachmentAsync(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath) || string.IsNullOrWhiteSpace(ConversationId))
        {
            return;
        }

        var fileInfo = new FileInfo(filePath);
        if (!fileInfo.Exists)
        {
            AttachmentErrorOccurred?.Invoke("文件不存在，请重新选择。");
            return;
        }

        // The size check happens before UploadAsync, so files that are too large never reach the
        // server.
        if (fileInfo.Length > MaxAttachmentBytes)
        {
            AttachmentErrorOccurred?.Invoke("文件不能超过 20MB，请选择更小的文件。");
            return;
        }

        ChatMessageModel? localMessage = null;
        try
        {
            var uploadedFile = await _fileApiClient.UploadAsync(filePath, _accessToken);
            // Any code other than "OK", or missing data, stops the send before a local echo
            // exists. The server message is shown when it is present, otherwise a fixed text.
            if (uploadedFile?.Code != "OK" || uploadedFile.Data is null)
            {
                AttachmentErrorOccurred?.Invoke(string.IsNullOrWhiteSpace(uploadedFile?.Message) ? "文件上传失败，请稍后重试。" : uploadedFile!.Message);
                return;
            }

            var uploadData = uploadedFile.Data;
            // Fallbacks for the upload result. The name falls back to the local file name. The
            // content type falls back to a guess from the extension: for "a.PNG" with no server
            // type, GuessContentType gives "image/png", so the message becomes IMAGE.
            var originalFileName = string.IsNullOrWhiteSpace(uploadData.OriginalFilename) ? fileInfo.Name : uploadData.OriginalFilename;
            var contentType = string.IsNullOrWhiteSpace(uploadData.ContentType) ? GuessContentType(originalFileName) : uploadData.ContentType;
            var messageContentType = contentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase) ? "IMAGE" : "FILE";
            var resource = new ChatSendResource(
                messageContentType,
                uploadData.Url,
                originalFileName,
                contentType,
                uploadData.Size > 0 ? uploadData.Size : fileInfo.Length);

            // The file name is the text content, so list previews and reply snapshots show the
            // name.
            var contentText = originalFileName;
            var sendContent = new ChatSendContent(contentText, null, null, resource);
            // Attachments carry no reply or mention, so the flags are always "00".
            var relationFlags = BuildRelationFlags(sendContent);
            var contentJson = JsonSerializer.Serialize(sendContent);

            // The random 32-hex MsgId is also sent as ClientMsgId, which lets HandleSendRejected
            // and MarkMessageFailed find this echo. Seq 0 marks the echo as unsynced, and that
            // keeps it out of revoke and read counts.
            localMessage = new ChatMessageModel
            {
                MsgId = Guid.NewGuid().ToString("N"),
                ConversationId = ConversationId,
                SenderUserId = _currentUserId,
                SenderDisplayName = ResolveSenderDisplayName(_currentUserId),
                Text = contentText,
                MessageType = "USER",
                ContentType = messageContentType,
                MessageRelationFlags = relationFlags,
                ContentJson = contentJson,
                Content = JsonSerializer.Deserialize<JsonElement>(contentJson),
                Resource = JsonSerializer.SerializeToElement(resource),
                Status = "CLIENT_SENDING",
                SentAt = DateTime.UtcNow,
                Seq = 0,
                IsOutgoing = true
            };

            _messageStore.AddLocalMessage(localMessage);
            ApplyMessagePresentation();
            LocalMessageSent?.Invoke(ConversationId, contentText, localMessage.SentAt);
            ScrollToLatestRequested?.Invoke();
            // SendChatByWsAsync throws when the peer or channel id cannot be resolved. The catch
            // below handles those throws.
            await SendChatByWsAsync(localMessage.MsgId, contentText, messageContentType, sendContent, relationFlags);
        }
        catch (Exception ex)
        {
            // A local echo already shown is marked failed, as for text.
            if (localMessage != null)
            {
                _messageStore.MarkMessageFailed(localMessage.MsgId, "发送失败：" + ex.Message);
                ApplyMessagePresentation();
            }

            AttachmentErrorOccurred?.Invoke("文件发送失败：" + ex.Message);
            await _logService.WriteAsync("ERROR", "CHAT_VM", $"SendAttachmentAsync failed, conversationId={ConversationId}, file={filePath}, error={ex.Message}");
        }
    }

    /// <summary>
    /// Stores the target for BuildSendContent. A null message clears both the target and the
    /// preview. The preview reads "Name: snapshot", with the snapshot cut to 40 characters.
    /// </summary>
    private Task ReplyToMessageAsync(ChatMessageModel? message)
    {
        _replyTargetMessage = message;
        ReplyPreviewText = message == null
            ? string.Empty
            : $"{ResolveSenderDisplayName(message.SenderUserId)}: {BuildSnapshot(BuildMessageSnapshotText(message), 40)}";
        return Task.CompletedTask;
    }

    /// <summary>
    /// CanRevokeMessage is checked again because the one-minute window may have passed since the
    /// button was enabled.
    /// </summary>
    private async Task RevokeMessageAsync(ChatMessageModel? message)
    {
        if (message == null || !CanRevokeMessage(message))
        {
            return;
        }

        // The revoke request needs a numeric id. A message id that does not parse as a long is
        // reported to the user and no request is sent.
        if (!long.TryParse(message.MsgId, out var msgId))
        {
            MessageActionErrorOccurred?.Invoke("消息编号无效，无法撤回。");
            return;
        }

        try
        {
            var response = await _messageApiClient.RevokeAsync(new RevokeMessageRequest
            {
                MsgId = msgId
            }, _accessToken);

            if (response?.Code != "OK")
            {
                MessageActionErrorOccurred?.Invoke(string.IsNullOrWhiteSpace(response?.Message) ? "撤回失败，请稍后重试。" : response!.Message);
                return;
            }

            var recalledNickname = ResolveSenderDisplayName(_currentUserId);
            var recalledAt = DateTime.UtcNow;
            // After the server answers OK, the message is marked recalled locally. The
            // conversation list preview is then refreshed from the store's new last message.
            _messageStore.UpdateMessageRecalled(message.MsgId, _currentUserId, recalledNickname, recalledAt);
            var lastMessage = _messageStore.GetLastMessage(ConversationId);
            if (lastMessage != null)
            {
                _conversationStore.UpdateLastMessagePreviewOnly(
                    ConversationId,
                    lastMessage.DisplayText,
                    lastMessage.SentAt);
            }

            ApplyMessagePresentation();
            OnPropertyChanged(nameof(Messages));
            OnPropertyChanged(nameof(HasMessages));
            ScrollToLatestRequested?.Invoke();
        }
        catch (Exception ex)
        {
            MessageActionErrorOccurred?.Invoke("撤回失败：" + ex.Message);
            await _logService.WriteAsync("ERROR", "CHAT_VM", $"RevokeMessageAsync failed, conversationId={ConversationId}, msgId={message.MsgId}, error={ex.Message}");
        }
    }

    /// <summary>
    /// Order matters here. The draft is saved under the old id before ConversationId changes, and
    /// all member caches are cleared before the store switches. Otherwise names, read seqs and
    /// mention targets from the previous chat would carry over. A null conversation leaves an empty
    /// id and a placeholder title, and nothing is loaded.
    /// </summary>
    public async Task SwitchConversationAsync(ConversationListItemModel? conversation, ConversationSelectionOrigin selectionOrigin)
    {
        await _logService.WriteAsync("INFO", "CHAT_VM", $"SwitchConversationAsync start, targetConversationId={conversation?.ConversationId}, title={conversation?.Title}, type={conversation?.Type}, currentConversationId={ConversationId}");
        SaveDraft(ConversationId, InputText);
        ConversationId = conversation?.ConversationId ?? string.Empty;
        ConversationTitle = conversation?.Title ?? "未选择会话";
        ConversationType = conversation?.Type ?? string.Empty;
        IsHidden = conversation?.IsHidden ?? false;
        _privatePeerUserId = conversation?.PeerUserId ?? string.Empty;
        // The InputText setter also saves the restored draft again under the new id.
        InputText = GetDraft(ConversationId);
        _memberDisplayNames.Clear();
        _memberAvatarUrls.Clear();
        _memberLastReadSeq.Clear();
        _memberLastDeliveredSeq.Clear();
        _memberUserIds.Clear();
        _mentionTargets.Clear();
        _replyTargetMessage = null;
        ReplyPreviewText = string.Empty;
        _messageDisplayNameSnapshots.Clear();
        _messageStore.SwitchConversation(ConversationId);
        OnPropertyChanged(nameof(Messages));

        if (!string.IsNullOrWhiteSpace(ConversationId))
        {
            // Only a selection the user made sends the websocket enter notice. Other origins just
            // load the data.
            if (selectionOrigin == ConversationSelectionOrigin.Manual)
            {
                await _wsClient.SendConversationEnterAsync(ConversationId);
            }

            // Members load before history so that the presentation pass inside LoadHistoryAsync
            // already has member names and read seqs.
            await LoadConversationMembersAsync();
            await LoadHistoryAsync();
            ScrollToLatestRequested?.Invoke();
        }

        await _logService.WriteAsync("INFO", "CHAT_VM", $"SwitchConversationAsync done, conversationId={ConversationId}, type={ConversationType}, itemsCount={_messageStore.Items.Count}");
    }

    public async Task PullOfflineForCurrentConversationAsync()
    {
        await PullOfflineAsync();
    }

    public string ResolveDisplayNameForUser(string? senderUserId)
    {
        return ResolveSenderDisplayName(senderUserId);
    }

    /// <summary>
    /// Sends the enter notice again and reloads history. Unlike ResyncCurrentConversationAsync, it
    /// does not rebind the store or reload members.
    /// </summary>
    public async Task ReloadCurrentConversationAsync()
    {
        if (string.IsNullOrWhiteSpace(ConversationId))
        {
            return;
        }

        await _logService.WriteAsync("INFO", "CHAT_VM", $"ReloadCurrentConversationAsync, conversationId={ConversationId}");
        await _wsClient.SendConversationEnterAsync(ConversationId);
        await LoadHistoryAsync();
    }

    public async Task ResyncCurrentConversationAsync()
    {
        if (string.IsNullOrWhiteSpace(ConversationId))
        {
            return;
        }

        await _logService.WriteAsync("INFO", "CHAT_VM", $"ResyncCurrentConversationAsync start, conversationId={ConversationId}");
        _messageStore.SwitchConversation(ConversationId);
        OnPropertyChanged(nameof(Messages));
        await _wsClient.SendConversationEnterAsync(ConversationId);
        await LoadConversationMembersAsync();
        await LoadHistoryAsync();
        await _logService.WriteAsync("INFO", "CHAT_VM", $"ResyncCurrentConversationAsync done, conversationId={ConversationId}, itemsCount={_messageStore.Items.Count}");
    }

    /// <summary>
    /// clientMsgId is the GUID given to the local echo in SendMessageAsync or SendAttachmentAsync.
    /// The log write is started without awaiting it.
    /// </summary>
    public void HandleSendRejected(string clientMsgId, string? reason = null)
    {
        if (string.IsNullOrWhiteSpace(clientMsgId))
        {
            return;
        }

        _messageStore.MarkMessageFailed(clientMsgId, string.IsNullOrWhiteSpace(reason) ? "发送失败，请稍后重试。" : reason);
        ApplyMessagePresentation();
        OnPropertyChanged(nameof(Messages));
        ScrollToLatestRequested?.Invoke();
        _logService.WriteAsync("WARN", "CHAT_VM", $"HandleSendRejected, conversationId={ConversationId}, clientMsgId={clientMsgId}, reason={reason}");
    }

    /// <summary>
    /// Opens only for a group or channel message with a server seq and CanViewReadReceipts set.
    /// ApplyConversationSpecificStatus sets that flag only when at least one other member has read
    /// the message.
    /// </summary>
    public void OpenReadReceiptPopup(ChatMessageModel? message)
    {
        if (!CanShowReadReceiptsForMessage(message))
        {
            return;
        }

        SelectedReadReceiptMessage = message;
        RefreshReadReceiptItems(message!);
        IsReadReceiptPopupOpen = true;
    }

    public async Task CloseReadReceiptPopupAsync()
    {
        IsReadReceiptPopupOpen = false;
        SelectedReadReceiptMessage = null;
        ReadReceiptItems.Clear();
        await Task.CompletedTask;
    }

    /// <summary>
    /// Lists members sorted by display name, skipping the sender and the current user. A member is
    /// kept when their read seq is at least the message seq. For message seq 10, member A at 12 is
    /// listed, B at 9 is not, and C with no entry counts as 0 and is skipped.
    /// </summary>
    private void RefreshReadReceiptItems(ChatMessageModel message)
    {
        ReadReceiptItems.Clear();
        if (!CanShowReadReceiptsForMessage(message))
        {
            return;
        }

        foreach (var member in _memberDisplayNames.OrderBy(x => x.Value, StringComparer.Ordinal))
        {
            if (string.Equals(member.Key, message.SenderUserId, StringComparison.Ordinal))
            {
                continue;
            }

            if (string.Equals(member.Key, _currentUserId, StringComparison.Ordinal))
            {
                continue;
            }

            _memberLastReadSeq.TryGetValue(member.Key, out var lastReadSeq);
            if (lastReadSeq < message.Seq)
            {
                continue;
            }

            ReadReceiptItems.Add(new ChatReadReceiptItemModel
            {
                UserId = member.Key,
                DisplayName = member.Value,
                LastReadSeq = lastReadSeq
            });
        }
    }

    /// <summary>
    /// Re-runs presentation over the current items and notifies the view, without loading anything.
    /// </summary>
    public void RefreshMessagePresentation()
    {
        ApplyMessagePresentation();
        OnPropertyChanged(nameof(Messages));
        OnPropertyChanged(nameof(HasMessages));
        _logService.WriteAsync("INFO", "CHAT_VM", $"RefreshMessagePresentation, conversationId={ConversationId}, itemsCount={_messageStore.Items.Count}");
    }

    /// <summary>
    /// Rebinds the store to the current id first, then re-runs presentation. This is the path taken
    /// by OnConversationMessagesChanged.
    /// </summary>
    public void RebindCurrentConversationMessages()
    {
        _messageStore.SwitchConversation(ConversationId);
        ApplyMessagePresentation();
        OnPropertyChanged(nameof(Messages));
        OnPropertyChanged(nameof(HasMessages));
        _logService.WriteAsync("INFO", "CHAT_VM", $"RebindCurrentConversationMessages, conversationId={ConversationId}, itemsCount={_messageStore.Items.Count}");
    }
    /// <summary>
    /// 重新构建当前消息列表，只刷新送达 / 已读 / 失败这类动态状态，不重拉历史消息。
    /// </summary>
    public async Task RefreshCurrentConversationStatusesAsync(bool scrollToLatest = false)
    {
        // Does nothing when no conversation is open.
        if (string.IsNullOrWhiteSpace(ConversationId))
        {
            return;
        }

        // A private chat recomputes READ/DELIVERED from the peer's watermark. Groups and channels
        // reload the member list, which refreshes every member's read seq.
        if (IsPrivateConversation)
        {
            await RefreshPrivateConversationDeliveryStatesAsync();
        }
        else
        {
            await LoadConversationMembersAsync();
        }

        ApplyMessagePresentation();
        OnPropertyChanged(nameof(Messages));
        OnPropertyChanged(nameof(HasMessages));
        if (scrollToLatest)
        {
            ScrollToLatestRequested?.Invoke();
        }
    }
    /// <summary>
    /// Notifications for any other conversation are ignored. The lastReadSeq argument is only
    /// logged here. Group counts come from _memberLastReadSeq, which this method does not change.
    /// </summary>
    public async Task RefreshReadStateAsync(string conversationId, long lastReadSeq)
    {
        if (string.IsNullOrWhiteSpace(conversationId) || !string.Equals(ConversationId, conversationId, StringComparison.Ordinal))
        {
            return;
        }

        if (IsPrivateConversation)
        {
            await RefreshCurrentConversationStatusesAsync();
            return;
        }

        // Group and channel chats re-run presentation. An open receipt list is rebuilt as well.
        ApplyMessagePresentation();
        OnPropertyChanged(nameof(Messages));
        OnPropertyChanged(nameof(HasMessages));
        if (IsReadReceiptPopupOpen && SelectedReadReceiptMessage != null)
        {
            RefreshReadReceiptItems(SelectedReadReceiptMessage);
            OnPropertyChanged(nameof(ReadReceiptItems));
        }
        await _logService.WriteAsync("INFO", "CHAT_VM", $"RefreshReadStateAsync done, conversationId={conversationId}, lastReadSeq={lastReadSeq}, itemsCount={_messageStore.Items.Count}");
    }

    /// <summary>
    /// Blank ids and non-positive values are ignored. Math.Max keeps the value from going down when
    /// updates arrive out of order: a stored 15 followed by 12 stays 15.
    /// </summary>
    public void ApplyMemberReadWatermark(string? userId, long lastReadSeq)
    {
        if (string.IsNullOrWhiteSpace(userId) || lastReadSeq <= 0)
        {
            return;
        }

        _memberLastReadSeq.TryGetValue(userId, out var previousValue);
        _memberLastReadSeq[userId] = Math.Max(previousValue, lastReadSeq);
        ApplyMessagePresentation();
        OnPropertyChanged(nameof(Messages));
        OnPropertyChanged(nameof(HasMessages));
        if (IsReadReceiptPopupOpen && SelectedReadReceiptMessage != null)
        {
            RefreshReadReceiptItems(SelectedReadReceiptMessage);
            OnPropertyChanged(nameof(ReadReceiptItems));
        }
    }

    /// <summary>
    /// Uses the same rules as the read watermark: blank or non-positive input is ignored, and
    /// Math.Max keeps the stored value from going down.
    /// </summary>
    public void ApplyMemberDeliveredWatermark(string? userId, long lastDeliveredSeq)
    {
        if (string.IsNullOrWhiteSpace(userId) || lastDeliveredSeq <= 0)
        {
            return;
        }

        _memberLastDeliveredSeq.TryGetValue(userId, out var previousValue);
        _memberLastDeliveredSeq[userId] = Math.Max(previousValue, lastDeliveredSeq);
        ApplyMessagePresentation();
        OnPropertyChanged(nameof(Messages));
        OnPropertyChanged(nameof(HasMessages));
    }

    /// <summary>
    /// Presentation runs before the private delivery refresh. The READ/DELIVERED statuses set there
    /// therefore replace the normalized statuses from ApplyConversationSpecificStatus.
    /// </summary>
    private async Task LoadHistoryAsync()
    {
        if (string.IsNullOrWhiteSpace(ConversationId))
        {
            return;
        }

        await _logService.WriteAsync("INFO", "CHAT_VM", $"LoadHistoryAsync start, conversationId={ConversationId}");
        await _messageStore.LoadHistoryAsync(_messageApiClient, _accessToken, ConversationId);
        ApplyMessagePresentation();
        await RefreshPrivateConversationDeliveryStatesAsync();
        OnPropertyChanged(nameof(Messages));
        OnPropertyChanged(nameof(HasMessages));
        ScrollToLatestRequested?.Invoke();
        await _logService.WriteAsync("INFO", "CHAT_VM", $"LoadHistoryAsync done, conversationId={ConversationId}, itemsCount={_messageStore.Items.Count}, lastSeq={_messageStore.GetLastSeq(ConversationId)}");
    }

    /// <summary>
    /// Asks the websocket for up to 50 messages after the last synced seq. No request is sent when
    /// the store reports no synced seq.
    /// </summary>
    private async Task PullOfflineAsync()
    {
        if (string.IsNullOrWhiteSpace(ConversationId))
        {
            return;
        }

        var lastSyncedSeq = _messageStore.GetLastSyncedSeq(ConversationId);
        if (lastSyncedSeq <= 0)
        {
            return;
        }

        await _wsClient.SendChatPullAsync(new WsChatPullPayload
        {
            ConversationId = ConversationId,
            AfterSeq = lastSyncedSeq,
            PageSize = 50
        });
    }

    private async Task SendMessageAsync()
    {
        var text = BuildSendText(InputText);
        if (string.IsNullOrWhiteSpace(text) || string.IsNullOrWhiteSpace(ConversationId))
        {
            return;
        }

        var sendContent = BuildSendContent(text);
        var relationFlags = BuildRelationFlags(sendContent);
        var contentJson = JsonSerializer.Serialize(sendContent);

        var localMessage = new ChatMessageModel
        {
            MsgId = Guid.NewGuid().ToString("N"),
            ConversationId = ConversationId,
            SenderUserId = _currentUserId,
            SenderDisplayName = ResolveSenderDisplayName(_currentUserId),
            Text = text,
            MessageType = "USER",
            ContentType = "TEXT",
            MessageRelationFlags = relationFlags,
            ContentJson = contentJson,
            Content = JsonSerializer.Deserialize<JsonElement>(contentJson),
            RelatedMessage = sendContent.RelatedMessage == null ? null : JsonSerializer.SerializeToElement(sendContent.RelatedMessage),
            RelatedUsers = sendContent.RelatedUsers == null ? null : JsonSerializer.SerializeToElement(sendContent.RelatedUsers),
            Status = "CLIENT_SENDING",
            SentAt = DateTime.UtcNow,
            Seq = 0,
            IsOutgoing = true
        };

        // The echo is added and the input, draft, reply target and mention picks are cleared
        // before the network call. A failed send therefore shows the echo as failed and does not
        // restore the input.
        _messageStore.AddLocalMessage(localMessage);
        ApplyMessagePresentation();
        LocalMessageSent?.Invoke(ConversationId, text, localMessage.SentAt);
        ScrollToLatestRequested?.Invoke();
        InputText = string.Empty;
        SaveDraft(ConversationId, string.Empty);
        _replyTargetMessage = null;
        ReplyPreviewText = string.Empty;
        ClearMentionSelection();

        try
        {
            await SendChatByWsAsync(localMessage.MsgId, text, "TEXT", sendContent, relationFlags);
        }
        catch (Exception ex)
        {
            _messageStore.MarkMessageFailed(localMessage.MsgId, "发送失败：" + ex.Message);
            ApplyMessagePresentation();
            OnPropertyChanged(nameof(Messages));
            ScrollToLatestRequested?.Invoke();
            await _logService.WriteAsync("ERROR", "CHAT_VM", $"SendMessageAsync failed, conversationId={ConversationId}, type={ConversationType}, error={ex.Message}");
        }
    }

    private async Task SendChatByWsAsync(string clientMsgId, string text, string contentType, ChatSendContent content, string relationFlags)
    {
        // Only the field for the current kind is filled. A group gets ConversationId, a private
        // chat gets PeerUserId and a channel gets the ChannelId looked up in the channel store.
        // The content is sent both as a JSON element and as a string.
        var payload = new WsChatSendPayload
        {
            ConversationType = IsGroupConversation ? "GROUP" : IsChannelConversation ? "CHANNEL" : "PRIVATE",
            ConversationId = IsGroupConversation ? ConversationId : string.Empty,
            PeerUserId = IsPrivateConversation ? ResolvePrivatePeerUserId() : string.Empty,
            ChannelId = IsChannelConversation ? ResolveChannelId() : string.Empty,
            ClientMsgId = clientMsgId,
            ContentType = contentType,
            MessageRelationFlags = relationFlags,
            Content = JsonSerializer.SerializeToElement(content),
            ContentJson = JsonSerializer.Serialize(content)
        };

        // These throws land in the caller's catch, which marks the local echo FAILED. For
        // attachments it also raises AttachmentErrorOccurred.
        if (IsPrivateConversation && string.IsNullOrWhiteSpace(payload.PeerUserId))
        {
            // This throw and the one below reach the caller's catch before anything is sent.
            throw new InvalidOperationException("private peer user not resolved");
        }

        if (IsChannelConversation && string.IsNullOrWhiteSpace(payload.ChannelId))
        {
            throw new InvalidOperationException("channelId not found for current conversation");
        }

        await _logService.WriteAsync("INFO", "CHAT_VM", $"Send WS chat, conversationId={ConversationId}, type={payload.ConversationType}, peerUserId={payload.PeerUserId}, channelId={payload.ChannelId}, clientMsgId={clientMsgId}, wsConnected={_wsClient.IsConnected}");
        await _wsClient.SendChatAsync(payload);
    }

    private async Task LoadConversationMembersAsync()
    {
        if (string.IsNullOrWhiteSpace(ConversationId))
        {
            return;
        }

        // The requested id is captured so that a response arriving after a switch can be
        // recognized and dropped.
        var requestedConversationId = ConversationId;
        await _logService.WriteAsync("INFO", "CHAT_VM", $"LoadConversationMembersAsync start, conversationId={requestedConversationId}");
        var response = await _conversationApiClient.GetConversationMembersAsync(requestedConversationId, _accessToken);
        // On failure the caches stay exactly as they were. The method returns without running a
        // presentation pass.
        if (response?.Code != "OK" || response.Data == null)
        {
            await _logService.WriteAsync("WARN", "CHAT_VM", $"LoadConversationMembersAsync failed, conversationId={requestedConversationId}, code={response?.Code}, message={response?.Message}");
            return;
        }

        // A switch during the await clears the caches, so this check keeps the old conversation's
        // members out of the new one's dictionaries.
        if (!string.Equals(requestedConversationId, ConversationId, StringComparison.Ordinal))
        {
            await _logService.WriteAsync("INFO", "CHAT_VM", $"LoadConversationMembersAsync ignored because conversation changed, requestedConversationId={requestedConversationId}, currentConversationId={ConversationId}");
            return;
        }

        foreach (var member in response.Data)
        {
            var userId = member.UserId;
            var nickname = member.Nickname;
            var username = member.Username;
            var avatarUrl = member.AvatarUrl;
            // The name prefers the nickname, then the username, then the user id.
            var displayName = !string.IsNullOrWhiteSpace(nickname)
                ? nickname
                : !string.IsNullOrWhiteSpace(username)
                    ? username
                    : userId;

            if (string.IsNullOrWhiteSpace(userId))
            {
                continue;
            }

            var resolvedDisplayName = string.IsNullOrWhiteSpace(displayName) ? userId : displayName;
            // A non-blank name that is already stored is kept. The first good name wins until the
            // next switch clears the dictionary.
            if (!_memberDisplayNames.TryGetValue(userId, out var existingDisplayName) || string.IsNullOrWhiteSpace(existingDisplayName))
            {
                _memberDisplayNames[userId] = resolvedDisplayName;
            }

            if (!string.IsNullOrWhiteSpace(avatarUrl))
            {
                _memberAvatarUrls[userId] = avatarUrl;
            }
            _memberUserIds.Add(userId);

            // The read seq arrives as a string. A value that does not parse leaves the earlier
            // entry as it was. A parsed value overwrites the entry even when it is lower.
            if (long.TryParse(member.LastReadSeq, out var lastReadSeq))
            {
                _memberLastReadSeq[userId] = lastReadSeq;
            }

            // Targets are added only for group or channel chats, never for the current user, and
            // with no duplicate ids, because the method can run again for the same conversation.
            if (CanMentionInCurrentConversation
                && !string.Equals(userId, _currentUserId, StringComparison.Ordinal)
                && !_mentionTargets.Any(x => string.Equals(x.UserId, userId, StringComparison.Ordinal)))
            {
                _mentionTargets.Add(new ChatMentionTargetItemModel
                {
                    UserId = userId,
                    DisplayName = resolvedDisplayName,
                    IsSelected = false
                });
            }
        }

        ApplyMessagePresentation();
        OnPropertyChanged(nameof(Messages));
        OnPropertyChanged(nameof(HasMessages));
        if (IsReadReceiptPopupOpen && SelectedReadReceiptMessage != null)
        {
            RefreshReadReceiptItems(SelectedReadReceiptMessage);
            OnPropertyChanged(nameof(ReadReceiptItems));
        }

        await _logService.WriteAsync("INFO", "CHAT_VM", $"LoadConversationMembersAsync done, conversationId={requestedConversationId}, memberCount={_memberDisplayNames.Count}");
    }

    private void ClearMentionSelection()
    {
        foreach (var target in _mentionTargets)
        {
            target.IsSelected = false;
        }
    }

    private string BuildSendText(string? text)
    {
        var normalizedText = text ?? string.Empty;
        foreach (var target in _mentionTargets.Where(x => x.IsSelected && !string.IsNullOrWhiteSpace(x.DisplayName)))
        {
            normalizedText = normalizedText.Replace("@" + target.DisplayName, string.Empty, StringComparison.Ordinal);
        }

        return string.Join(' ', normalizedText.Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    private ChatSendContent BuildSendContent(string text)
    {
        // Anonymous objects serialize with the lower-case names written here. contentSnapshot
        // holds the full text, while messagePreview is cut to 40 characters.
        var relatedMessage = _replyTargetMessage == null
            ? null
            : new
            {
                relatedMessageId = _replyTargetMessage.MsgId,
                senderUserId = _replyTargetMessage.SenderUserId,
                senderDisplayName = ResolveSenderDisplayName(_replyTargetMessage.SenderUserId),
                contentSnapshot = BuildMessageSnapshotText(_replyTargetMessage),
                messagePreview = BuildSnapshot(BuildMessageSnapshotText(_replyTargetMessage), 40)
            };

        var selectedMentions = _mentionTargets.Where(x => x.IsSelected && !string.IsNullOrWhiteSpace(x.UserId)).ToList();
        // Null when nothing is selected, so BuildRelationFlags then reports no related users.
        // Names in the snapshots are cut to 20 characters.
        var relatedUsers = selectedMentions.Count == 0
            ? null
            : new
            {
                mentionedUserIds = selectedMentions.Select(x => x.UserId).ToArray(),
                userSnapshots = selectedMentions
                    .Select(x => new
                    {
                        userId = x.UserId,
                        displayName = BuildSnapshot(x.DisplayName, 20)
                    })
                    .ToArray()
            };

        return new ChatSendContent(text, relatedMessage, relatedUsers, null);
    }

    /// <summary>
    /// The first character marks related users and the second marks a reply. A reply alone gives
    /// "01", a mention alone gives "10", and both give "11".
    /// </summary>
    private static string BuildRelationFlags(ChatSendContent content)
    {
        var hasRelatedMessage = content.RelatedMessage != null;
        var hasRelatedUsers = content.RelatedUsers != null;
        return (hasRelatedMessage, hasRelatedUsers) switch
        {
            (true, true) => "11",
            (true, false) => "01",
            (false, true) => "10",
            _ => "00"
        };
    }

    /// <summary>
    /// Line breaks become spaces and the ends are trimmed. Text longer than maxLength keeps
    /// maxLength - 1 characters plus "…". For "hello world" with 5, the result is "hell…".
    /// </summary>
    private static string BuildSnapshot(string? text, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        var normalized = text.ReplaceLineEndings(" ").Trim();
        return normalized.Length <= maxLength ? normalized : normalized[..Math.Max(0, maxLength - 1)] + "…";
    }

    /// <summary>
    /// Image and file messages get a fixed label, followed by the resource name, or by Text when
    /// the name is blank. Other messages return Text as it is.
    /// </summary>
    private static string BuildMessageSnapshotText(ChatMessageModel message)
    {
        if (message.IsImageMessage)
        {
            var imageName = string.IsNullOrWhiteSpace(message.ResourceName) ? message.Text : message.ResourceName;
            return string.IsNullOrWhiteSpace(imageName) ? "[图片]" : "[图片] " + imageName;
        }

        if (message.IsFileMessage)
        {
            var fileName = string.IsNullOrWhiteSpace(message.ResourceName) ? message.Text : message.ResourceName;
            return string.IsNullOrWhiteSpace(fileName) ? "[文件]" : "[文件] " + fileName;
        }

        return message.Text;
    }

    /// <summary>
    /// A blank result makes SendChatByWsAsync throw and leaves
    /// RefreshPrivateConversationDeliveryStatesAsync without work.
    /// </summary>
    private string ResolvePrivatePeerUserId()
    {
        if (!string.IsNullOrWhiteSpace(_privatePeerUserId))
        {
            return _privatePeerUserId;
        }

        return _memberUserIds.FirstOrDefault(x => !string.Equals(x, _currentUserId, StringComparison.Ordinal)) ?? string.Empty;
    }

    /// <summary>
    /// Returns empty when the channel store has no entry for this conversation. In that case a
    /// channel send throws.
    /// </summary>
    private string ResolveChannelId()
    {
        var channel = _channelStore.GetByConversationId(ConversationId);
        return channel?.ChannelId ?? string.Empty;
    }

    /// <summary>
    /// Recomputes every item on each pass. IsOutgoing is derived from the sender id, replacing any
    /// earlier value. The log runs before the name is assigned so that it can record the previous
    /// name. Status runs before CanRevoke.
    /// </summary>
    private void ApplyMessagePresentation()
    {
        foreach (var message in _messageStore.Items)
        {
            message.IsOutgoing = string.Equals(message.SenderUserId, _currentUserId, StringComparison.Ordinal);
            var resolvedDisplayName = ResolveSenderDisplayName(message.SenderUserId);
            LogSenderDisplayNameIfChanged(message, resolvedDisplayName);
            message.SenderDisplayName = resolvedDisplayName;
            message.SenderAvatarUrl = ResolveSenderAvatarUrl(message.SenderUserId);
            ApplyRelationPresentation(message);
            ApplyConversationSpecificStatus(message);
            message.CanRevoke = CanRevokeMessage(message);
        }

        RevokeMessageCommand.RaiseCanExecuteChanged();
    }

    private void ApplyRelationPresentation(ChatMessageModel message)
    {
        message.ReplyPreview = BuildReplyPreview(message.RelatedMessage);
        message.MentionPrefixText = BuildMentionPrefix(message.RelatedUsers);
    }

    private static string BuildReplyPreview(JsonElement? relatedMessage)
    {
        // Returns empty for a null relation or one that is not an object.
        if (relatedMessage is not { ValueKind: JsonValueKind.Object } relation)
        {
            return string.Empty;
        }

        var senderDisplayName = ReadString(relation, "senderDisplayName");
        var snapshot = ReadString(relation, "contentSnapshot");
        // When contentSnapshot is missing, a 40-character snapshot of a "content" field is used
        // instead. If both are empty, the message shows no reply preview.
        if (string.IsNullOrWhiteSpace(snapshot))
        {
            snapshot = BuildSnapshot(ReadString(relation, "content"), 40);
        }

        if (string.IsNullOrWhiteSpace(snapshot))
        {
            return string.Empty;
        }

        return string.IsNullOrWhiteSpace(senderDisplayName) ? snapshot : $"{senderDisplayName}: {snapshot}";
    }

    private static string BuildMentionPrefix(JsonElement? relatedUsers)
    {
        // Returns empty unless relatedUsers is an object whose "userSnapshots" is an array.
        if (relatedUsers is not { ValueKind: JsonValueKind.Object } relation)
        {
            return string.Empty;
        }

        if (!relation.TryGetProperty("userSnapshots", out var snapshots)
            || snapshots.ValueKind != JsonValueKind.Array)
        {
            return string.Empty;
        }

        // Takes at most five non-blank names, giving "@A @B". Entries that are not objects are
        // skipped.
        var names = snapshots.EnumerateArray()
            .Where(x => x.ValueKind == JsonValueKind.Object)
            .Select(x => ReadString(x, "displayName"))
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Take(5)
            .ToList();

        return names.Count == 0
            ? string.Empty
            : string.Join(" ", names.Select(x => "@" + x));
    }

    /// <summary>
    /// Returns a string value directly. Other kinds come back as raw JSON text, so the number 42
    /// gives "42", and a missing property gives empty.
    /// </summary>
    private static string ReadString(JsonElement element, string propertyName)
    {
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(propertyName, out var value))
        {
            return string.Empty;
        }

        return value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? string.Empty
            : value.ToString();
    }

    private static string GuessContentType(string fileName)
    {
        // The extension is lower-cased first. Unknown or missing extensions give
        // application/octet-stream, which makes the attachment a FILE.
        var extension = Path.GetExtension(fileName).ToLowerInvariant();
        return extension switch
        {
            ".jpg" or ".jpeg" => "image/jpeg",
            ".png" => "image/png",
            ".gif" => "image/gif",
            ".bmp" => "image/bmp",
            ".webp" => "image/webp",
            ".pdf" => "application/pdf",
            _ => "application/octet-stream"
        };
    }

    private void ApplyConversationSpecificStatus(ChatMessageModel message)
    {
        // A recalled message always shows REVOKED with no receipts, and this check comes before
        // the conversation kind.
        if (message.IsRecalled)
        {
            message.CanViewReadReceipts = false;
            message.ReadSummary = string.Empty;
            message.Status = MessageStatusMapper.Normalize("REVOKED");
        }
        else if (IsPrivateConversation)
        {
            message.CanViewReadReceipts = false;
            message.ReadSummary = string.Empty;
            // In private chats only outgoing messages show a status. Incoming messages show none.
            message.Status = message.IsOutgoing
                ? MessageStatusMapper.Normalize(message.Status)
                : string.Empty;
        }
        else
        {
            // Counts other members, excluding the sender and the current user, whose read seq is
            // at least the message seq. Local echoes with seq 0 are not counted. For seq 20 with A
            // at 25, B at 19 and the current user at 30, the count is 1.
            var readByOthersCount = _memberLastReadSeq.Count(x =>
                message.Seq > 0
                && !string.Equals(x.Key, message.SenderUserId, StringComparison.Ordinal)
                && !string.Equals(x.Key, _currentUserId, StringComparison.Ordinal)
                && x.Value >= message.Seq);
            message.CanViewReadReceipts = (IsGroupConversation || IsChannelConversation) && message.Seq > 0 && readByOthersCount > 0;
            message.ReadSummary = readByOthersCount > 0 ? $"{readByOthersCount} 人已读" : string.Empty;
            // With no readers, the normalized status shows CLIENT_SENDING or FAILED, and every
            // other status shows as DELIVERED. Once anyone has read the message, the read summary
            // replaces the status.
            if (string.IsNullOrWhiteSpace(message.ReadSummary))
            {
                var normalizedStatus = MessageStatusMapper.Normalize(message.Status);
                message.Status = normalizedStatus switch
                {
                    "CLIENT_SENDING" => "CLIENT_SENDING",
                    "FAILED" => "FAILED",
                    _ => "DELIVERED"
                };
            }
            else
            {
                message.Status = string.Empty;
            }
        }
    }

    private void LogSenderDisplayNameIfChanged(ChatMessageModel message, string resolvedDisplayName)
    {
        // Only group and channel messages with an id are logged.
        if (IsPrivateConversation || string.IsNullOrWhiteSpace(message.MsgId))
        {
            return;
        }

        var memberDisplayName = _memberDisplayNames.TryGetValue(message.SenderUserId ?? string.Empty, out var mapped)
            ? mapped
            : string.Empty;
        // This string combines every input that decides the name. When it matches the stored
        // snapshot, the pass writes no log line.
        var snapshot = $"{message.SenderUserId}|{resolvedDisplayName}|{memberDisplayName}|{_currentUserId}|{_currentUsername}";

        if (_messageDisplayNameSnapshots.TryGetValue(message.MsgId, out var previousSnapshot)
            && string.Equals(previousSnapshot, snapshot, StringComparison.Ordinal))
        {
            return;
        }

        _messageDisplayNameSnapshots[message.MsgId] = snapshot;
        // The write is started without awaiting it, because this runs inside a synchronous loop
        // over every message.
        _ = _logService.WriteAsync("INFO", "CHAT_VM", $"Sender display resolved, conversationId={ConversationId}, type={ConversationType}, msgId={message.MsgId}, seq={message.Seq}, senderUserId={message.SenderUserId}, resolvedDisplayName={resolvedDisplayName}, previousDisplayName={message.SenderDisplayName}, memberMappedDisplayName={memberDisplayName}, currentUserId={_currentUserId}, currentUsername={_currentUsername}");
    }

    /// <summary>
    /// Lookup order: blank id gives a fixed placeholder, then the current user's username or a
    /// fixed self label, then the member map, then the friend list, and finally the raw id.
    /// </summary>
    private string ResolveSenderDisplayName(string? senderUserId)
    {
        if (string.IsNullOrWhiteSpace(senderUserId))
        {
            return "未知";
        }

        if (senderUserId == _currentUserId)
        {
            return string.IsNullOrWhiteSpace(_currentUsername) ? "我" : _currentUsername;
        }

        if (_memberDisplayNames.TryGetValue(senderUserId, out var memberDisplayName) && !string.IsNullOrWhiteSpace(memberDisplayName))
        {
            return memberDisplayName;
        }

        var friend = _friendStore.Friends.FirstOrDefault(x => x.UserId == senderUserId);
        if (friend != null && !string.IsNullOrWhiteSpace(friend.DisplayName))
        {
            return friend.DisplayName;
        }

        return senderUserId;
    }

    /// <summary>
    /// The order differs from the name lookup: the friend avatar is tried before the member avatar.
    /// A blank id gives an empty URL.
    /// </summary>
    private string ResolveSenderAvatarUrl(string? senderUserId)
    {
        if (string.IsNullOrWhiteSpace(senderUserId))
        {
            return string.Empty;
        }

        if (senderUserId == _currentUserId)
        {
            return _currentAvatarUrl;
        }

        var friend = _friendStore.Friends.FirstOrDefault(x => x.UserId == senderUserId);
        if (friend != null && !string.IsNullOrWhiteSpace(friend.AvatarUrl))
        {
            return friend.AvatarUrl;
        }

        return _memberAvatarUrls.TryGetValue(senderUserId, out var avatarUrl) ? avatarUrl : string.Empty;
    }

    private bool CanShowReadReceiptsForMessage(ChatMessageModel? message)
    {
        // Only group or channel messages that have a server seq and at least one other reader
        // qualify.
        return message != null
               && (IsGroupConversation || IsChannelConversation)
               && message.Seq > 0
               && message.CanViewReadReceipts;
    }

    private bool CanRevokeMessage(ChatMessageModel? message)
    {
        if (message == null || string.IsNullOrWhiteSpace(message.MsgId))
        {
            return false;
        }

        // Only the user's own messages qualify. System messages and recalled messages are
        // excluded.
        if (!message.IsOutgoing || message.IsSystemMessage || message.IsRecalled)
        {
            return false;
        }

        // Local echoes have seq 0, so they cannot be revoked until the server assigns a seq.
        if (message.Seq <= 0 || message.SentAt == null)
        {
            return false;
        }

        // ToUniversalTime treats an Unspecified kind as local time. A message sent 30 s ago
        // passes, one sent 61 s ago fails, and a SentAt in the future gives a negative elapsed
        // time and fails.
        var elapsed = DateTime.UtcNow - message.SentAt.Value.ToUniversalTime();
        return elapsed >= TimeSpan.Zero && elapsed <= TimeSpan.FromMinutes(MessageRevokeTimeoutMinutes);
    }

    private async Task RefreshPrivateConversationDeliveryStatesAsync()
    {
        if (!IsPrivateConversation)
        {
            return;
        }

        var peerUserId = ResolvePrivatePeerUserId();
        if (string.IsNullOrWhiteSpace(peerUserId))
        {
            OnPropertyChanged(nameof(Messages));
            return;
        }

        // A peer with no entry counts as seq 0, so none of the user's messages are READ.
        _memberLastReadSeq.TryGetValue(peerUserId, out var peerLastReadSeq);

        // Only the user's own synced messages (seq above 0) that are not recalled are touched.
        // With a peer watermark of 8, seq 7 becomes READ. Seq 9, if marked READ earlier, drops
        // back to DELIVERED. Any other status is left alone.
        foreach (var ownMessage in _messageStore.Items.Where(x => x.SenderUserId == _currentUserId && x.Seq > 0))
        {
            if (ownMessage.IsRecalled)
            {
                continue;
            }

            if (peerLastReadSeq >= ownMessage.Seq)
            {
                ownMessage.Status = "READ";
                continue;
            }

            if (MessageStatusMapper.Normalize(ownMessage.Status) == "READ")
            {
                ownMessage.Status = "DELIVERED";
            }
        }

        OnPropertyChanged(nameof(Messages));
    }

    /// <summary>
    /// A null or empty text removes the entry, but whitespace-only text is kept as a draft. A blank
    /// id is ignored.
    /// </summary>
    private void SaveDraft(string? conversationId, string? text)
    {
        if (string.IsNullOrWhiteSpace(conversationId))
        {
            return;
        }

        if (string.IsNullOrEmpty(text))
        {
            _conversationDrafts.Remove(conversationId);
            return;
        }

        _conversationDrafts[conversationId] = text;
    }

    private string GetDraft(string? conversationId)
    {
        if (string.IsNullOrWhiteSpace(conversationId))
        {
            return string.Empty;
        }

        return _conversationDrafts.TryGetValue(conversationId, out var text) ? text : string.Empty;
    }

    /// <summary>
    /// Applies the new state optimistically to this view model and to the conversation list item,
    /// and raises the event, before the HTTP call. A non-OK response sets both back and raises the
    /// event again.
    /// </summary>
    private async Task ToggleHiddenAsync()
    {
        if (string.IsNullOrWhiteSpace(ConversationId)) return;

        try
        {
            var newHidden = !IsHidden;
            IsHidden = newHidden;
            
            var conversation = _conversationStore.Items.FirstOrDefault(x => x.ConversationId == ConversationId);
            if (conversation != null)
            {
                conversation.IsHidden = newHidden;
            }
            ConversationHiddenChanged?.Invoke();

            var response = await _conversationApiClient.SetConversationHiddenAsync(new ConversationSetHiddenRequest
            {
                ConversationId = ConversationId,
                IsHidden = newHidden
            }, _accessToken);

            if (response?.Code != "OK")
            {
                IsHidden = !newHidden;
                if (conversation != null)
                {
                    conversation.IsHidden = !newHidden;
                }
                ConversationHiddenChanged?.Invoke();
            }
        }
        catch (Exception ex)
        {
            // 发生异常也回滚
            IsHidden = !IsHidden;
            // Copies the flipped IsHidden value to the list item so that both show the same state.
            var conversation = _conversationStore.Items.FirstOrDefault(x => x.ConversationId == ConversationId);
            if (conversation != null)
            {
                conversation.IsHidden = IsHidden;
            }
            ConversationHiddenChanged?.Invoke();
            await _logService.WriteAsync("ERROR", "CHAT_VM", "Toggle hidden failed", ex);
        }
    }

    /// <summary>
    /// Ignores other conversations. For the current one it rebinds and re-runs presentation through
    /// RebindCurrentConversationMessages, then scrolls.
    /// </summary>
    private void OnConversationMessagesChanged(string? conversationId)
    {
        if (string.IsNullOrWhiteSpace(conversationId)
            || !string.Equals(conversationId, ConversationId, StringComparison.Ordinal))
        {
            return;
        }

        OnPropertyChanged(nameof(HasMessages));
        RebindCurrentConversationMessages();
        ScrollToLatestRequested?.Invoke();
    }

    /// <summary>
    /// Wire shape of chat content, used for local echoes and for the websocket payload. The reply
    /// and mention parts are anonymous objects, or null.
    /// </summary>
    private sealed record ChatSendContent(
        [property: JsonPropertyName("content")] string Content,
        [property: JsonPropertyName("relatedMessage")] object? RelatedMessage,
        [property: JsonPropertyName("relatedUsers")] object? RelatedUsers,
        [property: JsonPropertyName("resource")] ChatSendResource? Resource);

    /// <summary>
    /// Attachment description under "resource". Type is IMAGE or FILE, and Size is always the
    /// server size or the local length.
    /// </summary>
    private sealed record ChatSendResource(
        [property: JsonPropertyName("type")] string Type,
        [property: JsonPropertyName("url")] string Url,
        [property: JsonPropertyName("name")] string? Name,
        [property: JsonPropertyName("mimeType")] string? MimeType,
        [property: JsonPropertyName("size")] long Size);
}
