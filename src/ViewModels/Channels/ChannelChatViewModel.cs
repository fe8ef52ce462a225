/*
 * Drives a channel screen that lists the user's joined channels, a filtered list of channels near
 * the configured location, and the members of the selected channel. Joined and nearby lists load
 * in pages of ten through the channel API client, each with its own page counter and loading flag.
 * The full nearby set is kept in a private list, and the visible collection is rebuilt from it
 * whenever join state or the show-joined toggle changes. Selecting a channel reloads its members,
 * and that load sets the current user's role, which gates member removal. Create, join, leave,
 * dissolve and detail edits call the API first and only then update the lists, the channel store
 * and the conversation store.
 */
using System.Collections.ObjectModel;
using System.Windows;
using SecurityChat.Client.Contracts.Http;
using SecurityChat.Client.Helpers;
using SecurityChat.Client.Models;
using SecurityChat.Client.Services.Http;
using SecurityChat.Client.Stores;
using SecurityChat.Client.Views;

namespace SecurityChat.Client.ViewModels.Channels;

public class ChannelChatViewModel : ViewModelBase
{
    /// <summary>
    /// Page size sent with every joined and nearby request; a page that comes back with fewer items
    /// than this marks its list as exhausted.
    /// </summary>
    private const int PageSize = 10;

    private readonly ChannelStore _channelStore;
    private readonly ConversationStore _conversationStore;
    private readonly ChannelApiClient _channelApiClient;
    private readonly ConversationApiClient _conversationApiClient;
    private readonly FileApiClient _fileApiClient;
    private readonly FriendStore _friendStore;
    /// <summary>
    /// Callback used to open a member's detail view; it receives a GroupMemberItemModel built from
    /// the channel member row.
    /// </summary>
    private readonly Func<GroupMemberItemModel, Task> _showChannelMemberDetailWindow;
    private readonly AppSettings _appSettings;
    private readonly string _accessToken;
    private readonly string _currentUserId;
    private string _channelName = string.Empty;
    private string _actionStatus = string.Empty;
    private bool _isActionStatusError;
    private bool _isCreatePanelOpen;
    private bool _showJoinedNearbyChannels;
    /// <summary>
    /// Search radius in kilometres for nearby queries; 3 is one of the values in RadiusOptions.
    /// </summary>
    private int _selectedQueryRadiusKm = 3;
    private int _selectedCreateRadiusKm = 3;
    private ChannelListItemModel? _selectedJoinedChannel;
    private ChannelListItemModel? _selectedNearbyChannel;
    /// <summary>
    /// Role string of the current user in the selected channel, taken from the member list; empty
    /// until members load or when the user is not in the list.
    /// </summary>
    private string _currentUserChannelRole = string.Empty;
    private bool _showIds;
    /// <summary>
    /// Page counters start at 0 and are set to 1 by each refresh, so the first request always asks
    /// for page 1.
    /// </summary>
    private int _joinedPage = 0;
    private int _nearbyPage = 0;
    /// <summary>
    /// Set for the duration of a page request so that overlapping refreshes or next-page calls
    /// return without sending a second request.
    /// </summary>
    private bool _isLoadingJoinedChannels = false;
    private bool _isLoadingNearbyChannels = false;
    /// <summary>
    /// Start as true so the first next-page call is allowed; after each successful load they hold
    /// whether the last page was full.
    /// </summary>
    private bool _hasMoreJoinedChannels = true;
    private bool _hasMoreNearbyChannels = true;
    /// <summary>
    /// Unfiltered nearby results in load order; NearbyChannels is rebuilt from this list by
    /// ApplyNearbyChannelFilter and never edited for join state directly.
    /// </summary>
    private readonly List<ChannelListItemModel> _nearbyChannelSource = [];

    /// <summary>
    /// The access token and user id are fixed for the life of this instance and go into every API
    /// call and into the ownership and self checks.
    /// </summary>
    public ChannelChatViewModel(
        ChannelStore channelStore,
        ConversationStore conversationStore,
        ChannelApiClient channelApiClient,
        ConversationApiClient conversationApiClient,
        FileApiClient fileApiClient,
        FriendStore friendStore,
        Func<GroupMemberItemModel, Task> showChannelMemberDetailWindow,
        AppSettings appSettings,
        string currentUserId,
        string accessToken)
    {
        _channelStore = channelStore;
        _conversationStore = conversationStore;
        _channelApiClient = channelApiClient;
        _conversationApiClient = conversationApiClient;
        _fileApiClient = fileApiClient;
        _friendStore = friendStore;
        _showChannelMemberDetailWindow = showChannelMemberDetailWindow;
        _appSettings = appSettings;
        _currentUserId = currentUserId;
        _accessToken = accessToken;

        JoinedChannels = [];
        NearbyChannels = [];
        ChannelMembers = [];
        // Radius choices in kilometres for both the query and the create picker.
        RadiusOptions = [1, 3, 5];

        OpenCreatePanelCommand = new AsyncRelayCommand(OpenCreatePanelAsync);
        CloseOverlayCommand = new AsyncRelayCommand(CloseOverlayAsync);
        RefreshNearbyChannelsCommand = new AsyncRelayCommand(RefreshNearbyChannelsAsync);
        RefreshJoinedChannelsCommand = new AsyncRelayCommand(RefreshJoinedChannelsAsync);
        CreateChannelCommand = new AsyncRelayCommand(CreateChannelAsync);
        // Item commands can only execute with a non-null parameter; the execute methods still
        // check for null.
        JoinChannelCommand = new AsyncRelayCommand<ChannelListItemModel>(JoinChannelAsync, channel => channel is not null);
        LeaveChannelCommand = new AsyncRelayCommand(LeaveChannelAsync, () => SelectedJoinedChannel is not null);
        // Removal needs owner rights, so this predicate is re-evaluated whenever the selection or
        // the role changes.
        RemoveChannelMemberCommand = new AsyncRelayCommand<ChannelMemberItemModel>(RemoveChannelMemberAsync, member => member is not null && CanRemoveChannelMembers);
        ShowChannelMemberDetailCommand = new AsyncRelayCommand<ChannelMemberItemModel>(ShowChannelMemberDetailAsync, member => member is not null);
        ShowChannelDetailCommand = new AsyncRelayCommand(ShowChannelDetailAsync, () => SelectedJoinedChannel is not null);
        ShowChannelDetailForItemCommand = new AsyncRelayCommand<ChannelListItemModel>(ShowChannelDetailForItemAsync, channel => channel is not null);
        DissolveChannelCommand = new AsyncRelayCommand(DissolveChannelAsync, () => CanDissolveChannel);
        EnterChannelConversationCommand = new AsyncRelayCommand<ChannelListItemModel>(EnterChannelConversationAsync, channel => channel is not null);

        // Started without awaiting, so both lists fill in after construction; errors from this
        // task are not observed here.
        _ = InitializeAsync();
    }

