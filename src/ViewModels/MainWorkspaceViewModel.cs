/*
 * Runs the main chat workspace: it keeps the bound conversation list, switches among five
 * sections, hosts the chat, friend, group and channel child view models, and handles WebSocket
 * envelopes. ConversationStore and MessageStore hold the data. Most changes to them are followed
 * by RefreshConversationBindings, which rebuilds the observable list and finds the selection again
 * by id. Entering a conversation from the list or from a child view model's event goes through
 * EnterConversationAsync: it unhides the conversation, switches to the conversations section,
 * selects it, switches ChatViewModel, and acknowledges reads for manual selections. Incoming
 * envelopes are dispatched by type to handlers that update previews, unread state, read watermarks
 * and acknowledgements. Settings edits are saved through the two settings services.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using SecurityChat.Client.Contracts.Http;
using SecurityChat.Client.Contracts.Ws;
using SecurityChat.Client.Helpers;
using SecurityChat.Client.Models;
using SecurityChat.Client.Services.Http;
using SecurityChat.Client.Services.Local;
using SecurityChat.Client.Services.Ws;
using SecurityChat.Client.Stores;
using SecurityChat.Client.ViewModels.Channels;
using SecurityChat.Client.ViewModels.Conversations;
using SecurityChat.Client.ViewModels.Friends;
using SecurityChat.Client.ViewModels.Groups;
using SecurityChat.Client.Views;
using SecurityChat.Client.Views.Channels;
using SecurityChat.Client.Views.Friends;
using SecurityChat.Client.Views.Groups;


namespace SecurityChat.Client.ViewModels;

public sealed class MainWorkspaceViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// The collection the UI binds to as Conversations; RefreshConversationBindings clears and
    /// refills this same instance instead of replacing it, so existing bindings keep working.
    /// </summary>
    private readonly ObservableCollection<ConversationListItemModel> _conversations;
    private readonly ConversationStore _conversationStore;
    private readonly ConversationApiClient _conversationApiClient;
    private readonly ChannelStore _channelStore;
    private readonly MessageStore _messageStore;
    private readonly MessageApiClientFactory _messageApiClientFactory;
    private readonly WsClient _wsClient;
    /// <summary>
    /// Taken once from the session at construction and used for every "is this me" test on incoming
    /// envelopes; it is empty when there is no session.
    /// </summary>
    private readonly string _currentUserId;
    private readonly GroupChatViewModel _groupChatViewModel;
    private readonly ChannelChatViewModel _channelChatViewModel;
    private readonly AppSettingsService _appSettingsService;
    private readonly ConnectionSettingsService _connectionSettingsService;
    private readonly AppSettings _appSettings;
    private readonly Func<string, Task> _showFriendDetailWindow;
    private readonly Func<GroupMemberItemModel, Task> _showGroupMemberDetailWindow;
    /// <summary>
    /// Logging is best-effort here: handler failures are written to this log instead of surfacing,
    /// apart from the banner messages set explicitly.
    /// </summary>
    private readonly LogService _logService = new();
    /// <summary>
    /// Backing field that several paths write directly (RefreshConversationBindings,
    /// SelectConversationSilently, SelectExistingConversation) to bypass the SelectedConversation
    /// setter and its equality check.
    /// </summary>
    private ConversationListItemModel? _selectedConversation;
    /// <summary>
    /// Section keys are upper-case literals; the Is*Section properties compare them with ordinal
    /// equality.
    /// </summary>
    private string _selectedSection = "CONVERSATIONS";
    private string _apiBaseUrlText;
    private string _wsBaseUrlText;
    private string _defaultLatitudeText;
    private string _defaultLongitudeText;
    private string _chatLayoutMode;
    private bool _isSplitChatLayoutSelected;
    private bool _isUnifiedChatLayoutSelected;
    private bool _showIds;
    /// <summary>
    /// Holds one of the five cached section views below; CreateSectionView builds each view lazily
    /// once and reuses it afterwards.
    /// </summary>
    private object? _currentSectionView;
    private ConversationSectionView? _conversationSectionView;
    private FriendDirectoryView? _friendDirectoryView;
    private GroupChatView? _groupChatView;
    private ChannelChatView? _channelChatView;
    private WorkspaceSettingsView? _workspaceSettingsView;
    private string _statusBarMessage = string.Empty;
    /// <summary>
    /// Remembers whether the latest conversation switch came from a manual or an automatic
    /// selection; it is written on every switch and only appears in log lines.
    /// </summary>
    private ConversationSelectionOrigin _activeConversationSelectionOrigin = ConversationSelectionOrigin.Auto;

    /// <summary>
    /// Wires the workspace from injected stores and clients. The order matters: settings and layout
    /// values are read first, ChatViewModel is built before any handler that uses it, the child
    /// view models are created after the commands, and socket handlers are attached last. No
    /// conversation is selected at start, so ChatViewModel opens empty.
    /// </summary>
    public MainWorkspaceViewModel(
        AuthStore authStore,
        ConversationStore conversationStore,
        WsConnectionStore wsConnectionStore,
        MessageStore messageStore,
        MessageApiClientFactory messageApiClientFactory,
        FriendStore friendStore,
        FriendApiClient friendApiClient,
        ConversationApiClient conversationApiClient,
        FileApiClient fileApiClient,
        ChannelStore channelStore,
        ChannelApiClient channelApiClient,
        UserApiClient userApiClient,
        Func<string, Task> showFriendDetailWindow,
        Func<GroupMemberItemModel, Task> showGroupMemberDetailWindow,
        AppSettingsService appSettingsService,
        ConnectionSettingsService connectionSettingsService,
        AppSettings appSettings,
        ErrorBannerModel errorBanner,
        WsClient wsClient)
    {
        AuthStore = authStore;
        WsConnectionStore = wsConnectionStore;
        ErrorBanner = errorBanner;
        _conversationStore = conversationStore;
        _conversationApiClient = conversationApiClient;
        _channelStore = channelStore;
        _messageStore = messageStore;
        _messageApiClientFactory = messageApiClientFactory;
        _wsClient = wsClient;
        // With no session this is empty, and an envelope whose senderUserId is missing (also read
        // as empty) then counts as the user's own message in HandleChatReceiveAsync.
        _currentUserId = authStore.CurrentSession?.UserId ?? string.Empty;
        _appSettingsService = appSettingsService;
        _connectionSettingsService = connectionSettingsService;
        _appSettings = appSettings;
        _showFriendDetailWindow = showFriendDetailWindow;
        _showGroupMemberDetailWindow = showGroupMemberDetailWindow;

        var savedConnectionSettings = connectionSettingsService.Load();
        _apiBaseUrlText = savedConnectionSettings.ApiBaseUrl;
        _wsBaseUrlText = savedConnectionSettings.WsBaseUrl;
        // The "0.####" format keeps at most four decimals and drops trailing zeros, for example
        // 31.230456 becomes "31.2305" and 120.0 becomes "120"; SaveLocationSettingsAsync parses it
        // back with the same current culture.
        _defaultLatitudeText = appSettings.DefaultLatitude.ToString("0.####");
        _defaultLongitudeText = appSettings.DefaultLongitude.ToString("0.####");
        // A blank saved layout mode falls back to SPLIT; any other saved value is kept as it is
        // here and normalised only when SetChatLayoutMode runs.
        _chatLayoutMode = string.IsNullOrWhiteSpace(appSettings.ChatLayoutMode) ? "SPLIT" : appSettings.ChatLayoutMode;
        _showIds = appSettings.ShowIds;

        // Seeded from the store's visible items, so the list shows immediately before the first
        // server load.
        _conversations = new ObservableCollection<ConversationListItemModel>(conversationStore.VisibleItems);
        Conversations = _conversations;

        var accessToken = authStore.CurrentSession?.AccessToken ?? string.Empty;
        // Set to null explicitly, so ChatViewModel is constructed with an empty conversation id,
        // type and peer and a placeholder title.
        _selectedConversation = null;

        ChatViewModel = new ChatViewModel(
            messageStore,
            messageApiClientFactory.Create(),
            fileApiClient,
            conversationApiClient,
            conversationStore,
            friendStore,
            channelStore,
            wsClient,
            accessToken,
            authStore.CurrentSession?.UserId ?? string.Empty,
            authStore.CurrentSession?.Username ?? string.Empty,
            authStore.CurrentSession?.AvatarUrl ?? string.Empty,
            _selectedConversation?.ConversationId ?? string.Empty,
            _selectedConversation?.Title ?? "未选择会话",
            _selectedConversation?.Type ?? string.Empty,
            _selectedConversation?.PeerUserId ?? string.Empty);
        // Hiding or unhiding from inside the chat changes which rows are visible, so the list is
        // rebuilt.
        ChatViewModel.ConversationHiddenChanged += () =>
        {
            RefreshConversationBindings();
        };
        // SyncChatLayoutModeSelection writes the radio backing fields directly instead of calling
        // SetChatLayoutMode, so the constructor does not save settings again.
        ChatViewModel.SetChatLayoutMode(_chatLayoutMode);
        SyncChatLayoutModeSelection(_chatLayoutMode);
        ChatViewModel.ShowIds = _showIds;
        ChatViewModel.LocalMessageSent += OnLocalMessageSent;
        // Attachment errors and message-action errors are reported in the same way: in the error
        // banner and in the status bar.
        ChatViewModel.AttachmentErrorOccurred += (message) =>
        {
            ErrorBanner.Message = message;
            ErrorBanner.IsVisible = true;
            StatusBarMessage = message;
        };
        ChatViewModel.MessageActionErrorOccurred += (message) =>
        {
            ErrorBanner.Message = message;
            ErrorBanner.IsVisible = true;
            StatusBarMessage = message;
        };

        // Can execute only while a conversation is selected; the SelectedConversation setter and
        // SelectConversationSilently re-raise CanExecuteChanged when the selection changes.
        SelectConversationCommand = new AsyncRelayCommand<ConversationSelectionOrigin>(SelectConversationAsync, _ => SelectedConversation is not null);
        LogoutCommand = new AsyncRelayCommand(LogoutAsync);
        SwitchAccountCommand = new AsyncRelayCommand(SwitchAccountAsync);
        ShowConversationsCommand = new AsyncRelayCommand(() => SwitchSectionAsync("CONVERSATIONS"));
        ShowFriendsCommand = new AsyncRelayCommand(() => SwitchSectionAsync("FRIENDS"));
        ShowGroupsCommand = new AsyncRelayCommand(() => SwitchSectionAsync("GROUPS"));
        ShowChannelsCommand = new AsyncRelayCommand(() => SwitchSectionAsync("CHANNELS"));
        ShowSettingsCommand = new AsyncRelayCommand(() => SwitchSectionAsync("SETTINGS"));
        // The layout commands do synchronous work and return a completed task to fit
        // AsyncRelayCommand.
        SetSplitChatLayoutCommand = new AsyncRelayCommand(() =>
        {
            SetChatLayoutMode("SPLIT");
            return Task.CompletedTask;
        });
        SetUnifiedChatLayoutCommand = new AsyncRelayCommand(() =>
        {
            SetChatLayoutMode("UNIFIED");
            return Task.CompletedTask;
        });
        SaveServerSettingsCommand = new AsyncRelayCommand(SaveServerSettingsAsync);
        SaveLocationSettingsCommand = new AsyncRelayCommand(SaveLocationSettingsAsync);
        ToggleConversationHiddenCommand = new AsyncRelayCommand<ConversationListItemModel>(ToggleConversationHiddenAsync);

        // Child view models get the access token and user id captured now; they do not read the
        // session again through this class.
        FriendListViewModel = new FriendListViewModel(
            friendStore,
            friendApiClient,
            conversationStore,
            conversationApiClient,
            userApiClient,
            _showFriendDetailWindow,
            accessToken);
        FriendListViewModel.ShowIds = _showIds;
        // A friend's private conversation opens as an automatic selection, so no read
        // acknowledgement is sent on entry.
        FriendListViewModel.PrivateConversationReady += OnPrivateConversationReady;
        FriendListViewModel.FriendDeleted += OnFriendDeleted;
        _groupChatViewModel = new GroupChatViewModel(
            conversationStore,
            conversationApiClient,
            fileApiClient,
            friendStore,
            _showGroupMemberDetailWindow,
            accessToken,
            authStore.CurrentSession?.UserId ?? string.Empty);
        _groupChatViewModel.ShowIds = _showIds;
        // Newly created groups open automatically, while an explicit enter request counts as
        // manual and triggers a read acknowledgement.
        _groupChatViewModel.GroupConversationCreated += OnGroupConversationCreated;
        _groupChatViewModel.GroupConversationEnterRequested += OnGroupConversationEnterRequested;

        _channelChatViewModel = new ChannelChatViewModel(
            channelStore,
            conversationStore,
            channelApiClient,
            conversationApiClient,
            fileApiClient,
            friendStore,
            showGroupMemberDetailWindow,
            appSettings,
            authStore.CurrentSession?.UserId ?? string.Empty,
            accessToken);
        _channelChatViewModel.ShowIds = _showIds;
        _channelChatViewModel.ChannelConversationCreated += OnChannelConversationCreated;
        _channelChatViewModel.ChannelConversationEnterRequested += OnChannelConversationEnterRequested;

        // These two subscriptions are the ones Dispose removes.
        WsConnectionStore.Changed += OnWsConnectionStoreChanged;
        _wsClient.MessageReceived += OnWsMessageReceived;

        // _selectedConversation was just set to null, so this branch does not run at construction.
        if (_selectedConversation is not null)
        {
            _ = InitializeSelectedConversationAsync(_selectedConversation);
        }

        // Starts on the conversations section, whose view uses this view model as its DataContext.
        _currentSectionView = CreateSectionView(_selectedSection);
    }

    public AuthStore AuthStore { get; }
    public WsConnectionStore WsConnectionStore { get; }
    public ErrorBannerModel ErrorBanner { get; }
    public ObservableCollection<ConversationListItemModel> Conversations { get; }
    public ChatViewModel ChatViewModel { get; }
    public FriendListViewModel FriendListViewModel { get; }
    public GroupChatViewModel GroupChatViewModel => _groupChatViewModel;
    public ChannelChatViewModel ChannelChatViewModel => _channelChatViewModel;
    public string DefaultLatitudeText { get => _defaultLatitudeText; set => SetProperty(ref _defaultLatitudeText, value); }
    public string DefaultLongitudeText { get => _defaultLongitudeText; set => SetProperty(ref _defaultLongitudeText, value); }
    /// <summary>
    /// Editing the HTTP address also rewrites the WebSocket address whenever
    /// ConnectionAddressHelper can derive one, so a WebSocket address typed by hand is replaced on
    /// the next HTTP edit.
    /// </summary>
    public string ApiBaseUrlText
    {
        get => _apiBaseUrlText;
        set
        {
            // Nothing is derived when the value is unchanged, because SetProperty returns false.
            if (SetProperty(ref _apiBaseUrlText, value) &&
                ConnectionAddressHelper.TryBuildWsBaseUrlFromApi(value, out var derivedWsBaseUrl))
            {
                _wsBaseUrlText = derivedWsBaseUrl;
                OnPropertyChanged(nameof(WsBaseUrlText));
            }
        }
    }
    public string WsBaseUrlText { get => _wsBaseUrlText; set => SetProperty(ref _wsBaseUrlText, value); }
    /// <summary>
    /// The four derived layout flags are re-raised here; the radio backing fields are updated
    /// separately by SyncChatLayoutModeSelection.
    /// </summary>
    public string ChatLayoutMode
    {
        get => _chatLayoutMode;
        set
        {
            if (SetProperty(ref _chatLayoutMode, value))
            {
                OnPropertyChanged(nameof(IsSplitChatLayout));
                OnPropertyChanged(nameof(IsUnifiedChatLayout));
                OnPropertyChanged(nameof(IsSplitChatLayoutSelected));
                OnPropertyChanged(nameof(IsUnifiedChatLayoutSelected));
            }
        }
    }

    /// <summary>
    /// Changing the setting saves it at once, pushes it to all four child view models and rebuilds
    /// the list so that rows redraw their ids.
    /// </summary>
    public bool ShowIds
    {
        get => _showIds;
        set
        {
            if (SetProperty(ref _showIds, value))
            {
                // The shared AppSettings object is mutated and saved on every real change; setting
                // the same value does nothing, because SetProperty returns false.
                _appSettings.ShowIds = value;
                _appSettingsService.Save(_appSettings);

                FriendListViewModel.ShowIds = value;
                _groupChatViewModel.ShowIds = value;
                _channelChatViewModel.ShowIds = value;
                ChatViewModel.ShowIds = value;
                OnPropertyChanged(nameof(ShouldShowIds));
                OnPropertyChanged(nameof(ShouldHideIds));
                RefreshConversationBindings();
            }
        }
    }

    public bool ShouldShowIds => ShowIds;
    public bool ShouldHideIds => !ShowIds;

    public AsyncRelayCommand<ConversationSelectionOrigin> SelectConversationCommand { get; }
    public AsyncRelayCommand LogoutCommand { get; }
    public AsyncRelayCommand SwitchAccountCommand { get; }
    public AsyncRelayCommand ShowConversationsCommand { get; }
    public AsyncRelayCommand ShowFriendsCommand { get; }
    public AsyncRelayCommand ShowGroupsCommand { get; }
    public AsyncRelayCommand ShowChannelsCommand { get; }
    public AsyncRelayCommand ShowSettingsCommand { get; }
    public AsyncRelayCommand SetSplitChatLayoutCommand { get; }
    public AsyncRelayCommand SetUnifiedChatLayoutCommand { get; }
    public AsyncRelayCommand SaveServerSettingsCommand { get; }
    public AsyncRelayCommand SaveLocationSettingsCommand { get; }
    public AsyncRelayCommand<ConversationListItemModel> ToggleConversationHiddenCommand { get; }

    public event Action? LogoutRequested;
    public event Action? SwitchAccountRequested;
    public event Func<AppSettings, Task>? SettingsChanged;

    /// <summary>
    /// Set by the list binding; choosing an item does not open it by itself, the UI has to run
    /// SelectConversationCommand.
    /// </summary>
    public ConversationListItemModel? SelectedConversation
    {
        get => _selectedConversation;
        set
        {
            if (SetProperty(ref _selectedConversation, value))
            {
                SelectConversationCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// ConnectionStatusText is also re-raised on a section change, so the status line refreshes
    /// whenever the user navigates.
    /// </summary>
    public string SelectedSection
    {
        get => _selectedSection;
        set
        {
            if (SetProperty(ref _selectedSection, value))
            {
                OnPropertyChanged(nameof(IsConversationsSection));
                OnPropertyChanged(nameof(IsFriendsSection));
                OnPropertyChanged(nameof(IsGroupsSection));
                OnPropertyChanged(nameof(IsChannelsSection));
                OnPropertyChanged(nameof(IsSettingsSection));
                OnPropertyChanged(nameof(ConnectionStatusText));
            }
        }
    }

    public bool IsConversationsSection => SelectedSection == "CONVERSATIONS";
    public bool IsFriendsSection => SelectedSection == "FRIENDS";
    public bool IsGroupsSection => SelectedSection == "GROUPS";
    public bool IsChannelsSection => SelectedSection == "CHANNELS";
    public bool IsSettingsSection => SelectedSection == "SETTINGS";

    /// <summary>
    /// The comparison ignores case, so "split" counts as split, and every other value, including
    /// unknown ones, counts as unified.
    /// </summary>
    public bool IsSplitChatLayout => string.Equals(ChatLayoutMode, "SPLIT", StringComparison.OrdinalIgnoreCase);
    public bool IsUnifiedChatLayout => !IsSplitChatLayout;

    /// <summary>
    /// Radio-style binding: only a true value acts. SetChatLayoutMode then resets both backing
    /// fields through SyncChatLayoutModeSelection, so the other radio turns false without running
    /// its setter again.
    /// </summary>
    public bool IsSplitChatLayoutSelected
    {
        get => _isSplitChatLayoutSelected;
        set
        {
            if (SetProperty(ref _isSplitChatLayoutSelected, value) && value)
            {
                SetChatLayoutMode("SPLIT");
            }
        }
    }

    public bool IsUnifiedChatLayoutSelected
    {
        get => _isUnifiedChatLayoutSelected;
        set
        {
            if (SetProperty(ref _isUnifiedChatLayoutSelected, value) && value)
            {
                SetChatLayoutMode("UNIFIED");
            }
        }
    }

    /// <summary>
    /// Only this class sets it, through CreateSectionView, when the section changes or a
    /// conversation is entered.
    /// </summary>
    public object? CurrentSectionView
    {
        get => _currentSectionView;
        private set => SetProperty(ref _currentSectionView, value);
    }
    /// <summary>
    /// Normalises the mode, updates the bound flags, passes it to ChatViewModel and saves settings.
    /// Any input other than "UNIFIED" in any casing becomes SPLIT, for example "unified" gives
    /// UNIFIED, while null or "grid" give SPLIT. It saves even when the mode did not change.
    /// </summary>
    public void SetChatLayoutMode(string mode)
    {
        var normalized = string.Equals(mode, "UNIFIED", StringComparison.OrdinalIgnoreCase) ? "UNIFIED" : "SPLIT";
        ChatLayoutMode = normalized;
        SyncChatLayoutModeSelection(normalized);
        ChatViewModel.SetChatLayoutMode(ChatLayoutMode);
        _appSettings.ChatLayoutMode = ChatLayoutMode;
        _appSettingsService.Save(_appSettings);
    }

    /// <summary>
    /// Writes both backing fields and raises their change events directly, which avoids the setters
    /// that would call SetChatLayoutMode again and loop.
    /// </summary>
    private void SyncChatLayoutModeSelection(string mode)
    {
        var split = string.Equals(mode, "SPLIT", StringComparison.OrdinalIgnoreCase);
        _isSplitChatLayoutSelected = split;
        _isUnifiedChatLayoutSelected = !split;
        OnPropertyChanged(nameof(IsSplitChatLayoutSelected));
        OnPropertyChanged(nameof(IsUnifiedChatLayoutSelected));
    }

    /// <summary>
    /// Read live from WsConnectionStore; the change event is raised from OnWsConnectionStoreChanged
    /// and from the SelectedSection setter.
    /// </summary>
    public string ConnectionStatusText => WsConnectionStore.ConnectionStateText;
    public string StatusBarMessage { get => _statusBarMessage; private set => SetProperty(ref _statusBarMessage, value); }

    /// <summary>
    /// Command body: opens the conversation currently selected in the list, using the origin the
    /// command parameter carries.
    /// </summary>
    private async Task SelectConversationAsync(ConversationSelectionOrigin selectionOrigin)
    {
        if (SelectedConversation is null)
        {
            return;
        }

        await EnterConversationAsync(SelectedConversation, selectionOrigin);
    }

    /// <summary>
    /// The single path for opening a conversation. It records the origin and makes sure the store
    /// has the item. If the item is hidden, it is unhidden locally and on the server, and the local
    /// change is reverted when the call throws. It then rebuilds the list, shows the conversations
    /// section, selects the matching bound instance, switches the chat, refreshes the row preview
    /// from cached messages, and sends a read acknowledgement for manual entries only.
    /// </summary>
    private async Task EnterConversationAsync(ConversationListItemModel conversation, ConversationSelectionOrigin selectionOrigin)
    {
        // Nothing happens for a null item or a blank id, so the origin and section stay as they
        // were.
        if (conversation is null || string.IsNullOrWhiteSpace(conversation.ConversationId))
        {
            return;
        }

        _activeConversationSelectionOrigin = selectionOrigin;

        // Upserts the incoming item without reordering, so that the store lookup on the next line
        // can find it even if it came from another view model.
        EnsureConversationPresent(conversation);
        var storeConversation = _conversationStore.Items.FirstOrDefault(x => x.ConversationId == conversation.ConversationId);
        // Entering a hidden conversation unhides it. The local flags flip before the request, so
        // the list shows the row at once.
        if (storeConversation is not null && storeConversation.IsHidden)
        {
            storeConversation.IsHidden = false;
            conversation.IsHidden = false;
            try
            {
                var accessToken = AuthStore.CurrentSession?.AccessToken ?? string.Empty;
                await _conversationApiClient.SetConversationHiddenAsync(
                    new ConversationSetHiddenRequest
                    {
                        ConversationId = conversation.ConversationId,
                        IsHidden = false
                    },
                    accessToken);
            }
            catch (Exception ex)
            {
                await _logService.WriteAsync("ERROR", "MAIN_VM", "Auto unhide conversation failed", ex);
                // A failed unhide restores the hidden flag on both the store item and the passed
                // item.
                storeConversation.IsHidden = true;
                conversation.IsHidden = true;
            }
        }
        RefreshConversationBindings();

        SelectedSection = "CONVERSATIONS";
        CurrentSectionView = CreateSectionView("CONVERSATIONS");
        // Prefers the instance in the bound list, then the store instance, then the passed object,
        // so the selection matches an object the list view actually contains when one exists.
        var targetConversation = _conversations.FirstOrDefault(x => x.ConversationId == conversation.ConversationId)
            ?? _conversationStore.Items.FirstOrDefault(x => x.ConversationId == conversation.ConversationId)
            ?? conversation;
        SelectConversationSilently(targetConversation);
        // The chat switch happens before the preview refresh, so the preview reflects whatever
        // messages the switch placed in MessageStore.
        await ChatViewModel.SwitchConversationAsync(targetConversation, selectionOrigin);
        RefreshConversationPreviewFor(targetConversation.ConversationId);
        // Automatic entries, such as new groups and friend conversations, leave unread state
        // untouched; only manual entries acknowledge up to the highest cached sequence.
        if (selectionOrigin == ConversationSelectionOrigin.Manual)
        {
            await SyncReadForConversationAsync(targetConversation.ConversationId);
        }
    }

    /// <summary>
    /// Shows the requested section and reloads its data: the conversation list is reloaded and
    /// awaited, friends and groups run their refresh commands without waiting, and channels and
    /// settings load nothing.
    /// </summary>
    private async Task SwitchSectionAsync(string section)
    {
        SelectedSection = section;
        CurrentSectionView = CreateSectionView(section);
        if (string.Equals(section, "CONVERSATIONS", StringComparison.OrdinalIgnoreCase))
        {
            await RefreshConversationListAsync();
        }
        else if (string.Equals(section, "FRIENDS", StringComparison.OrdinalIgnoreCase))
        {
            // Execute is called only when CanExecute allows it, so a refresh already running is
            // not started again.
            if (FriendListViewModel.RefreshFriendsCommand.CanExecute(null))
            {
                FriendListViewModel.RefreshFriendsCommand.Execute(null);
            }
        }
        else if (string.Equals(section, "GROUPS", StringComparison.OrdinalIgnoreCase))
        {
            if (GroupChatViewModel.RefreshGroupsCommand.CanExecute(null))
            {
                GroupChatViewModel.RefreshGroupsCommand.Execute(null);
            }
        }
    }

    /// <summary>
    /// Returns the cached view for a section, creating it on first use, and sets its DataContext
    /// each time. Keys match case-insensitively, and any unrecognised key gets the settings view.
    /// </summary>
    private object CreateSectionView(string section)
    {
        if (string.Equals(section, "CONVERSATIONS", StringComparison.OrdinalIgnoreCase))
        {
            // The conversations view binds to this class rather than to ChatViewModel, because it
            // needs both the list and the chat.
            _conversationSectionView ??= new ConversationSectionView();
            _conversationSectionView.DataContext = this;
            return _conversationSectionView;
        }

        if (string.Equals(section, "FRIENDS", StringComparison.OrdinalIgnoreCase))
        {
            _friendDirectoryView ??= new FriendDirectoryView();
            _friendDirectoryView.DataContext = FriendListViewModel;
            return _friendDirectoryView;
        }

        if (string.Equals(section, "GROUPS", StringComparison.OrdinalIgnoreCase))
        {
            _groupChatView ??= new GroupChatView();
            _groupChatView.DataContext = GroupChatViewModel;
            return _groupChatView;
        }

        if (string.Equals(section, "CHANNELS", StringComparison.OrdinalIgnoreCase))
        {
            _channelChatView ??= new ChannelChatView();
            _channelChatView.DataContext = ChannelChatViewModel;
            return _channelChatView;
        }

        _workspaceSettingsView ??= new WorkspaceSettingsView();
        _workspaceSettingsView.DataContext = this;
        return _workspaceSettingsView;
    }

    /// <summary>
    /// Fire-and-forget: the discarded task means the friend event handler does not wait for the
    /// conversation to open.
    /// </summary>
    private void OnPrivateConversationReady(ConversationListItemModel conversation)
    {
        _ = EnterConversationAsync(conversation, ConversationSelectionOrigin.Auto);
    }

    /// <summary>
    /// Removes every conversation tied to that peer id from the store and rebuilds the list; an
    /// open chat is not closed here.
    /// </summary>
    private void OnFriendDeleted(string peerUserId)
    {
        _conversationStore.RemoveByPeerUserId(peerUserId);
        RefreshConversationBindings();
    }

    /// <summary>
    /// Writes to the store twice: first an upsert without reordering, then AddOrUpdate. The list is
    /// rebuilt after each, and the conversation is then opened as an automatic selection.
    /// </summary>
    private void OnGroupConversationCreated(ConversationListItemModel conversation)
    {
        EnsureConversationPresent(conversation);
        UpsertConversation(conversation);
        _ = EnterConversationAsync(conversation, ConversationSelectionOrigin.Auto);
    }

    private void OnGroupConversationEnterRequested(ConversationListItemModel conversation)
    {
        _ = EnterConversationAsync(conversation, ConversationSelectionOrigin.Manual);
    }

    /// <summary>
    /// Same sequence as for a new group: upsert, AddOrUpdate, then open the conversation as an
    /// automatic selection.
    /// </summary>
    private void OnChannelConversationCreated(ConversationListItemModel conversation)
    {
        EnsureConversationPresent(conversation);
        UpsertConversation(conversation);
        _ = EnterConversationAsync(conversation, ConversationSelectionOrigin.Auto);
    }

    private void OnChannelConversationEnterRequested(ConversationListItemModel conversation)
    {
        _ = EnterConversationAsync(conversation, ConversationSelectionOrigin.Manual);
    }

    /// <summary>
    /// Updates the row preview for a message this client just sent. The last argument is false;
    /// HandleChatReceiveAsync passes true only for messages from others in a conversation that is
    /// not open, so here unread state stays unchanged.
    /// </summary>
    private void OnLocalMessageSent(string conversationId, string text, DateTime? sentAt)
    {
        if (string.IsNullOrWhiteSpace(conversationId))
        {
            return;
        }

        _conversationStore.UpdateLastMessage(conversationId, text, sentAt, false);
        RefreshConversationBindings();
    }

    /// <summary>
    /// Selects the store instance with that id and raises the change directly. An unknown id or a
    /// blank one leaves the selection unchanged.
    /// </summary>
    private void SelectExistingConversation(string conversationId)
    {
        if (string.IsNullOrWhiteSpace(conversationId))
        {
            return;
        }

        var existing = _conversationStore.Items.FirstOrDefault(x => x.ConversationId == conversationId);
        if (existing is not null)
        {
            _selectedConversation = existing;
            OnPropertyChanged(nameof(SelectedConversation));
        }
    }

    /// <summary>
    /// Dispatches socket envelopes by type. It is async void because it handles an event, so the
    /// try/catch keeps handler exceptions from escaping to the synchronisation context and logs
    /// them instead. Types not listed are logged on arrival and otherwise ignored.
    /// </summary>
    private async void OnWsMessageReceived(WsEnvelope envelope)
    {
        try
        {
            await _logService.WriteAsync("INFO", "WS_VM", $"Envelope received, type={envelope.Type}, msgId={envelope.MsgId}, seq={envelope.Seq}");
            switch (envelope.Type)
            {
                case "chat.receive":
                    await HandleChatReceiveAsync(envelope);
                    break;
                case "chat.sent":
                    HandleChatSent(envelope);
                    break;
                case "chat.read":
                    await HandleChatReadAsync(envelope);
                    break;
                case "chat.read.batch":
                    await HandleChatReadBatchAsync(envelope);
                    break;
                case "system.error":
                    HandleSystemError(envelope);
                    break;
                case "auth.ok":
                    await _logService.WriteAsync("INFO", "WS_VM", $"auth.ok received, msgId={envelope.MsgId}, seq={envelope.Seq}");
                    break;
                case "ack.ok":
                    await _logService.WriteAsync("INFO", "WS_VM", $"ack.ok received, msgId={envelope.MsgId}, seq={envelope.Seq}");
                    break;
            }
        }
        catch (Exception ex)
        {
            await _logService.WriteAsync("ERROR", "WS_VM", $"Handle envelope failed, type={envelope.Type}", ex);
        }
    }

    /// <summary>
    /// Turns a server error envelope into a user message. Code, message and clientMsgId are read
    /// only from an object payload, and missing fields keep their defaults. A present clientMsgId
    /// lets ChatViewModel mark that pending send as rejected, and the banner is shown in every
    /// case.
    /// </summary>
    private void HandleSystemError(WsEnvelope envelope)
    {
        string code = string.Empty;
        string message = "发送失败，请稍后重试。";
        string clientMsgId = string.Empty;

        if (envelope.Payload.ValueKind == JsonValueKind.Object)
        {
            if (WsPayloadReader.TryGetString(envelope.Payload, "code", out var parsedCode))
            {
                code = parsedCode;
            }

            if (WsPayloadReader.TryGetString(envelope.Payload, "message", out var parsedMessage))
            {
                message = parsedMessage;
            }

            if (WsPayloadReader.TryGetString(envelope.Payload, "clientMsgId", out var parsedClientMsgId))
            {
                clientMsgId = parsedClientMsgId;
            }
        }

        // The server's message text is used only for keyword matching inside TranslateSystemError;
        // the user sees one of its fixed strings.
        var friendlyMessage = TranslateSystemError(code, message);

        if (!string.IsNullOrWhiteSpace(clientMsgId))
        {
            ChatViewModel.HandleSendRejected(clientMsgId, friendlyMessage);
        }

        ErrorBanner.Message = friendlyMessage;
        ErrorBanner.IsVisible = true;
    }

    /// <summary>
    /// Handles an incoming chat message. It resolves the conversation, handles message recalls
    /// separately, updates the row preview and unread state, refreshes the open chat, sends a
    /// delivered acknowledgement for private messages from others, and, when the conversation is
    /// open, acknowledges reads after a short delay.
    /// </summary>
    private async Task HandleChatReceiveAsync(WsEnvelope envelope)
    {
        // Channel envelopes may carry only channelId; a channel missing from ChannelStore yields
        // an empty id and the message is logged and dropped.
        var conversationId = ResolveEnvelopeConversationId(envelope.Payload);
        if (string.IsNullOrWhiteSpace(conversationId))
        {
            await _logService.WriteAsync("WARN", "WS_VM", "chat.receive ignored because conversationId missing");
            return;
        }

        var text = WsPayloadReader.GetContentText(envelope.Payload);
        var sentAt = WsPayloadReader.TryGetDateTime(envelope.Payload, "sentAt");
        var senderUserId = WsPayloadReader.TryGetString(envelope.Payload, "senderUserId", out var parsedSenderUserId) ? parsedSenderUserId : string.Empty;
        var messageType = WsPayloadReader.TryGetString(envelope.Payload, "messageType", out var parsedMessageType) ? parsedMessageType : string.Empty;
        var activeConversationId = ChatViewModel.ConversationId;
        var isCurrentConversation = string.Equals(activeConversationId, conversationId, StringComparison.Ordinal);
        // For example, if senderUserId and the current user are both "42", the message counts as
        // own: no unread increment, no delivered acknowledgement and no read acknowledgement.
        var isOwnMessage = string.Equals(senderUserId, _currentUserId, StringComparison.Ordinal);
        var currentItemsBefore = _messageStore.Items.Count;

        await _logService.WriteAsync(
            "INFO",
            "WS_VM",
            $"chat.receive conversationId={conversationId}, senderUserId={senderUserId}, selectedConversationId={SelectedConversation?.ConversationId}, activeConversationId={activeConversationId}, isCurrentConversation={isCurrentConversation}, isOwnMessage={isOwnMessage}, currentItemsBefore={currentItemsBefore}, currentStoreConversationId={_messageStore.CurrentConversationId}");

        // System messages never update the preview text. Only a MESSAGE_REVOKED event changes
        // anything, and other system events are dropped after the log line.
        if (string.Equals(messageType, "SYSTEM", StringComparison.OrdinalIgnoreCase))
        {
            if (await TryHandleSystemRecalledMessageAsync(envelope.Payload, conversationId, senderUserId, sentAt))
            {
                RefreshConversationBindings();
            }

            return;
        }

        // Unread is raised only when the message is from someone else and its conversation is not
        // the open one; an open conversation is acknowledged below instead.
        _conversationStore.UpdateLastMessage(conversationId, text, sentAt, !isCurrentConversation && !isOwnMessage);

        // The ChatViewModel property change is raised as well, so views bound through it
        // re-evaluate the chat.
        if (isCurrentConversation)
        {
            ChatViewModel.RefreshMessagePresentation();
            OnPropertyChanged(nameof(ChatViewModel));
            RefreshConversationBindings();

            await _logService.WriteAsync(
                "INFO",
                "WS_VM",
                $"chat.receive rebound current conversation, itemsAfterRebind={_messageStore.Items.Count}, conversationId={conversationId}");
        }
        else
        {
            RefreshConversationBindings();
        }

        var conversationType = ResolveEnvelopeConversationType(envelope.Payload);
        var messageSenderUserId = WsPayloadReader.TryGetString(envelope.Payload, "senderUserId", out var tmpSenderUserId) ? tmpSenderUserId : string.Empty;
        // Delivered acknowledgements go out only for PRIVATE conversations, only when the envelope
        // has a MsgId, and never for the user's own messages; group and channel messages are not
        // acknowledged here.
        if (!string.IsNullOrWhiteSpace(envelope.MsgId) &&
            string.Equals(conversationType, "PRIVATE", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(messageSenderUserId, _currentUserId, StringComparison.Ordinal))
        {
            await _wsClient.SendAckDeliveredAsync(envelope.MsgId, conversationType);
        }

        if (isCurrentConversation)
        {
            // Waits 50 ms before computing the highest cached sequence for the read
            // acknowledgement.
            await Task.Delay(50);

            await _logService.WriteAsync(
                "INFO",
                "WS_VM",
                $"chat.receive read-decision conversationId={conversationId}, selectionOrigin={_activeConversationSelectionOrigin}, isOwnMessage={isOwnMessage}");
            // Own messages in the open chat are not acknowledged as read; messages from others are
            // acknowledged up to the highest positive cached sequence.
            if (!isOwnMessage)
            {
                await SyncReadForConversationAsync(conversationId);
            }

            ChatViewModel.RefreshMessagePresentation();

            await _logService.WriteAsync(
                "INFO",
                "WS_VM",
                $"chat.receive post-read refresh done, itemsAfterRefresh={_messageStore.Items.Count}, lastSeq={_messageStore.GetLastSeq(conversationId)}");
        }
    }

    /// <summary>
    /// Applies a recall carried as a system message. It returns false, so the caller changes
    /// nothing, unless the payload is a MESSAGE_REVOKED event with a non-blank msgId. Expected
    /// shape: {"content":{"eventType":"MESSAGE_REVOKED","eventPayload":{"msgId":"m1"}}}. The
    /// recalled message is stamped with the sender's display name and the envelope time, or the
    /// current UTC time when sentAt is missing.
    /// </summary>
    private async Task<bool> TryHandleSystemRecalledMessageAsync(JsonElement payload, string conversationId, string senderUserId, DateTime? sentAt)
    {
        if (!TryReadSystemEvent(payload, out var eventType, out var eventPayload) ||
            !string.Equals(eventType, "MESSAGE_REVOKED", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (!TryReadString(eventPayload, "msgId", out var recalledMsgId) || string.IsNullOrWhiteSpace(recalledMsgId))
        {
            return false;
        }

        // The display name is resolved through ChatViewModel, so it follows the names known to the
        // chat currently loaded.
        var recalledNickname = ChatViewModel.ResolveDisplayNameForUser(senderUserId);
        var recalledAt = sentAt ?? DateTime.UtcNow;
        _messageStore.UpdateMessageRecalled(recalledMsgId, senderUserId, recalledNickname, recalledAt);
        // The preview refresh reloads the row text from the updated cache, so the list stops
        // showing the recalled text.
        RefreshConversationPreviewFor(conversationId);
        if (string.Equals(ChatViewModel.ConversationId, conversationId, StringComparison.Ordinal))
        {
            ChatViewModel.RefreshMessagePresentation();
            OnPropertyChanged(nameof(ChatViewModel));
        }

        return true;
    }

    /// <summary>
    /// Reads content.eventType as a string and content.eventPayload as an object. eventType can be
    /// filled in even when the method returns false because eventPayload is missing or not an
    /// object.
    /// </summary>
    private static bool TryReadSystemEvent(JsonElement payload, out string eventType, out JsonElement eventPayload)
    {
        eventType = string.Empty;
        eventPayload = default;

        if (payload.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        if (!payload.TryGetProperty("content", out var content) || content.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        if (!content.TryGetProperty("eventType", out var typeElement) || typeElement.ValueKind != JsonValueKind.String)
        {
            return false;
        }

        eventType = typeElement.GetString() ?? string.Empty;
        if (!content.TryGetProperty("eventPayload", out eventPayload) || eventPayload.ValueKind != JsonValueKind.Object)
        {
            eventPayload = default;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Returns false for a missing, non-string or whitespace value; for "  " the out value is still
    /// "  ", but the result is false.
    /// </summary>
    private static bool TryReadString(JsonElement payload, string propertyName, out string value)
    {
        value = string.Empty;
        if (payload.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        if (!payload.TryGetProperty(propertyName, out var element) || element.ValueKind != JsonValueKind.String)
        {
            return false;
        }

        value = element.GetString() ?? string.Empty;
        return !string.IsNullOrWhiteSpace(value);
    }

    /// <summary>
    /// Applies a single read receipt. A positive lastReadSeq updates message read state, but only
    /// an open PRIVATE chat also gets its message statuses set to read. The conversation's unread
    /// state is cleared only when the reader is the current user. The open chat gets the member
    /// watermark and a read-state refresh even when lastReadSeq is 0.
    /// </summary>
    private async Task HandleChatReadAsync(WsEnvelope envelope)
    {
        // conversationId is read as a string here, while the batch handler reads it as a number.
        if (!WsPayloadReader.TryGetString(envelope.Payload, "conversationId", out var conversationId))
        {
            return;
        }

        var lastReadSeq = WsPayloadReader.TryGetLong(envelope.Payload, "lastReadSeq", out var parsedLastReadSeq) ? parsedLastReadSeq : 0;
        var readerUserId = WsPayloadReader.TryGetString(envelope.Payload, "readerUserId", out var parsedReaderUserId) ? parsedReaderUserId : string.Empty;
        if (lastReadSeq > 0)
        {
            // Message statuses switch to read only for the open private chat; for other
            // conversations the store records just the sequence.
            var shouldMarkMessageStatusAsRead =
                string.Equals(ChatViewModel.ConversationType, "PRIVATE", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(ChatViewModel.ConversationId, conversationId, StringComparison.Ordinal);
            _messageStore.MarkConversationRead(conversationId, lastReadSeq, shouldMarkMessageStatusAsRead);
        }

        if (string.Equals(readerUserId, _currentUserId, StringComparison.Ordinal))
        {
            _conversationStore.MarkRead(conversationId);
        }

        if (string.Equals(ChatViewModel.ConversationId, conversationId, StringComparison.Ordinal))
        {
            ChatViewModel.ApplyMemberReadWatermark(readerUserId, lastReadSeq);
            await ChatViewModel.RefreshReadStateAsync(conversationId, lastReadSeq);
        }

        RefreshConversationBindings();
    }

    /// <summary>
    /// Applies a batch of read changes for one conversation. The ids arrive as numbers and are
    /// turned into strings to match local ids. For example, changes
    /// [{readerUserId:7,lastReadSeq:12},{readerUserId:9,lastReadSeq:15}] with current user "9" give
    /// max 15; unread is cleared and, if the chat is open, reader 7 gets watermark 12.
    /// </summary>
    private async Task HandleChatReadBatchAsync(WsEnvelope envelope)
    {
        if (!WsPayloadReader.TryGetLong(envelope.Payload, "conversationId", out var conversationIdValue))
        {
            return;
        }

        // The default ToString of the long is used, so 1001 becomes "1001" and is compared
        // ordinally with the open chat's id.
        var conversationId = conversationIdValue.ToString();
        var maxLastReadSeq = 0L;
        var currentUserRead = false;

        if (envelope.Payload.ValueKind == JsonValueKind.Object &&
            envelope.Payload.TryGetProperty("changes", out var changes) &&
            changes.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in changes.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                // A change without lastReadSeq counts as 0 and does not raise the maximum.
                var lastReadSeq = WsPayloadReader.TryGetLong(item, "lastReadSeq", out var parsedLastReadSeq) ? parsedLastReadSeq : 0;
                if (lastReadSeq > maxLastReadSeq)
                {
                    maxLastReadSeq = lastReadSeq;
                }

                if (WsPayloadReader.TryGetLong(item, "readerUserId", out var readerUserId) &&
                    string.Equals(readerUserId.ToString(), _currentUserId, StringComparison.Ordinal))
                {
                    currentUserRead = true;
                }

                // Member watermarks are applied for every reader except the current user, and only
                // when this conversation is the one open.
                if (WsPayloadReader.TryGetLong(item, "readerUserId", out var memberReaderUserId) &&
                    !string.Equals(memberReaderUserId.ToString(), _currentUserId, StringComparison.Ordinal) &&
                    string.Equals(ChatViewModel.ConversationId, conversationId, StringComparison.Ordinal))
                {
                    ChatViewModel.ApplyMemberReadWatermark(memberReaderUserId.ToString(), lastReadSeq);
                }
            }
        }

        // One store update with the largest sequence in the batch replaces a separate update for
        // each change.
        if (maxLastReadSeq > 0)
        {
            var shouldMarkMessageStatusAsRead =
                string.Equals(ChatViewModel.ConversationType, "PRIVATE", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(ChatViewModel.ConversationId, conversationId, StringComparison.Ordinal);
            _messageStore.MarkConversationRead(conversationId, maxLastReadSeq, shouldMarkMessageStatusAsRead);
        }

        if (currentUserRead)
        {
            _conversationStore.MarkRead(conversationId);
        }

        // The read-state refresh runs for the open chat even when no change carried a positive
        // sequence.
        if (string.Equals(ChatViewModel.ConversationId, conversationId, StringComparison.Ordinal))
        {
            await ChatViewModel.RefreshReadStateAsync(conversationId, maxLastReadSeq);
        }

        RefreshConversationBindings();
    }

    /// <summary>
    /// Confirms a message this client sent. If the envelope lacks a conversation id, it is found
    /// from clientMsgId in the message cache. The preview is updated without marking unread, and
    /// only when there is text or a timestamp. For a PRIVATE conversation with no peer yet, the
    /// peer id is filled in from the envelope.
    /// </summary>
    private void HandleChatSent(WsEnvelope envelope)
    {
        var conversationId = ResolveEnvelopeConversationId(envelope.Payload);
        // The clientMsgId lookup is tried only when no conversation id could be resolved from
        // conversationId or channelId.
        if (string.IsNullOrWhiteSpace(conversationId) &&
            WsPayloadReader.TryGetString(envelope.Payload, "clientMsgId", out var clientMsgId))
        {
            conversationId = _messageStore.GetConversationIdByMessageId(clientMsgId);
        }

        if (string.IsNullOrWhiteSpace(conversationId))
        {
            return;
        }

        var text = WsPayloadReader.GetContentText(envelope.Payload);
        var sentAt = WsPayloadReader.TryGetDateTime(envelope.Payload, "sentAt");
        if (!string.IsNullOrWhiteSpace(text) || sentAt.HasValue)
        {
            _conversationStore.UpdateLastMessage(conversationId, text, sentAt, false);
            RefreshConversationBindings();
        }

        var conversation = _conversationStore.Items.FirstOrDefault(x => x.ConversationId == conversationId);
        if (conversation is not null && string.Equals(conversation.Type, "PRIVATE", StringComparison.OrdinalIgnoreCase))
        {
            conversation.PeerUserId = ResolvePrivatePeerUserId(envelope.Payload, conversation);
        }
    }

    /// <summary>
    /// Acknowledges reads up to the highest positive Seq cached for the conversation. For example,
    /// cached seqs 3, 0 and 7 give 7; if there are none, the result is 0 and nothing is sent. The
    /// type sent is the open chat's type, and afterwards the conversation is marked read locally
    /// without rebuilding the list.
    /// </summary>
    private async Task SyncReadForConversationAsync(string conversationId)
    {
        if (string.IsNullOrWhiteSpace(conversationId))
        {
            return;
        }

        var lastSeq = _messageStore.Items
            .Where(x => string.Equals(x.ConversationId, conversationId, StringComparison.Ordinal) && x.Seq > 0)
            .Select(x => x.Seq)
            .DefaultIfEmpty(0)
            .Max();

        if (lastSeq <= 0)
        {
            return;
        }

        await _logService.WriteAsync(
            "INFO",
            "MAIN_VM",
            $"SyncReadForConversationAsync send ack.read, conversationId={conversationId}, lastSeq={lastSeq}, conversationType={ChatViewModel.ConversationType}, activeSelectionOrigin={_activeConversationSelectionOrigin}");

        await _wsClient.SendAckReadAsync(conversationId, lastSeq, ChatViewModel.ConversationType);
        _conversationStore.MarkRead(conversationId);
    }

    /// <summary>
    /// Adds or updates through AddOrUpdate, unlike EnsureConversationPresent, which uses
    /// UpsertWithoutReorder, and then rebuilds the list.
    /// </summary>
    private void UpsertConversation(ConversationListItemModel conversation)
    {
        _conversationStore.AddOrUpdate(conversation);
        RefreshConversationBindings();
    }

    /// <summary>
    /// Fire-and-forget start-up switch as an automatic selection; every exception is swallowed, so
    /// a failed load leaves the chat empty without a banner.
    /// </summary>
    private async Task InitializeSelectedConversationAsync(ConversationListItemModel conversation)
    {
        try
        {
            _activeConversationSelectionOrigin = ConversationSelectionOrigin.Auto;
            await ChatViewModel.SwitchConversationAsync(conversation, ConversationSelectionOrigin.Auto);
            RefreshConversationPreviewFor(conversation.ConversationId);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Rebuilds the bound list from the store's visible items and finds the selection again by id.
    /// If the selected conversation is no longer visible, the selection becomes null. Both change
    /// events are raised without going through the setter, so the select command's CanExecute is
    /// not re-raised here.
    /// </summary>
    private void RefreshConversationBindings()
    {
        // The id is captured before Clear, because the old object may not be the one the rebuilt
        // list holds.
        var selectedConversationId = _selectedConversation?.ConversationId;

        // 强制触发列表刷新，保证界面实例替换后也能重新绑定会话列表。
        _conversations.Clear();
        foreach (var item in _conversationStore.VisibleItems)
        {
            _conversations.Add(item);
        }

        if (!string.IsNullOrWhiteSpace(selectedConversationId))
        {
            _selectedConversation = _conversations.FirstOrDefault(x => x.ConversationId == selectedConversationId);
        }

        OnPropertyChanged(nameof(Conversations));
        OnPropertyChanged(nameof(SelectedConversation));
    }

    /// <summary>
    /// Sets the selection and raises its change even when the object is unchanged, then refreshes
    /// the select command's enabled state.
    /// </summary>
    private void SelectConversationSilently(ConversationListItemModel conversation)
    {
        _selectedConversation = conversation;
        OnPropertyChanged(nameof(SelectedConversation));
        SelectConversationCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// The status bar text is re-raised with the connection text, so both refresh when the socket
    /// state changes.
    /// </summary>
    private void OnWsConnectionStoreChanged()
    {
        OnPropertyChanged(nameof(ConnectionStatusText));
        OnPropertyChanged(nameof(StatusBarMessage));
    }
    /// <summary>
    /// Reloads the first page from the server and refills every row's preview from cached messages.
    /// Each preview refresh also rebuilds the list, and the final rebuild covers rows without
    /// cached messages. A missing token returns at once, and failures are only logged.
    /// </summary>
    public async Task RefreshConversationListAsync()
    {
        try
        {
            var accessToken = AuthStore.CurrentSession?.AccessToken;
            if (string.IsNullOrWhiteSpace(accessToken))
            {
                return;
            }

            await _conversationStore.LoadAsync(
                _conversationApiClient,
                accessToken,
                AuthStore.CurrentSession?.UserId ?? string.Empty);

            // The server sends no preview, so each row's preview comes back from the message cache.
            foreach (var conversation in _conversationStore.Items)
            {
                RefreshConversationPreviewFor(conversation.ConversationId);
            }

            RefreshConversationBindings();
        }
        catch (Exception ex)
        {
            await _logService.WriteAsync("ERROR", "MAIN_VM", "Refresh conversation list failed", ex);
        }
    }

    /// <summary>
    /// Appends the next server page and rebuilds the list; unlike the full reload it does not
    /// refresh previews. A missing token returns at once, and failures are only logged.
    /// </summary>
    public async Task LoadNextConversationPageAsync()
    {
        try
        {
            var accessToken = AuthStore.CurrentSession?.AccessToken;
            if (string.IsNullOrWhiteSpace(accessToken))
            {
                return;
            }

            await _conversationStore.LoadNextPageAsync(
                _conversationApiClient,
                accessToken,
                AuthStore.CurrentSession?.UserId ?? string.Empty);

            RefreshConversationBindings();
        }
        catch (Exception ex)
        {
            await _logService.WriteAsync("ERROR", "MAIN_VM", "Load next conversation page failed", ex);
        }
    }

    /// <summary>
    /// Pulls any messages missing since the last sync for each conversation, optionally after a
    /// fresh server load. There is no try/catch, so failures reach the caller. After the pulls the
    /// list is rebuilt and the open chat is refreshed.
    /// </summary>
    public async Task SyncAllConversationDifferencesAsync(bool skipLoadAsync = false)
    {
        var accessToken = AuthStore.CurrentSession?.AccessToken;
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            return;
        }

        if (!skipLoadAsync)
        {
            await _conversationStore.LoadAsync(
                _conversationApiClient,
                accessToken,
                AuthStore.CurrentSession?.UserId ?? string.Empty);
        }

        // The synced sequences are snapshotted before any pull, so pulls during the loop do not
        // affect later comparisons. ToDictionary throws if two items share a ConversationId.
        var syncedSeqSnapshot = _conversationStore.Items
            .ToDictionary(
                x => x.ConversationId,
                x => _messageStore.GetLastSyncedSeq(x.ConversationId),
                StringComparer.Ordinal);

        foreach (var conversation in _conversationStore.Items.Where(x => !string.IsNullOrWhiteSpace(x.ConversationId)))
        {
            var serverLastSeq = conversation.LastMessageSeq;
            var localLastSyncedSeq = syncedSeqSnapshot.TryGetValue(conversation.ConversationId, out var seq) ? seq : 0L;
            // For example, a server LastMessageSeq of 120 with 100 synced locally pulls messages
            // after 100; equal or lower server values are skipped.
            if (serverLastSeq <= localLastSyncedSeq)
            {
                continue;
            }

            // A new message API client is created for each pull, and the session is assumed to
            // still be present because the token was checked at the start.
            await _messageStore.PullAfterSeqAsync(
                _messageApiClientFactory.Create(),
                AuthStore.CurrentSession!.AccessToken,
                conversation.ConversationId,
                localLastSyncedSeq);
        }

        RefreshConversationBindings();

        // Once the stores change, the open chat is rebound, its statuses refreshed and scrolled to
        // the latest, so it shows the pulled messages.
        if (!string.IsNullOrWhiteSpace(ChatViewModel.ConversationId))
        {
            ChatViewModel.RebindCurrentConversationMessages();
            await ChatViewModel.RefreshCurrentConversationStatusesAsync(scrollToLatest: true);
        }
    }

    /// <summary>
    /// Copies the last cached message's display text and time into the row without touching unread
    /// state; nothing changes when the id is blank or no message is cached.
    /// </summary>
    private void RefreshConversationPreviewFor(string conversationId)
    {
        if (string.IsNullOrWhiteSpace(conversationId))
        {
            return;
        }

        var lastMessage = _messageStore.GetLastMessage(conversationId);
        if (lastMessage is null)
        {
            return;
        }

        _conversationStore.UpdateLastMessagePreviewOnly(
            conversationId,
            lastMessage.DisplayText,
            lastMessage.SentAt);
        RefreshConversationBindings();
    }

    /// <summary>
    /// Used before entering or creating a conversation so that later lookups in the store find it;
    /// blank ids are ignored.
    /// </summary>
    private void EnsureConversationPresent(ConversationListItemModel conversation)
    {
        if (conversation is null || string.IsNullOrWhiteSpace(conversation.ConversationId))
        {
            return;
        }

        _conversationStore.UpsertWithoutReorder(conversation);
        RefreshConversationBindings();
    }

    /// <summary>
    /// Validates and normalises both addresses. Either failure shows a banner and saves nothing. On
    /// success it saves the connection settings, points image URLs at the new API base, saves app
    /// settings, awaits SettingsChanged and then shows a confirmation.
    /// </summary>
    private async Task SaveServerSettingsAsync()
    {
        if (!ConnectionAddressHelper.TryNormalizeApiBaseUrl(ApiBaseUrlText, out var normalizedApiBaseUrl))
        {
            ErrorBanner.Message = "HTTP服务器地址格式不正确";
            ErrorBanner.IsVisible = true;
            return;
        }
        if (!ConnectionAddressHelper.TryNormalizeWsBaseUrl(WsBaseUrlText, out var normalizedWsBaseUrl))
        {
            ErrorBanner.Message = "WS服务器地址格式不正确";
            ErrorBanner.IsVisible = true;
            return;
        }

        _connectionSettingsService.Save(new ConnectionSettings
        {
            ApiBaseUrl = normalizedApiBaseUrl,
            WsBaseUrl = normalizedWsBaseUrl
        });
        // Image URLs resolved after this point use the new API base.
        ImageUrlToSourceConverter.SetApiBaseUrl(normalizedApiBaseUrl);

        _appSettings.ApiBaseUrl = normalizedApiBaseUrl;
        _appSettings.WsBaseUrl = normalizedWsBaseUrl;
        _appSettingsService.Save(_appSettings);

        // For a multicast Func delegate, invoking it runs every handler but returns only the last
        // handler's task, so only that one is awaited.
        if (SettingsChanged is not null)
        {
            await SettingsChanged(_appSettings);
        }

        ErrorBanner.Message = "服务器配置已保存";
        ErrorBanner.IsVisible = true;
    }

    /// <summary>
    /// Both fields must parse with the current culture before anything is saved; on success the
    /// channel view model is told the location changed.
    /// </summary>
    private async Task SaveLocationSettingsAsync()
    {
        if (!double.TryParse(DefaultLatitudeText, out var lat) || !double.TryParse(DefaultLongitudeText, out var lng))
        {
            ErrorBanner.Message = "经纬度格式不正确";
            ErrorBanner.IsVisible = true;
            return;
        }

        _appSettings.DefaultLatitude = lat;
        _appSettings.DefaultLongitude = lng;
        _appSettingsService.Save(_appSettings);
        _channelChatViewModel.NotifyLocationUpdated();
        ErrorBanner.Message = "位置配置已保存";
        ErrorBanner.IsVisible = true;
        await Task.CompletedTask;
    }

    /// <summary>
    /// Asks for confirmation and raises LogoutRequested; session teardown is left to the event's
    /// subscriber.
    /// </summary>
    private async Task LogoutAsync()
    {
        if (!ConfirmDialog.Ask("确认退出当前登录账号吗？", "退出登录"))
        {
            return;
        }

        LogoutRequested?.Invoke();
        await Task.CompletedTask;
    }

    /// <summary>
    /// Raises SwitchAccountRequested at once, with no confirmation, unlike logout.
    /// </summary>
    private async Task SwitchAccountAsync()
    {
        SwitchAccountRequested?.Invoke();
        await Task.CompletedTask;
    }

    /// <summary>
    /// Flips the hidden flag optimistically and rebuilds the list before calling the server. A null
    /// response or any code other than "OK" reverts the flag; success reloads the whole list from
    /// the server. Exceptions are logged.
    /// </summary>
    private async Task ToggleConversationHiddenAsync(ConversationListItemModel? conversation)
    {
        if (conversation is null || string.IsNullOrWhiteSpace(conversation.ConversationId))
        {
            return;
        }

        try
        {
            var newHidden = !conversation.IsHidden;

            // 乐观 UI：先立即更新本地状态
            conversation.IsHidden = newHidden;
            RefreshConversationBindings();

            var response = await _conversationApiClient.SetConversationHiddenAsync(
                new ConversationSetHiddenRequest
                {
                    ConversationId = conversation.ConversationId,
                    IsHidden = newHidden
                },
                AuthStore.CurrentSession?.AccessToken ?? string.Empty);

            if (response?.Code != "OK")
            {
                // API 失败，回滚 UI
                conversation.IsHidden = !newHidden;
                RefreshConversationBindings();
            }
            else
            {
                await RefreshConversationListAsync();
            }
        }
        catch (Exception ex)
        {
            await _logService.WriteAsync("ERROR", "MAIN_VM", "Toggle conversation hidden failed", ex);
        }
    }

    /// <summary>
    /// Picks a private chat's peer: the existing PeerUserId if set, otherwise the sender when it is
    /// not the current user, otherwise the payload's peerUserId, and otherwise the existing value,
    /// which may be empty.
    /// </summary>
    private string ResolvePrivatePeerUserId(JsonElement payload, ConversationListItemModel conversation)
    {
        if (!string.IsNullOrWhiteSpace(conversation.PeerUserId))
        {
            return conversation.PeerUserId;
        }

        if (WsPayloadReader.TryGetString(payload, "senderUserId", out var senderUserId) &&
            !string.Equals(senderUserId, _currentUserId, StringComparison.Ordinal))
        {
            return senderUserId;
        }

        if (WsPayloadReader.TryGetString(payload, "peerUserId", out var peerUserId))
        {
            return peerUserId;
        }

        return conversation.PeerUserId;
    }

    /// <summary>
    /// A direct conversationId wins; otherwise a channelId is mapped through ChannelStore, and an
    /// unknown channel or missing fields give an empty string.
    /// </summary>
    private string ResolveEnvelopeConversationId(JsonElement payload)
    {
        if (WsPayloadReader.TryGetString(payload, "conversationId", out var conversationId))
        {
            return conversationId;
        }

        if (WsPayloadReader.TryGetString(payload, "channelId", out var channelId))
        {
            return _channelStore.GetByChannelId(channelId)?.ConversationId ?? string.Empty;
        }

        return string.Empty;
    }

    /// <summary>
    /// Returns an empty type when the field is absent, which turns off the delivered
    /// acknowledgement in HandleChatReceiveAsync.
    /// </summary>
    private static string ResolveEnvelopeConversationType(JsonElement payload)
    {
        return WsPayloadReader.TryGetString(payload, "conversationType", out var conversationType)
            ? conversationType
            : string.Empty;
    }

    /// <summary>
    /// Maps server errors to fixed user messages, checked in order. FORBIDDEN, or a message
    /// containing "friends" or the Chinese friend keyword, gives the friendship message first; for
    /// example NOT_FOUND whose text mentions friends still gets it. A NOT_FOUND code gives the
    /// missing-conversation message, and everything else gets the generic send-failure text.
    /// </summary>
    private static string TranslateSystemError(string code, string message)
    {
        if (string.Equals(code, "FORBIDDEN", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("friends", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("好友", StringComparison.OrdinalIgnoreCase))
        {
            return "你和对方已经不是好友了，暂时不能继续聊天，请先重新添加好友。";
        }

        if (string.Equals(code, "NOT_FOUND", StringComparison.OrdinalIgnoreCase))
        {
            return "会话已失效或不存在，请刷新后重试。";
        }

        return "发送失败，请稍后重试。";
    }

    /// <summary>
    /// Detaches the two handlers the constructor attached to the connection store and the socket
    /// client, so this instance stops receiving envelopes and status changes.
    /// </summary>
    public void Dispose()
    {
        WsConnectionStore.Changed -= OnWsConnectionStoreChanged;
        _wsClient.MessageReceived -= OnWsMessageReceived;
    }
}
