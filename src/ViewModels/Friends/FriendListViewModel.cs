/*
 * Drives a friends screen by exposing the store's friend, incoming-request and outgoing-request
 * collections, plus its own search-result list, and turning user actions into calls on
 * FriendStore, ConversationStore and UserApiClient with the access token captured at construction.
 * Actions report their outcome through ActionStatus; thrown exceptions are logged and their
 * message is shown there instead of propagating. Item-bound commands first set the matching
 * Selected property and then run the same routine as the selection-bound command, so both paths
 * share checks and status text. Collection events re-raise the Has flags, selection setters
 * re-raise command CanExecute, and a finished private chat or deletion is announced through
 * PrivateConversationReady or FriendDeleted.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Threading.Tasks;
using SecurityChat.Client.Contracts.Http;
using SecurityChat.Client.Helpers;
using SecurityChat.Client.Models;
using SecurityChat.Client.Services.Http;
using SecurityChat.Client.Services.Local;
using SecurityChat.Client.Stores;
using SecurityChat.Client.ViewModels;

namespace SecurityChat.Client.ViewModels.Friends;

public sealed class FriendListViewModel : ViewModelBase
{
    private readonly FriendStore _friendStore;
    private readonly FriendApiClient _friendApiClient;
    private readonly ConversationStore _conversationStore;
    private readonly ConversationApiClient _conversationApiClient;
    private readonly UserApiClient _userApiClient;
    /// <summary>
    /// Awaited with a friend's user id by ShowFriendDetailForItemAsync, so opening the detail
    /// window is left to whoever built this instance.
    /// </summary>
    private readonly Func<string, Task> _showUserDetailWindow;
    /// <summary>
    /// Passed unchanged to every store and API call; nothing here replaces it after construction.
    /// </summary>
    private readonly string _accessToken;
    /// <summary>
    /// Used only inside catch blocks, each tagging its entry with the same level and source and a
    /// per-action message.
    /// </summary>
    private readonly LogService _logService = new();
    private FriendListItemModel? _selectedFriend;
    private FriendRequestItemModel? _selectedIncomingRequest;
    private UserSearchItemModel? _selectedSearchUser;
    private bool _showSearchResults;
    private string _searchKeyword = string.Empty;
    private string _actionStatus = string.Empty;
    /// <summary>
    /// Only a bindable flag; nothing in this class reads it.
    /// </summary>
    private bool _showIds = false;

    public FriendListViewModel(
        FriendStore friendStore,
        FriendApiClient friendApiClient,
        ConversationStore conversationStore,
        ConversationApiClient conversationApiClient,
        UserApiClient userApiClient,
        Func<string, Task> showUserDetailWindow,
        string accessToken)
    {
        _friendStore = friendStore;
        _friendApiClient = friendApiClient;
        _conversationStore = conversationStore;
        _conversationApiClient = conversationApiClient;
        _userApiClient = userApiClient;
        _showUserDetailWindow = showUserDetailWindow;
        _accessToken = accessToken;

        SearchResults = new ObservableCollection<UserSearchItemModel>();
        // One handler covers the search list and the three store collections, so the Has flags
        // follow changes the store makes on its own as well as changes made here.
        SearchResults.CollectionChanged += OnCollectionsChanged;
        _friendStore.IncomingRequests.CollectionChanged += OnCollectionsChanged;
        _friendStore.OutgoingRequests.CollectionChanged += OnCollectionsChanged;
        _friendStore.Friends.CollectionChanged += OnCollectionsChanged;

        // The predicate reads SelectedIncomingRequest, which is why that property's setter raises
        // CanExecuteChanged on this command and RejectCommand.
        ApproveCommand = new AsyncRelayCommand(ApproveAsync, () => SelectedIncomingRequest != null);
        RejectCommand = new AsyncRelayCommand(RejectAsync, () => SelectedIncomingRequest != null);
        ApproveRequestCommand = new AsyncRelayCommand<FriendRequestItemModel>(
            ApproveRequestAsync,
            item => item != null);
        RejectRequestCommand = new AsyncRelayCommand<FriendRequestItemModel>(
            RejectRequestAsync,
            item => item != null);
        RefreshRequestsCommand = new AsyncRelayCommand(RefreshRequestsAsync);
        RefreshFriendsCommand = new AsyncRelayCommand(RefreshFriendsAsync);
        SearchUsersCommand = new AsyncRelayCommand(
            SearchUsersAsync,
            () => !string.IsNullOrWhiteSpace(SearchKeyword));
        SendFriendRequestCommand = new AsyncRelayCommand(
            SendFriendRequestAsync,
            () => SelectedSearchUser != null);
        SendFriendRequestForItemCommand = new AsyncRelayCommand<UserSearchItemModel>(
            SendFriendRequestForItemAsync,
            item => item != null);
        // Only a friend whose Status is exactly "READY" (ordinal, case-sensitive) can be chatted
        // with, deleted or shown. Only a change of SelectedFriend re-raises this check; a Status
        // change on the same item does not.
        StartPrivateChatCommand = new AsyncRelayCommand(
            StartPrivateChatAsync,
            () => SelectedFriend != null && SelectedFriend.Status == "READY");
        StartPrivateChatForItemCommand = new AsyncRelayCommand<FriendListItemModel>(
            StartPrivateChatForItemAsync,
            item => item != null && item.Status == "READY");
        DeleteFriendCommand = new AsyncRelayCommand(
            DeleteFriendAsync,
            () => SelectedFriend != null && SelectedFriend.Status == "READY");
        DeleteFriendForItemCommand = new AsyncRelayCommand<FriendListItemModel>(
            DeleteFriendForItemAsync,
            item => item != null && item.Status == "READY");
        ShowFriendDetailCommand = new AsyncRelayCommand<FriendListItemModel>(
            ShowFriendDetailForItemAsync,
            item => item != null && item.Status == "READY");
    }

    /// <summary>
    /// Returns the store's own instance, so the view binds straight to it and sees every change the
    /// store makes.
    /// </summary>
    public ObservableCollection<FriendListItemModel> Friends => _friendStore.Friends;

    public ObservableCollection<FriendRequestItemModel> IncomingRequests => _friendStore.IncomingRequests;

    public ObservableCollection<FriendRequestItemModel> OutgoingRequests => _friendStore.OutgoingRequests;

    /// <summary>
    /// Created once in the constructor and owned here; searches clear and refill it rather than
    /// replacing it, which keeps the CollectionChanged subscription valid.
    /// </summary>
    public ObservableCollection<UserSearchItemModel> SearchResults { get; }

    public FriendListItemModel? SelectedFriend
    {
        get => _selectedFriend;
        set
        {
            // SetProperty returns true only when the value really changed, so reselecting the same
            // friend, as the item commands may do, raises nothing.
            if (SetProperty(ref _selectedFriend, value))
            {
                StartPrivateChatCommand.RaiseCanExecuteChanged();
                DeleteFriendCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public FriendRequestItemModel? SelectedIncomingRequest
    {
        get => _selectedIncomingRequest;
        set
        {
            if (SetProperty(ref _selectedIncomingRequest, value))
            {
                ApproveCommand.RaiseCanExecuteChanged();
                RejectCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public UserSearchItemModel? SelectedSearchUser
    {
        get => _selectedSearchUser;
        set
        {
            if (SetProperty(ref _selectedSearchUser, value))
            {
                SendFriendRequestCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string SearchKeyword
    {
        get => _searchKeyword;
        set
        {
            if (SetProperty(ref _searchKeyword, value))
            {
                SearchUsersCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string ActionStatus
    {
        get => _actionStatus;
        set => SetProperty(ref _actionStatus, value);
    }

    public bool ShowSearchResults
    {
        get => _showSearchResults;
        set
        {
            // HasSearchResults depends on this flag and on the result count; this setter covers
            // the flag and OnCollectionsChanged covers the count.
            if (SetProperty(ref _showSearchResults, value))
            {
                OnPropertyChanged(nameof(HasSearchResults));
            }
        }
    }

    /// <summary>
    /// For example, three results with ShowSearchResults false still gives false.
    /// </summary>
    public bool HasSearchResults => ShowSearchResults && SearchResults.Count > 0;

    public bool HasIncomingRequests => IncomingRequests.Count > 0;

    public bool HasOutgoingRequests => OutgoingRequests.Count > 0;

    /// <summary>
    /// The store raises no notification for this value, so LoadMoreFriendsAsync and
    /// RefreshFriendsAsync raise it by hand after each load.
    /// </summary>
    public bool HasMoreFriends => _friendStore.HasMoreFriends;

    public bool ShowIds
    {
        get => _showIds;
        set => SetProperty(ref _showIds, value);
    }

    public AsyncRelayCommand ApproveCommand { get; }

    public AsyncRelayCommand RejectCommand { get; }

    public AsyncRelayCommand<FriendRequestItemModel> ApproveRequestCommand { get; }

    public AsyncRelayCommand<FriendRequestItemModel> RejectRequestCommand { get; }

    public AsyncRelayCommand RefreshRequestsCommand { get; }

    public AsyncRelayCommand RefreshFriendsCommand { get; }

    public AsyncRelayCommand SearchUsersCommand { get; }

    public AsyncRelayCommand SendFriendRequestCommand { get; }

    public AsyncRelayCommand<UserSearchItemModel> SendFriendRequestForItemCommand { get; }

    public AsyncRelayCommand StartPrivateChatCommand { get; }

    public AsyncRelayCommand<FriendListItemModel> StartPrivateChatForItemCommand { get; }

    public AsyncRelayCommand DeleteFriendCommand { get; }

    public AsyncRelayCommand<FriendListItemModel> DeleteFriendForItemCommand { get; }

    public AsyncRelayCommand<FriendListItemModel> ShowFriendDetailCommand { get; }

    /// <summary>
    /// Raised only when ConversationStore returns a non-null conversation, after ActionStatus is
    /// set.
    /// </summary>
    public event Action<ConversationListItemModel>? PrivateConversationReady;

    /// <summary>
    /// Carries the removed friend's user id and is raised only after the store reports success,
    /// before SelectedFriend is cleared.
    /// </summary>
    public event Action<string>? FriendDeleted;

    /// <summary>
    /// Clears search and status state only; the selected friend and the selected incoming request
    /// are kept. Emptying SearchKeyword also disables SearchUsersCommand.
    /// </summary>
    public void ResetManagementView()
    {
        SearchKeyword = string.Empty;
        SearchResults.Clear();
        ShowSearchResults = false;
        SelectedSearchUser = null;
        ActionStatus = string.Empty;
    }

    /// <summary>
    /// Reads SelectedIncomingRequest and sends the "APPROVED" decision for its RequestId; with no
    /// selection it returns without changing ActionStatus. The store's boolean result picks the
    /// success or failure text.
    /// </summary>
    private async Task ApproveAsync()
    {
        try
        {
            if (SelectedIncomingRequest != null)
            {
                var success = await _friendStore.HandleIncomingRequestAsync(
                    _friendApiClient,
                    _accessToken,
                    SelectedIncomingRequest.RequestId,
                    "APPROVED");
                ActionStatus = success ? "已同意好友申请" : "处理好友申请失败";
            }
        }
        catch (Exception exception)
        {
            // The exception is not rethrown, so the command finishes normally with the message
            // shown as status.
            await _logService.WriteAsync("ERROR", "FRIEND_VM", "Approve command failed", exception);
            ActionStatus = exception.Message;
        }
    }

    private async Task RejectAsync()
    {
        try
        {
            if (SelectedIncomingRequest != null)
            {
                var success = await _friendStore.HandleIncomingRequestAsync(
                    _friendApiClient,
                    _accessToken,
                    SelectedIncomingRequest.RequestId,
                    "REJECTED");
                ActionStatus = success ? "已拒绝好友申请" : "处理好友申请失败";
            }
        }
        catch (Exception exception)
        {
            await _logService.WriteAsync("ERROR", "FRIEND_VM", "Reject command failed", exception);
            ActionStatus = exception.Message;
        }
    }

    /// <summary>
    /// Setting the selection first lets ApproveAsync read it and raises CanExecuteChanged on the
    /// selection-bound commands; the request stays selected afterwards.
    /// </summary>
    private async Task ApproveRequestAsync(FriendRequestItemModel? request)
    {
        if (request == null)
        {
            return;
        }

        SelectedIncomingRequest = request;
        await ApproveAsync();
    }

    private async Task RejectRequestAsync(FriendRequestItemModel? request)
    {
        if (request == null)
        {
            return;
        }

        SelectedIncomingRequest = request;
        await RejectAsync();
    }

    /// <summary>
    /// Only a success text is set here; the Has request flags update through the collection events
    /// the store's refresh triggers.
    /// </summary>
    private async Task RefreshRequestsAsync()
    {
        try
        {
            await _friendStore.RefreshRequestsAsync(_friendApiClient, _accessToken);
            ActionStatus = "已刷新好友申请列表";
        }
        catch (Exception exception)
        {
            await _logService.WriteAsync("ERROR", "FRIEND_VM", "Refresh requests failed", exception);
            ActionStatus = exception.Message;
        }
    }

    /// <summary>
    /// Public rather than a command, and asks the store for the next friend page; on success it
    /// sets no status, only re-raises HasMoreFriends.
    /// </summary>
    public async Task LoadMoreFriendsAsync()
    {
        try
        {
            await _friendStore.LoadNextFriendPageAsync(_friendApiClient, _accessToken);
            OnPropertyChanged(nameof(HasMoreFriends));
        }
        catch (Exception exception)
        {
            await _logService.WriteAsync("ERROR", "FRIEND_VM", "Load more friends failed", exception);
            ActionStatus = exception.Message;
        }
    }

    /// <summary>
    /// Uses LoadFriendsAsync instead of the next-page call, then re-raises HasMoreFriends because
    /// the store does not notify it.
    /// </summary>
    private async Task RefreshFriendsAsync()
    {
        try
        {
            await _friendStore.LoadFriendsAsync(_friendApiClient, _accessToken);
            OnPropertyChanged(nameof(HasMoreFriends));
            ActionStatus = "已刷新好友列表";
        }
        catch (Exception exception)
        {
            await _logService.WriteAsync("ERROR", "FRIEND_VM", "Refresh friends failed", exception);
            ActionStatus = exception.Message;
        }
    }

    private async Task SearchUsersAsync()
    {
        try
        {
            // Trimmed before use, so "  bob " searches for "bob"; a whitespace-only keyword
            // returns before the old results are cleared.
            var keyword = SearchKeyword.Trim();
            if (string.IsNullOrWhiteSpace(keyword))
            {
                return;
            }

            // Cleared before the request, so a failed or throwing call leaves an empty list. Rows
            // are added only when Code is "OK" and Data is non-null; any other response counts as
            // no match.
            SearchResults.Clear();
            var response = await _userApiClient.SearchUsersAsync(keyword, _accessToken);
            if (response?.Code == "OK" && response.Data != null)
            {
                foreach (var item in response.Data)
                {
                    SearchResults.Add(new UserSearchItemModel
                    {
                        UserId = item.UserId,
                        Username = item.Username,
                        Nickname = item.Nickname,
                        Status = item.Status
                    });
                }
            }

            // For example, three rows give ShowSearchResults true and a status containing 3; zero
            // rows hide the results and show the not-found text.
            ShowSearchResults = SearchResults.Count > 0;
            ActionStatus = SearchResults.Count > 0 ? $"找到 {SearchResults.Count} 个匹配用户" : "未找到匹配的用户";
        }
        catch (Exception exception)
        {
            await _logService.WriteAsync("ERROR", "FRIEND_VM", "Search users command failed", exception);
            ActionStatus = exception.Message;
        }
    }

    /// <summary>
    /// The selection-bound path; the null check repeats the CanExecute predicate, which may be
    /// stale when the command runs.
    /// </summary>
    private async Task SendFriendRequestAsync()
    {
        if (SelectedSearchUser == null)
        {
            return;
        }

        await SendFriendRequestForItemAsync(SelectedSearchUser);
    }

    private async Task SendFriendRequestForItemAsync(UserSearchItemModel? targetUser)
    {
        try
        {
            if (targetUser != null)
            {
                // Sends the target's UserId with an empty string as the last argument.
                var result = await _friendStore.SendRequestAsync(
                    _friendApiClient,
                    _accessToken,
                    targetUser.UserId,
                    string.Empty);

                // The store's status text is shown whether the send worked or not.
                ActionStatus = result.message;
                // On success the search state is reset as in ResetManagementView, except
                // ActionStatus keeps the store's message.
                if (result.success)
                {
                    SearchKeyword = string.Empty;
                    SearchResults.Clear();
                    ShowSearchResults = false;
                    SelectedSearchUser = null;
                }
            }
        }
        catch (Exception exception)
        {
            await _logService.WriteAsync("ERROR", "FRIEND_VM", "Send request item command failed", exception);
            ActionStatus = exception.Message;
        }
    }

    /// <summary>
    /// The READY check is repeated because the item path reaches here after setting SelectedFriend
    /// without consulting this command's CanExecute. The friend's UserId and DisplayName are passed
    /// to the store.
    /// </summary>
    private async Task StartPrivateChatAsync()
    {
        try
        {
            if (SelectedFriend != null && SelectedFriend.Status == "READY")
            {
                var conversation = await _conversationStore.GetOrCreatePrivateConversationAsync(
                    _conversationApiClient,
                    _accessToken,
                    SelectedFriend.UserId,
                    SelectedFriend.DisplayName);

                if (conversation != null)
                {
                    ActionStatus = "已进入私聊会话";
                    PrivateConversationReady?.Invoke(conversation);
                }
                else
                {
                    ActionStatus = "创建私聊会话失败";
                }
            }
        }
        catch (Exception exception)
        {
            await _logService.WriteAsync("ERROR", "FRIEND_VM", "Start private chat failed", exception);
            ActionStatus = exception.Message;
        }
    }

    private async Task StartPrivateChatForItemAsync(FriendListItemModel? friend)
    {
        if (friend == null)
        {
            return;
        }

        SelectedFriend = friend;
        await StartPrivateChatAsync();
    }

    /// <summary>
    /// Rechecks READY because DeleteFriendForItemAsync calls this directly, then asks for
    /// confirmation; a declined dialog returns without setting any status.
    /// </summary>
    private async Task DeleteFriendAsync()
    {
        if (SelectedFriend == null || SelectedFriend.Status != "READY")
        {
            return;
        }

        if (!ConfirmDialog.Ask($"确定删除好友 {SelectedFriend.DisplayName} 吗？", "删除好友", null))
        {
            return;
        }

        // The friend is passed explicitly, so the core routine uses it even after SelectedFriend
        // is cleared.
        await DeleteFriendCoreAsync(SelectedFriend);
    }

    private async Task DeleteFriendForItemAsync(FriendListItemModel? friend)
    {
        if (friend == null)
        {
            return;
        }

        SelectedFriend = friend;
        await DeleteFriendAsync();
    }

    private async Task ShowFriendDetailForItemAsync(FriendListItemModel? friend)
    {
        if (friend == null)
        {
            return;
        }

        await _showUserDetailWindow(friend.UserId);
    }

    /// <summary>
    /// A false result from the store sets the failure text and returns before FriendDeleted is
    /// raised, so listeners hear only of removals the store accepted.
    /// </summary>
    private async Task DeleteFriendCoreAsync(FriendListItemModel friend)
    {
        try
        {
            var success = await _friendStore.DeleteFriendAsync(_friendApiClient, _accessToken, friend.UserId);
            if (!success)
            {
                ActionStatus = "删除好友失败";
                return;
            }

            FriendDeleted?.Invoke(friend.UserId);
            ActionStatus = $"已删除好友 {friend.DisplayName}";
            // Clearing the selection raises CanExecuteChanged, which disables
            // StartPrivateChatCommand and DeleteFriendCommand until another friend is chosen.
            SelectedFriend = null;
        }
        catch (Exception exception)
        {
            await _logService.WriteAsync("ERROR", "FRIEND_VM", "Delete friend command failed", exception);
            ActionStatus = exception.Message;
        }
    }

    /// <summary>
    /// The sender is ignored: any change in any of the four collections re-raises all three flags,
    /// so a Friends change also re-raises the request flags.
    /// </summary>
    private void OnCollectionsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        OnPropertyChanged(nameof(HasSearchResults));
        OnPropertyChanged(nameof(HasIncomingRequests));
        OnPropertyChanged(nameof(HasOutgoingRequests));
    }
}