    public ObservableCollection<ChannelListItemModel> JoinedChannels { get; }

    public ObservableCollection<ChannelListItemModel> NearbyChannels { get; }

    public ObservableCollection<ChannelMemberItemModel> ChannelMembers { get; }

    public ObservableCollection<int> RadiusOptions { get; }

    public string ChannelName
    {
        get => _channelName;
        set => SetProperty(ref _channelName, value);
    }

    /// <summary>
    /// Setting a new value also recomputes the error flag and HasActionStatus.
    /// </summary>
    public string ActionStatus
    {
        get => _actionStatus;
        set
        {
            if (SetProperty(ref _actionStatus, value))
            {
                UpdateActionStatusFlags(value);
            }
        }
    }

    public bool HasActionStatus => !string.IsNullOrWhiteSpace(ActionStatus);

    public bool IsActionStatusError
    {
        get => _isActionStatusError;
        private set => SetProperty(ref _isActionStatusError, value);
    }

    public bool IsCreatePanelOpen
    {
        get => _isCreatePanelOpen;
        set => SetProperty(ref _isCreatePanelOpen, value);
    }

    /// <summary>
    /// Toggling re-filters the visible nearby list from the source list without a new request.
    /// </summary>
    public bool ShowJoinedNearbyChannels
    {
        get => _showJoinedNearbyChannels;
        set
        {
            if (SetProperty(ref _showJoinedNearbyChannels, value))
            {
                ApplyNearbyChannelFilter();
            }
        }
    }

    /// <summary>
    /// A changed radius starts a fresh nearby query from page 1 without awaiting it; if a nearby
    /// load is already running, that query returns at once.
    /// </summary>
    public int SelectedQueryRadiusKm
    {
        get => _selectedQueryRadiusKm;
        set
        {
            if (SetProperty(ref _selectedQueryRadiusKm, value))
            {
                _ = RefreshNearbyChannelsAsync();
            }
        }
    }

    public int SelectedCreateRadiusKm
    {
        get => _selectedCreateRadiusKm;
        set => SetProperty(ref _selectedCreateRadiusKm, value);
    }

    /// <summary>
    /// Reads the settings on every get, formatting with at most four decimals, so 31.230416 shows
    /// as 31.2304; NotifyLocationUpdated must be called after the settings change for bindings to
    /// refresh.
    /// </summary>
    public string CurrentLocationSummary
        => $"当前位置：{_appSettings.DefaultLatitude:0.####}, {_appSettings.DefaultLongitude:0.####}";

    /// <summary>
    /// A changed selection refreshes every command and flag that depends on it and starts a member
    /// reload without awaiting it.
    /// </summary>
    public ChannelListItemModel? SelectedJoinedChannel
    {
        get => _selectedJoinedChannel;
        set
        {
            if (SetProperty(ref _selectedJoinedChannel, value))
            {
                LeaveChannelCommand.RaiseCanExecuteChanged();
                RemoveChannelMemberCommand.RaiseCanExecuteChanged();
                DissolveChannelCommand.RaiseCanExecuteChanged();
                OnPropertyChanged(nameof(CanDissolveChannel));
                OnPropertyChanged(nameof(CanLeaveChannel));
                OnPropertyChanged(nameof(CanRemoveChannelMembers));
                EnterChannelConversationCommand.RaiseCanExecuteChanged();
                ShowChannelDetailCommand.RaiseCanExecuteChanged();
                _ = LoadChannelMembersAsync();
            }
        }
    }

    /// <summary>
    /// Choosing a nearby channel also makes it the joined-side selection, which reloads members;
    /// setting null leaves the joined selection as it was.
    /// </summary>
    public ChannelListItemModel? SelectedNearbyChannel
    {
        get => _selectedNearbyChannel;
        set
        {
            if (SetProperty(ref _selectedNearbyChannel, value) && value is not null)
            {
                SelectedJoinedChannel = value;
            }
        }
    }

    /// <summary>
    /// Role changes re-evaluate the management flags and the commands gated by them.
    /// </summary>
    public string CurrentUserChannelRole
    {
        get => _currentUserChannelRole;
        set
        {
            if (SetProperty(ref _currentUserChannelRole, value))
            {
                OnPropertyChanged(nameof(CanManageChannelMembers));
                OnPropertyChanged(nameof(CanRemoveChannelMembers));
                RemoveChannelMemberCommand.RaiseCanExecuteChanged();
                ShowChannelDetailCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool HasJoinedChannels => JoinedChannels.Count > 0;

    public bool HasNearbyChannels => NearbyChannels.Count > 0;

    public bool HasChannelMembers => ChannelMembers.Count > 0;
    /// <summary>
    /// No setter exists, so the load methods raise change notifications for these by hand after
    /// updating the fields.
    /// </summary>
    public bool HasMoreJoinedChannels
    {
        get => _hasMoreJoinedChannels;
    }
    public bool HasMoreNearbyChannels
    {
        get => _hasMoreNearbyChannels;
    }

    public bool ShowIds
    {
        get => _showIds;
        set => SetProperty(ref _showIds, value);
    }

    /// <summary>
    /// An owner cannot leave; for owners only dissolving is offered.
    /// </summary>
    public bool CanLeaveChannel => SelectedJoinedChannel is not null && !CanDissolveChannel;

    /// <summary>
    /// IsOwner is set in ToModel by comparing the creator id with the current user id.
    /// </summary>
    public bool CanDissolveChannel => SelectedJoinedChannel?.IsOwner == true;

    /// <summary>
    /// Owners and admins may manage members; comparison ignores case, so "owner" and "Admin" also
    /// match.
    /// </summary>
    public bool CanManageChannelMembers => string.Equals(CurrentUserChannelRole, "OWNER", StringComparison.OrdinalIgnoreCase)
                                            || string.Equals(CurrentUserChannelRole, "ADMIN", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only owners may remove members, which is stricter than CanManageChannelMembers.
    /// </summary>
    public bool CanRemoveChannelMembers => string.Equals(CurrentUserChannelRole, "OWNER", StringComparison.OrdinalIgnoreCase);

    public AsyncRelayCommand OpenCreatePanelCommand { get; }
    public AsyncRelayCommand CloseOverlayCommand { get; }
    public AsyncRelayCommand RefreshNearbyChannelsCommand { get; }
    public AsyncRelayCommand RefreshJoinedChannelsCommand { get; }
    public AsyncRelayCommand CreateChannelCommand { get; }
    public AsyncRelayCommand<ChannelListItemModel> JoinChannelCommand { get; }
    public AsyncRelayCommand LeaveChannelCommand { get; }
    public AsyncRelayCommand<ChannelMemberItemModel> RemoveChannelMemberCommand { get; }
    public AsyncRelayCommand<ChannelMemberItemModel> ShowChannelMemberDetailCommand { get; }
    public AsyncRelayCommand ShowChannelDetailCommand { get; }
    public AsyncRelayCommand<ChannelListItemModel> ShowChannelDetailForItemCommand { get; }
    public AsyncRelayCommand DissolveChannelCommand { get; }
    public AsyncRelayCommand<ChannelListItemModel> EnterChannelConversationCommand { get; }

    /// <summary>
    /// Raised after a channel is created, with a conversation entry for it; the second event is
    /// raised when the user asks to open a channel's conversation.
    /// </summary>
    public event Action<ConversationListItemModel>? ChannelConversationCreated;
    public event Action<ConversationListItemModel>? ChannelConversationEnterRequested;

    /// <summary>
    /// Lets the owner of the settings tell this view model that the location changed, since
    /// CurrentLocationSummary has no backing field.
    /// </summary>
    public void NotifyLocationUpdated()
    {
        OnPropertyChanged(nameof(CurrentLocationSummary));
    }

    /// <summary>
    /// Marks the status as an error when it contains one of three failure words, ignoring case;
    /// HasActionStatus is notified on every call because it is computed from the text.
    /// </summary>
    private void UpdateActionStatusFlags(string? value)
    {
        var hasErrorText = !string.IsNullOrWhiteSpace(value)
                           && (value.Contains("失败", StringComparison.OrdinalIgnoreCase)
                               || value.Contains("错误", StringComparison.OrdinalIgnoreCase)
                               || value.Contains("Exception", StringComparison.OrdinalIgnoreCase));

        if (_isActionStatusError != hasErrorText)
        {
            _isActionStatusError = hasErrorText;
            OnPropertyChanged(nameof(IsActionStatusError));
        }

        OnPropertyChanged(nameof(HasActionStatus));
    }

    /// <summary>
    /// Joined channels load first because each nearby item's IsJoined is computed from
    /// JoinedChannels while the nearby page is read.
    /// </summary>
    private async Task InitializeAsync()
    {
        await RefreshJoinedChannelsAsync();
        await RefreshNearbyChannelsAsync();
    }

    /// <summary>
    /// Resets the create form, including the radius back to 3; the awaited completed task only
    /// gives the method its async shape.
    /// </summary>
    private async Task OpenCreatePanelAsync()
    {
        IsCreatePanelOpen = true;
        ActionStatus = string.Empty;
        ChannelName = string.Empty;
        SelectedCreateRadiusKm = 3;
        await Task.CompletedTask;
    }

    private async Task CloseOverlayAsync()
    {
        IsCreatePanelOpen = false;
        ActionStatus = string.Empty;
        ChannelName = string.Empty;
        await Task.CompletedTask;
    }

    /// <summary>
    /// A refresh restarts at page 1 and replaces the list instead of appending.
    /// </summary>
    private async Task RefreshJoinedChannelsAsync()
    {
        _joinedPage = 1;
        await LoadJoinedPageAsync(reset: true);
    }
    /// <summary>
    /// Returns at once while a load runs or after a short page has shown there is nothing more.
    /// </summary>
    public async Task LoadNextJoinedChannelPageAsync()
    {
        if (_isLoadingJoinedChannels || !_hasMoreJoinedChannels)
            return;
        // The page number is raised before the request and lowered again if the request fails, so
        // the next call asks for the same page.
        _joinedPage++;
        await LoadJoinedPageAsync(reset: false);
    }

    /// <summary>
    /// On failure the status shows the server message or a fallback, and with reset the old list
    /// stays as it was. On success the page is merged, the nearby join flags are resynced, and the
    /// previous selection is restored by channel id.
    /// </summary>
    private async Task LoadJoinedPageAsync(bool reset)
    {
        if (_isLoadingJoinedChannels)
            return;
        _isLoadingJoinedChannels = true;
        try
        {
            // The request is sent with the current page number, PageSize and the stored access
            // token.
            var response = await _channelApiClient.MineAsync(_joinedPage, PageSize, _accessToken);
            if (response?.Code != "OK" || response.Data is null)
            {
                ActionStatus = response?.Message ?? "加载已加入频道失败";
                if (!reset)
                    _joinedPage--;
                return;
            }

            // Only a refresh clears the list; next-page loads append to it.
            if (reset)
            {
                JoinedChannels.Clear();
            }
            // Ids already shown are collected first so a channel repeated across pages or within
            // one response is added only once.
            var seenChannelIds = new HashSet<string>(JoinedChannels.Select(x => x.ChannelId), StringComparer.Ordinal);
            foreach (var item in response.Data)
            {
                if (!seenChannelIds.Add(item.ChannelId))
                    continue;

                var model = ToModel(item, isJoined: true);
                JoinedChannels.Add(model);
                _channelStore.AddOrUpdate(model);
            }
            // For example a page of 10 keeps paging open and a page of 7 closes it; if exactly 10
            // remained, the next request returns 0 items and closes it then.
            _hasMoreJoinedChannels = response.Data.Count >= PageSize;
            OnPropertyChanged(nameof(HasJoinedChannels));
            OnPropertyChanged(nameof(HasMoreJoinedChannels));
            // Join state of every nearby source item is recomputed against the updated joined list
            // before the visible list is rebuilt.
            foreach (var item in _nearbyChannelSource)
            {
                item.IsJoined = JoinedChannels.Any(x => x.ChannelId == item.ChannelId);
            }

            ApplyNearbyChannelFilter();
            // Refreshed items are new instances, so the selection is matched by id; if the old
            // channel is gone, the first joined channel is selected, or null when the list is
            // empty.
            SelectedJoinedChannel = JoinedChannels.FirstOrDefault(x => x.ChannelId == SelectedJoinedChannel?.ChannelId)
                                    ?? JoinedChannels.FirstOrDefault();
            // Usually null while joined channels are hidden from the nearby list, and a null value
            // does not change the joined selection.
            SelectedNearbyChannel = NearbyChannels.FirstOrDefault(x => x.ChannelId == SelectedJoinedChannel?.ChannelId);
        }
        finally
        {
            _isLoadingJoinedChannels = false;
        }
    }

    /// <summary>
    /// Restarts the nearby query at page 1 and replaces the source list.
    /// </summary>
    private async Task RefreshNearbyChannelsAsync()
    {
        _nearbyPage = 1;
        await LoadNearbyPageAsync(reset: true);
    }

    /// <summary>
    /// Returns at once while a load runs or once a short page has been received.
    /// </summary>
    public async Task LoadNextNearbyChannelPageAsync()
    {
        if(_isLoadingNearbyChannels || !_hasMoreNearbyChannels)
            return;
        _nearbyPage++;
        await LoadNearbyPageAsync(reset: false);
    }

    /// <summary>
    /// On success the response items are appended to the source list (after clearing it on reset),
    /// the visible list is rebuilt, and the nearby selection is matched to the joined selection by
    /// id.
    /// </summary>
    private async Task LoadNearbyPageAsync(bool reset)
    {
        if (_isLoadingNearbyChannels)
            return;
        _isLoadingNearbyChannels = true;
        try
        {
            // The query is centred on the location in the settings and uses the currently selected
            // radius.
            var request = new ChannelNearbyRequest
            {
                GeoLat = _appSettings.DefaultLatitude,
                GeoLng = _appSettings.DefaultLongitude,
                RadiusKm = SelectedQueryRadiusKm,
                Page = _nearbyPage,
                PageSize = PageSize
            };

            var response = await _channelApiClient.NearbyAsync(request, _accessToken);
            if (response?.Code != "OK" || response.Data is null)
            {
                ActionStatus = response?.Message ?? "查询附近频道失败";
                return;
            }

            // Only a refresh clears the source; next-page results are appended without an id
            // check.
            if (reset)
            {
                _nearbyChannelSource.Clear();
            }

            // Join state is taken from the joined list as it stands at this moment.
            foreach (var item in response.Data)
            {
                var isJoined = JoinedChannels.Any(x => x.ChannelId == item.ChannelId);
                _nearbyChannelSource.Add(ToModel(item, isJoined));
            }
            // A page with fewer than PageSize items ends paging for the nearby list.
            _hasMoreNearbyChannels = response.Data.Count >= PageSize;
            OnPropertyChanged(nameof(HasNearbyChannels));
            OnPropertyChanged(nameof(HasMoreNearbyChannels));
            ApplyNearbyChannelFilter();
            // Matches by id, so the nearby highlight follows the channel selected on the joined
            // side.
            SelectedNearbyChannel = NearbyChannels.FirstOrDefault(x => x.ChannelId == SelectedJoinedChannel?.ChannelId);
        }
        finally
        {
            _isLoadingNearbyChannels = false;
        }
    }

    /// <summary>
    /// Validates the name, creates the channel at the configured location, then adds it to the top
    /// of the joined list, both stores and the conversation event, and finally refreshes the nearby
    /// query.
    /// </summary>
    private async Task CreateChannelAsync()
    {
        if (string.IsNullOrWhiteSpace(ChannelName))
        {
            ActionStatus = "请输入频道名称";
            return;
        }

        // The name is trimmed before sending; an empty name never reaches the API because of the
        // check above.
        var response = await _channelApiClient.CreateAsync(new ChannelCreateRequest
        {
            ConversationName = ChannelName.Trim(),
            GeoLat = _appSettings.DefaultLatitude,
            GeoLng = _appSettings.DefaultLongitude,
            RadiusKm = SelectedCreateRadiusKm
        }, _accessToken);

        if (response?.Code != "OK" || response.Data is null)
        {
            ActionStatus = response?.Message ?? "创建频道失败";
            return;
        }

        // The server response, not the local form, supplies the model, so the id, conversation id
        // and owner flag come from the server.
        var channel = ToModel(response.Data, isJoined: true);
        UpsertJoinedChannel(channel, insertAtTop: true);
        _channelStore.AddOrUpdate(channel);
        // The store entry starts with no last message, zero unread and the current UTC time.
        _conversationStore.AddOrUpdate(new ConversationListItemModel
        {
            ConversationId = channel.ConversationId,
            Type = "CHANNEL",
            Title = channel.Title,
            AvatarUrl = channel.AvatarUrl,
            Announcement = channel.Announcement,
            LastMessage = string.Empty,
            LastMessageAt = DateTime.UtcNow,
            UnreadCount = 0
        });
        SelectedJoinedChannel = channel;
        IsCreatePanelOpen = false;
        ActionStatus = "频道创建成功";
        ChannelName = string.Empty;
        OnPropertyChanged(nameof(HasJoinedChannels));
        // A separate conversation instance is passed to listeners from the one put into the store.
        ChannelConversationCreated?.Invoke(new ConversationListItemModel
        {
            ConversationId = channel.ConversationId,
            Type = "CHANNEL",
            Title = channel.Title,
            AvatarUrl = channel.AvatarUrl,
            Announcement = channel.Announcement,
            LastMessage = string.Empty,
            LastMessageAt = DateTime.UtcNow,
            UnreadCount = 0
        });
        // A new nearby query runs so the new channel can appear there, and its entry, if shown, is
        // then selected by id.
        await RefreshNearbyChannelsAsync();
        SelectedNearbyChannel = NearbyChannels.FirstOrDefault(x => x.ChannelId == channel.ChannelId);
    }

    /// <summary>
    /// Sends a join request unless the item already reports being joined, in which case it is only
    /// selected. On success the item is marked joined, moved into the joined list and stores, and
    /// the nearby list and members are refreshed.
    /// </summary>
    private async Task JoinChannelAsync(ChannelListItemModel? channel)
    {
        if (channel is null)
        {
            return;
        }

        // No request is sent for an item that already reports being joined; the status explains
        // why and the item is selected.
        if (channel.IsJoined)
        {
            ActionStatus = "该频道已加入";
            SelectedJoinedChannel = channel;
            SelectedNearbyChannel = channel;
            return;
        }

        var response = await _channelApiClient.JoinAsync(new ChannelJoinRequest
        {
            ChannelId = channel.ChannelId
        }, _accessToken);

        if (response?.Code != "OK")
        {
            ActionStatus = response?.Message ?? "加入频道失败";
            return;
        }

        // The same instance is kept and flagged, so a nearby row bound to it shows the new state.
        channel.IsJoined = true;
        // When the channel is not yet in the joined list, this inserts the passed instance itself,
        // so the joined and nearby lists then share one object.
        UpsertJoinedChannel(channel, insertAtTop: true);
        _channelStore.AddOrUpdate(channel);
        _conversationStore.AddOrUpdate(new ConversationListItemModel
        {
            ConversationId = channel.ConversationId,
            Type = "CHANNEL",
            Title = channel.Title,
            AvatarUrl = channel.AvatarUrl,
            Announcement = channel.Announcement,
            LastMessage = string.Empty,
            LastMessageAt = DateTime.UtcNow,
            UnreadCount = 0
        });
        SelectedJoinedChannel = channel;
        ActionStatus = "已加入频道";
        OnPropertyChanged(nameof(HasJoinedChannels));
        // Covers every other source entry with the same id, which the unchecked nearby appends can
        // leave behind.
        MarkNearbyChannelJoinState(channel.ChannelId, true);
        ApplyNearbyChannelFilter();
        SelectedNearbyChannel = NearbyChannels.FirstOrDefault(x => x.ChannelId == channel.ChannelId);
        // Awaited here although the selection change above also started a member load.
        await LoadChannelMembersAsync();
    }

    /// <summary>
    /// Asks for confirmation, sends a leave request, and on success removes the channel from the
    /// joined list, both stores and the member list, and puts an unjoined copy back into the nearby
    /// source.
    /// </summary>
    private async Task LeaveChannelAsync()
    {
        if (SelectedJoinedChannel is null)
        {
            return;
        }

        if (!ConfirmDialog.Ask($"确认退出频道“{SelectedJoinedChannel.Title}”吗？", "退出频道", null))
        {
            return;
        }

        // The channel is captured before the await because the selection is replaced later in this
        // method.
        var channel = SelectedJoinedChannel;
        var response = await _channelApiClient.LeaveAsync(new ChannelLeaveRequest { ChannelId = channel.ChannelId }, _accessToken);
        if (response?.Code != "OK")
        {
            ActionStatus = response?.Message ?? "退出频道失败";
            return;
        }

        JoinedChannels.Remove(channel);
        _channelStore.Remove(channel.ChannelId);
        // A fresh unjoined copy goes to the top of the nearby source, or overwrites the fields of
        // an existing entry with the same id.
        UpsertNearbyChannel(new ChannelListItemModel
        {
            ChannelId = channel.ChannelId,
            ConversationId = channel.ConversationId,
            Title = channel.Title,
            Status = channel.Status,
            CreatedBy = channel.CreatedBy,
            Announcement = channel.Announcement,
            IsJoined = false
        }, insertAtTop: true);
        // The channel's conversation is removed from the conversation store, so it leaves the
        // conversation list.
        _conversationStore.Remove(channel.ConversationId);
        // The selection moves to the first remaining joined channel, or null when none remain.
        SelectedJoinedChannel = JoinedChannels.FirstOrDefault();
        SelectedNearbyChannel = NearbyChannels.FirstOrDefault(x => x.ChannelId == SelectedJoinedChannel?.ChannelId);
        ChannelMembers.Clear();
        ActionStatus = "已退出频道";
        OnPropertyChanged(nameof(HasJoinedChannels));
        // Also updates any other nearby entries with the same id before the visible list is
        // rebuilt.
        MarkNearbyChannelJoinState(channel.ChannelId, false);
        ApplyNearbyChannelFilter();
        OnPropertyChanged(nameof(HasChannelMembers));
    }

    /// <summary>
    /// Only the owner gets here; after confirmation and a successful request the channel is removed
    /// everywhere this view model and the stores hold it, since it no longer exists.
    /// </summary>
    private async Task DissolveChannelAsync()
    {
        if (SelectedJoinedChannel is null || !CanDissolveChannel)
        {
            return;
        }

        if (!ConfirmDialog.Ask($"确认解散频道“{SelectedJoinedChannel.Title}”吗？解散后不可恢复。", "解散频道", null))
        {
            return;
        }

        var channel = SelectedJoinedChannel;
        var response = await _channelApiClient.DissolveAsync(new ChannelDissolveRequest { ChannelId = channel.ChannelId }, _accessToken);
        if (response?.Code != "OK")
        {
            ActionStatus = response?.Message ?? "解散频道失败";
            return;
        }

        // The instance is removed from both visible lists; the RemoveAll call below catches source
        // entries that are different objects with the same id.
        JoinedChannels.Remove(channel);
        NearbyChannels.Remove(channel);
        _nearbyChannelSource.RemoveAll(x => x.ChannelId == channel.ChannelId);
        _channelStore.Remove(channel.ChannelId);
        _conversationStore.Remove(channel.ConversationId);
        SelectedJoinedChannel = JoinedChannels.FirstOrDefault();
        SelectedNearbyChannel = NearbyChannels.FirstOrDefault(x => x.ChannelId == SelectedJoinedChannel?.ChannelId);
        ChannelMembers.Clear();
        ActionStatus = "频道已解散";
        OnPropertyChanged(nameof(HasJoinedChannels));
        ApplyNearbyChannelFilter();
        OnPropertyChanged(nameof(HasChannelMembers));
    }

    /// <summary>
    /// Selects the channel, which starts a member load, then asks the conversation store for the
    /// matching conversation and raises the enter event only when one is returned.
    /// </summary>
    private async Task EnterChannelConversationAsync(ChannelListItemModel? channel)
    {
        if (channel is null)
        {
            return;
        }

        SelectedJoinedChannel = channel;
        // The store is given the API client, token and user id along with the conversation id.
        var conversation = await _conversationStore.GetConversationAsync(_conversationApiClient, _accessToken, channel.ConversationId, _currentUserId);
        if (conversation is not null)
        {
            ChannelConversationEnterRequested?.Invoke(conversation);
        }
    }

    /// <summary>
    /// Clears members and role first so nothing from the previous channel stays visible while the
    /// request runs; on failure the lists stay empty and only the status changes.
    /// </summary>
    private async Task LoadChannelMembersAsync()
    {
        ChannelMembers.Clear();
        CurrentUserChannelRole = string.Empty;
        OnPropertyChanged(nameof(HasChannelMembers));

        if (SelectedJoinedChannel is null)
        {
            return;
        }

        var channel = SelectedJoinedChannel;
        var response = await _channelApiClient.MembersAsync(channel.ChannelId, _accessToken);
        // Another channel was selected meanwhile; its own load fills the list.
        if (channel != SelectedJoinedChannel)
        {
            return;
        }

        if (response?.Code != "OK" || response.Data is null)
        {
            ActionStatus = response?.Message ?? "加载频道成员失败";
            return;
        }

        // The current user's role is read from the same member list that is being displayed,
        // before any row's CanRemove is computed from it.
        CurrentUserChannelRole = response.Data.FirstOrDefault(x => x.UserId == _currentUserId)?.Role ?? string.Empty;
        ChannelMembers.Clear();
        foreach (var item in response.Data)
        {
            // The display name falls back from nickname to username to user id, so a member with
            // an empty nickname and username "bob" shows as "bob".
            var displayName = !string.IsNullOrWhiteSpace(item.Nickname) ? item.Nickname : !string.IsNullOrWhiteSpace(item.Username) ? item.Username : item.UserId;
            // CanRemove is true only when the viewer is owner, the row is not the viewer and the
            // row's role is not OWNER; for an owner viewing an ADMIN row it is true.
            ChannelMembers.Add(new ChannelMemberItemModel
            {
                UserId = item.UserId,
                DisplayName = displayName,
                AvatarUrl = item.AvatarUrl,
                Role = item.Role,
                CanRemove = CanRemoveChannelMembers && item.UserId != _currentUserId && !string.Equals(item.Role, "OWNER", StringComparison.OrdinalIgnoreCase)
            });
        }

        OnPropertyChanged(nameof(HasChannelMembers));
    }

    /// <summary>
    /// Checks the same conditions as the command predicate again, skips the current user silently,
    /// confirms, then reloads members only when the server reports success.
    /// </summary>
    private async Task RemoveChannelMemberAsync(ChannelMemberItemModel? member)
    {
        if (member is null || !CanRemoveChannelMembers || SelectedJoinedChannel is null)
        {
            return;
        }

        if (member.UserId == _currentUserId)
        {
            return;
        }

        if (!ConfirmDialog.Ask($"确认将成员“{member.DisplayName}”移出频道吗？", "移除频道成员", null))
        {
            return;
        }

        var response = await _channelApiClient.RemoveMemberAsync(new ChannelRemoveMemberRequest
        {
            ChannelId = SelectedJoinedChannel.ChannelId,
            TargetUserId = member.UserId
        }, _accessToken);

        // A single status line covers both success and failure.
        ActionStatus = response?.Code == "OK" ? "成员已移出频道" : response?.Message ?? "移出频道成员失败";

        if (response?.Code == "OK")
        {
            await LoadChannelMembersAsync();
        }
    }

    /// <summary>
    /// Copies the channel member row into a GroupMemberItemModel and awaits the callback given to
    /// the constructor.
    /// </summary>
    private async Task ShowChannelMemberDetailAsync(ChannelMemberItemModel? member)
    {
        if (member is null)
        {
            return;
        }

        await _showChannelMemberDetailWindow(new GroupMemberItemModel
        {
            UserId = member.UserId,
            DisplayName = member.DisplayName,
            AvatarUrl = member.AvatarUrl,
            Role = member.Role,
            CanRemove = member.CanRemove
        });
    }

    /// <summary>
    /// Opens a modal detail dialog for the selected channel; ShowDialog blocks until it closes, and
    /// saves made there go through SaveChannelDetailAsync.
    /// </summary>
    private async Task ShowChannelDetailAsync()
    {
        if (SelectedJoinedChannel is null)
        {
            return;
        }

        // Role, member count and manage rights are passed as they stand when the dialog opens and
        // are not updated while it is shown.
        var detailViewModel = new ConversationDetailViewModel(
            new ConversationListItemModel
            {
                ConversationId = SelectedJoinedChannel.ConversationId,
                Type = "CHANNEL",
                Title = SelectedJoinedChannel.Title,
                AvatarUrl = SelectedJoinedChannel.AvatarUrl,
                Announcement = SelectedJoinedChannel.Announcement
            },
            "频道详情",
            CurrentUserChannelRole,
            ChannelMembers.Count,
            _fileApiClient,
            _accessToken,
            CanManageChannelMembers,
            SaveChannelDetailAsync);

        var window = new ConversationDetailWindow
        {
            Owner = Application.Current.MainWindow,
            DataContext = detailViewModel
        };
        window.ShowDialog();
        await Task.CompletedTask;
    }

    /// <summary>
    /// Selects the given channel first so the dialog and the save callback work on it.
    /// </summary>
    private async Task ShowChannelDetailForItemAsync(ChannelListItemModel? channel)
    {
        if (channel is null)
        {
            return;
        }

        SelectedJoinedChannel = channel;
        await ShowChannelDetailAsync();
    }

    /// <summary>
    /// Save callback for the detail dialog: it sends the edits, merges the server's version into
    /// the joined list, the nearby source and both stores, and returns the saved values or the
    /// failure message.
    /// </summary>
    private async Task<ConversationDetailSaveResult> SaveChannelDetailAsync(string title, string? avatarUrl, string? announcement)
    {
        if (SelectedJoinedChannel is null)
        {
            return new ConversationDetailSaveResult
            {
                Success = false,
                Message = "未选择频道"
            };
        }

        var response = await _channelApiClient.UpdateAsync(new ChannelUpdateRequest
        {
            ChannelId = SelectedJoinedChannel.ChannelId,
            ConversationName = title,
            ConversationAvatarUrl = avatarUrl,
            ConversationAnnouncement = announcement
        }, _accessToken);

        if (response?.Code != "OK" || response.Data is null)
        {
            return new ConversationDetailSaveResult
            {
                Success = false,
                Message = response?.Message ?? "保存频道详情失败"
            };
        }

        // Keeps the joined flag from the current selection, since the update response does not
        // carry it.
        var updatedChannel = ToModel(response.Data, SelectedJoinedChannel.IsJoined);
        UpsertJoinedChannel(updatedChannel, insertAtTop: false);
        // With insertAtTop false, a channel absent from the nearby source is appended there, and
        // the visible list is rebuilt either way.
        UpsertNearbyChannel(updatedChannel, insertAtTop: false);
        _channelStore.AddOrUpdate(updatedChannel);
        // The conversation store is updated in place without reordering the conversation list.
        _conversationStore.UpsertWithoutReorder(new ConversationListItemModel
        {
            ConversationId = updatedChannel.ConversationId,
            Type = "CHANNEL",
            Title = updatedChannel.Title,
            AvatarUrl = updatedChannel.AvatarUrl,
            Announcement = updatedChannel.Announcement,
            LastMessage = string.Empty,
            LastMessageAt = DateTime.UtcNow,
            UnreadCount = 0
        });
        // This selects the entry kept in JoinedChannels, so a later leave or dissolve removes it.
        SelectedJoinedChannel = JoinedChannels.First(x => x.ChannelId == updatedChannel.ChannelId);
        return new ConversationDetailSaveResult
        {
            Success = true,
            Title = updatedChannel.Title,
            AvatarUrl = updatedChannel.AvatarUrl,
            Announcement = updatedChannel.Announcement
        };
    }

    private ChannelListItemModel ToModel(ChannelResponseData data, bool isJoined)
    {
        // Maps the server's conversation fields onto the list model; ownership is derived only
        // from the creator id.
        return new ChannelListItemModel
        {
            ChannelId = data.ChannelId,
            ConversationId = data.ConversationId,
            Title = data.ConversationName,
            AvatarUrl = data.ConversationAvatarUrl,
            Announcement = data.ConversationAnnouncement,
            Status = data.Status,
            CreatedBy = data.CreatedBy,
            IsJoined = isJoined,
            IsOwner = data.CreatedBy == _currentUserId
        };
    }

    /// <summary>
    /// Updates an existing entry in place so bindings to that instance keep working, and adds a new
    /// one otherwise; insertAtTop also moves an existing entry to the front.
    /// </summary>
    private void UpsertJoinedChannel(ChannelListItemModel channel, bool insertAtTop)
    {
        var existing = JoinedChannels.FirstOrDefault(x => x.ChannelId == channel.ChannelId);
        if (existing is not null)
        {
            existing.ConversationId = channel.ConversationId;
            existing.Title = channel.Title;
            existing.AvatarUrl = channel.AvatarUrl;
            existing.Announcement = channel.Announcement;
            existing.Status = channel.Status;
            existing.CreatedBy = channel.CreatedBy;
            existing.IsJoined = channel.IsJoined;
            existing.IsOwner = channel.IsOwner;

            if (insertAtTop)
            {
                // Move keeps the same item in the ObservableCollection; for example an entry at
                // index 3 goes to index 0, and one already at 0 is left alone.
                var index = JoinedChannels.IndexOf(existing);
                if (index > 0)
                {
                    JoinedChannels.Move(index, 0);
                }
            }
        }
        else if (insertAtTop)
        {
            JoinedChannels.Insert(0, channel);
        }
        else
        {
            JoinedChannels.Add(channel);
        }
    }

    /// <summary>
    /// Same merge as for joined channels but on the plain source list, followed by a rebuild of the
    /// visible nearby list.
    /// </summary>
    private void UpsertNearbyChannel(ChannelListItemModel channel, bool insertAtTop)
    {
        var existing = _nearbyChannelSource.FirstOrDefault(x => x.ChannelId == channel.ChannelId);
        if (existing is not null)
        {
            existing.ConversationId = channel.ConversationId;
            existing.Title = channel.Title;
            existing.AvatarUrl = channel.AvatarUrl;
            existing.Announcement = channel.Announcement;
            existing.Status = channel.Status;
            existing.CreatedBy = channel.CreatedBy;
            existing.IsJoined = channel.IsJoined;
            existing.IsOwner = channel.IsOwner;

            if (insertAtTop)
            {
                var index = _nearbyChannelSource.IndexOf(existing);
                if (index > 0)
                {
                    // A List has no Move, so the entry is taken out and reinserted at the front.
                    _nearbyChannelSource.RemoveAt(index);
                    _nearbyChannelSource.Insert(0, existing);
                }
            }
            ApplyNearbyChannelFilter();
        }
        else
        {
            if (insertAtTop)
            {
                _nearbyChannelSource.Insert(0, channel);
            }
            else
            {
                _nearbyChannelSource.Add(channel);
            }
            ApplyNearbyChannelFilter();
        }
    }

    /// <summary>
    /// Rebuilds NearbyChannels from the source, dropping joined items unless
    /// ShowJoinedNearbyChannels is set, and then sets a status with the visible count.
    /// </summary>
    private void ApplyNearbyChannelFilter()
    {
        NearbyChannels.Clear();
        foreach (var item in _nearbyChannelSource)
        {
            // For example four source items with one joined and the toggle off leave three
            // visible.
            if (!ShowJoinedNearbyChannels && item.IsJoined)
            {
                continue;
            }

            NearbyChannels.Add(item);
        }

        OnPropertyChanged(nameof(HasNearbyChannels));
        // This replaces whatever status was set before, since several actions call this method
        // after setting their own message.
        ActionStatus = NearbyChannels.Count == 0 ? "附近没有可显示的频道" : $"已查询到 {NearbyChannels.Count} 个附近频道";
    }

    /// <summary>
    /// Sets the flag on source items only; callers rebuild the visible list afterwards.
    /// </summary>
    private void MarkNearbyChannelJoinState(string channelId, bool isJoined)
    {
        foreach (var item in _nearbyChannelSource.Where(x => x.ChannelId == channelId))
        {
            item.IsJoined = isJoined;
        }
    }
}
