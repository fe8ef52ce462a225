/*
 * Backs the group-chat screen: it pages the user's group conversations from the server into
 * GroupConversations, loads the members of the selected group, and runs the create, invite,
 * remove, admin, transfer, leave and dissolve requests. Setting SelectedGroup is the hub: it
 * re-evaluates commands and starts a member load, and that load sets CurrentUserGroupRole, whose
 * setter refreshes every role-dependent flag and command. Friends is rebuilt from the friend store
 * minus SelectedFriends and, while the invite panel is open, minus current members, so panel state
 * must be set before RefreshFriends runs. Every server action reports its result through
 * ActionStatus, whose text also sets IsActionStatusError.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using SecurityChat.Client.Contracts.Http;
using SecurityChat.Client.Helpers;
using SecurityChat.Client.Models;
using SecurityChat.Client.Services.Http;
using SecurityChat.Client.Stores;
using SecurityChat.Client.Views;

namespace SecurityChat.Client.ViewModels.Groups;

public sealed class GroupChatViewModel : ViewModelBase
{
	private readonly ConversationStore _conversationStore;
	private readonly ConversationApiClient _conversationApiClient;
	private readonly FileApiClient _fileApiClient;
	private readonly FriendStore _friendStore;
	/// <summary>
	/// Callback that shows one member's details; ShowGroupMemberDetailAsync awaits it, so whatever
	/// window it opens is owned by the caller.
	/// </summary>
	private readonly Func<GroupMemberItemModel, Task> _showGroupMemberDetailWindow;
	private readonly string _accessToken;
	private readonly string _currentUserId;
	private bool _isActionStatusError;
	private bool _isCreatePanelOpen;
	private bool _isInvitePanelOpen;
	/// <summary>
	/// Set only for the span of one LoadGroupPageAsync call, so a page request is never started
	/// while another is in flight.
	/// </summary>
	private bool _isLoadingGroups;
	private string _groupName = string.Empty;
	private string _actionStatus = string.Empty;
	private ConversationListItemModel? _selectedGroup;
	private string _currentUserGroupRole = string.Empty;
	private GroupMemberItemModel? _selectedGroupMember;
	/// <summary>
	/// Stays 0 until the first refresh, which sets it to 1; LoadNextGroupPageAsync increments it
	/// before each next-page request.
	/// </summary>
	private int _currentPage = 0;
	private const int PageSize = 10;
	/// <summary>
	/// Starts true so the first scroll request may load; each successful page sets it from whether
	/// that page came back full.
	/// </summary>
	private bool _hasMoreGroups = true;
	/// <summary>
	/// Only stored and notified here; nothing else in this class reads it.
	/// </summary>
	private bool _showIds = false;

	public event Action<ConversationListItemModel>? GroupConversationCreated;
	public event Action<ConversationListItemModel>? GroupConversationEnterRequested;

	public GroupChatViewModel(
		ConversationStore conversationStore,
		ConversationApiClient conversationApiClient,
		FileApiClient fileApiClient,
		FriendStore friendStore,
		Func<GroupMemberItemModel, Task> showGroupMemberDetailWindow,
		string accessToken,
		string currentUserId)
	{
		_conversationStore = conversationStore;
		_conversationApiClient = conversationApiClient;
		_fileApiClient = fileApiClient;
		_friendStore = friendStore;
		_showGroupMemberDetailWindow = showGroupMemberDetailWindow;
		_accessToken = accessToken;
		_currentUserId = currentUserId;

		// The collections are created before the commands and before RefreshFriends runs, because
		// the CanExecute lambdas and RefreshFriends read SelectedFriends and GroupMembers.
		GroupConversations = new ObservableCollection<ConversationListItemModel>();
		Friends = new ObservableCollection<GroupFriendSelectItemModel>();
		SelectedFriends = new ObservableCollection<GroupFriendSelectItemModel>();
		GroupMembers = new ObservableCollection<GroupMemberItemModel>();

		OpenCreatePanelCommand = new AsyncRelayCommand(OpenCreatePanelAsync);
		CloseOverlayCommand = new AsyncRelayCommand(CloseOverlayAsync);
		// This predicate and the role-based ones below read CurrentUserGroupRole, which is why its
		// setter raises CanExecuteChanged for those commands.
		OpenInvitePanelCommand = new AsyncRelayCommand(OpenInvitePanelAsync, () => CanManageMembers);
		EnterGroupChatCommand = new AsyncRelayCommand<ConversationListItemModel>(EnterGroupChatAsync, group => group != null);
		// CreateGroupCommand and ConfirmInviteMembersCommand depend on SelectedFriends.Count, so
		// RaiseSelectionStateChanged must run after every change to that collection.
		CreateGroupCommand = new AsyncRelayCommand(CreateGroupAsync, () => SelectedFriends.Count > 0);
		AddSelectedFriendCommand = new AsyncRelayCommand<GroupFriendSelectItemModel>(AddSelectedFriendAsync, friend => friend != null);
		RemoveSelectedFriendCommand = new AsyncRelayCommand<GroupFriendSelectItemModel>(RemoveSelectedFriendAsync, friend => friend != null);
		RemoveGroupMemberCommand = new AsyncRelayCommand<GroupMemberItemModel>(RemoveGroupMemberAsync, member => member != null && CanRemoveMembers);
		ToggleAdminCommand = new AsyncRelayCommand<GroupMemberItemModel>(ToggleAdminAsync, member => member != null && CanSetAdmin);
		ShowGroupMemberDetailCommand = new AsyncRelayCommand<GroupMemberItemModel>(ShowGroupMemberDetailAsync, member => member != null);
		ShowGroupDetailCommand = new AsyncRelayCommand(ShowGroupDetailAsync, () => SelectedGroup != null);
		ShowGroupDetailForItemCommand = new AsyncRelayCommand<ConversationListItemModel>(ShowGroupDetailForItemAsync, item => item != null);
		TransferOwnerCommand = new AsyncRelayCommand(TransferOwnerAsync, () => CanTransferOwner && SelectedGroupMember != null);
		LeaveGroupCommand = new AsyncRelayCommand(LeaveGroupAsync, () => CanLeaveGroup);
		DissolveGroupCommand = new AsyncRelayCommand(DissolveGroupAsync, () => CanDissolveGroup);
		ConfirmInviteMembersCommand = new AsyncRelayCommand(ConfirmInviteMembersAsync, () => SelectedFriends.Count > 0 && SelectedGroup != null);
		ClearSelectedFriendsCommand = new AsyncRelayCommand(ClearSelectedFriendsAsync);
		RefreshGroupsCommand = new AsyncRelayCommand(RefreshGroupsAsync);

		// Any change to the friend store's list rebuilds Friends, so the picker follows friends
		// added or removed elsewhere.
		_friendStore.Friends.CollectionChanged += OnFriendCollectionChanged;

		RefreshFriends();
		// Not awaited: the first page arrives later, and its reset path then selects a group,
		// which starts the member load.
		RefreshGroupConversations();
	}

	public ObservableCollection<ConversationListItemModel> GroupConversations { get; }
	public ObservableCollection<GroupFriendSelectItemModel> Friends { get; }
	public ObservableCollection<GroupFriendSelectItemModel> SelectedFriends { get; }
	public ObservableCollection<GroupMemberItemModel> GroupMembers { get; }

	public bool IsCreatePanelOpen
	{
		get => _isCreatePanelOpen;
		set => SetProperty(ref _isCreatePanelOpen, value);
	}

	public bool IsInvitePanelOpen
	{
		get => _isInvitePanelOpen;
		set => SetProperty(ref _isInvitePanelOpen, value);
	}

	public ConversationListItemModel? SelectedGroup
	{
		get => _selectedGroup;
		set
		{
			// SetProperty returns false when the value is unchanged, so re-assigning the same
			// group neither re-raises commands nor reloads members.
			if (!SetProperty(ref _selectedGroup, value))
			{
				return;
			}

			EnterGroupChatCommand.RaiseCanExecuteChanged();
			LeaveGroupCommand.RaiseCanExecuteChanged();
			DissolveGroupCommand.RaiseCanExecuteChanged();
			ShowGroupDetailCommand.RaiseCanExecuteChanged();

			// Fire-and-forget; LoadGroupMembersAsync compares against SelectedGroup after its
			// await, so a quicker later selection is not overwritten by an older response.
			_ = LoadGroupMembersAsync();
		}
	}

	public GroupMemberItemModel? SelectedGroupMember
	{
		get => _selectedGroupMember;
		set
		{
			if (SetProperty(ref _selectedGroupMember, value))
			{
				TransferOwnerCommand.RaiseCanExecuteChanged();
			}
		}
	}

	public string GroupName
	{
		get => _groupName;
		set => SetProperty(ref _groupName, value);
	}

	public string ActionStatus
	{
		get => _actionStatus;
		set
		{
			if (SetProperty(ref _actionStatus, value))
			{
				// Runs only when the text actually changed, so HasActionStatus and
				// IsActionStatusError stay in step with the stored value.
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

	public string CurrentUserGroupRole
	{
		get => _currentUserGroupRole;
		set
		{
			if (!SetProperty(ref _currentUserGroupRole, value))
			{
				return;
			}

			// The Can* properties are computed from the role and have no setters, so each must be
			// announced by hand here, and the commands' CanExecute re-queried.
			OnPropertyChanged(nameof(CanManageMembers));
			OnPropertyChanged(nameof(CanSetAdmin));
			OnPropertyChanged(nameof(CanRemoveMembers));
			OnPropertyChanged(nameof(CanTransferOwner));
			OnPropertyChanged(nameof(CanLeaveGroup));
			OnPropertyChanged(nameof(CanDissolveGroup));
			OpenInvitePanelCommand.RaiseCanExecuteChanged();
			ShowGroupDetailCommand.RaiseCanExecuteChanged();
			TransferOwnerCommand.RaiseCanExecuteChanged();
			LeaveGroupCommand.RaiseCanExecuteChanged();
			DissolveGroupCommand.RaiseCanExecuteChanged();
			RemoveGroupMemberCommand.RaiseCanExecuteChanged();
			ToggleAdminCommand.RaiseCanExecuteChanged();
		}
	}

	public bool HasSelectedFriends => SelectedFriends.Count > 0;
	public bool HasGroups => GroupConversations.Count > 0;
	public bool HasGroupMembers => GroupMembers.Count > 0;
	public bool HasAvailableFriends => Friends.Count > 0;
	public bool HasMoreGroups => _hasMoreGroups;

	public bool ShowIds
	{
		get => _showIds;
		set => SetProperty(ref _showIds, value);
	}

	/// <summary>
	/// Roles are matched ignoring case, so "owner" and "OWNER" both count; an empty role (no
	/// selection, or the user not found in the member list) grants nothing.
	/// </summary>
	public bool CanManageMembers =>
		string.Equals(CurrentUserGroupRole, "OWNER", StringComparison.OrdinalIgnoreCase) ||
		string.Equals(CurrentUserGroupRole, "ADMIN", StringComparison.OrdinalIgnoreCase);

	public bool CanSetAdmin => string.Equals(CurrentUserGroupRole, "OWNER", StringComparison.OrdinalIgnoreCase);

	public bool CanRemoveMembers => CanManageMembers;

	public bool CanTransferOwner => string.Equals(CurrentUserGroupRole, "OWNER", StringComparison.OrdinalIgnoreCase);

	/// <summary>
	/// The owner cannot leave, only dissolve; every other role, including an empty one, may leave
	/// once a group is selected.
	/// </summary>
	public bool CanLeaveGroup => SelectedGroup != null && !string.Equals(CurrentUserGroupRole, "OWNER", StringComparison.OrdinalIgnoreCase);

	public bool CanDissolveGroup => SelectedGroup != null && string.Equals(CurrentUserGroupRole, "OWNER", StringComparison.OrdinalIgnoreCase);

	public AsyncRelayCommand OpenCreatePanelCommand { get; }
	public AsyncRelayCommand CloseOverlayCommand { get; }
	public AsyncRelayCommand OpenInvitePanelCommand { get; }
	public AsyncRelayCommand<ConversationListItemModel> EnterGroupChatCommand { get; }
	public AsyncRelayCommand CreateGroupCommand { get; }
	public AsyncRelayCommand<GroupFriendSelectItemModel> AddSelectedFriendCommand { get; }
	public AsyncRelayCommand<GroupFriendSelectItemModel> RemoveSelectedFriendCommand { get; }
	public AsyncRelayCommand<GroupMemberItemModel> RemoveGroupMemberCommand { get; }
	public AsyncRelayCommand<GroupMemberItemModel> ToggleAdminCommand { get; }
	public AsyncRelayCommand<GroupMemberItemModel> ShowGroupMemberDetailCommand { get; }
	public AsyncRelayCommand ShowGroupDetailCommand { get; }
	public AsyncRelayCommand<ConversationListItemModel> ShowGroupDetailForItemCommand { get; }
	public AsyncRelayCommand TransferOwnerCommand { get; }
	public AsyncRelayCommand LeaveGroupCommand { get; }
	public AsyncRelayCommand DissolveGroupCommand { get; }
	public AsyncRelayCommand ConfirmInviteMembersCommand { get; }
	public AsyncRelayCommand ClearSelectedFriendsCommand { get; }
	public AsyncRelayCommand RefreshGroupsCommand { get; }

	public void RefreshGroupConversations()
	{
		_ = RefreshGroupsAsync();
	}

	public void RefreshFriends()
	{
		// Existing members are hidden only while inviting; when creating a group all friends
		// remain selectable.
		var excludedFriendIds = IsInvitePanelOpen
			? GroupMembers.Select(x => x.UserId).ToHashSet(StringComparer.Ordinal)
			: new HashSet<string>(StringComparer.Ordinal);

		// The list is rebuilt from scratch, so calling this repeatedly never duplicates entries.
		Friends.Clear();

		foreach (var friend in _friendStore.Friends)
		{
			// Friends already picked are left out, so a friend appears in either Friends or
			// SelectedFriends but not both.
			if (SelectedFriends.Any(x => x.UserId == friend.UserId))
			{
				continue;
			}

			if (excludedFriendIds.Contains(friend.UserId))
			{
				continue;
			}

			Friends.Add(new GroupFriendSelectItemModel
			{
				UserId = friend.UserId,
				DisplayName = friend.DisplayName
			});
		}

		OnPropertyChanged(nameof(HasAvailableFriends));
	}

	private async Task RefreshGroupsAsync()
	{
		// A refresh always restarts at page 1 and, with reset, replaces the list instead of
		// appending to it.
		_currentPage = 1;
		await LoadGroupPageAsync(reset: true);
	}

	/// <summary>
	/// Guarded by _isLoadingGroups and _hasMoreGroups so repeated scroll triggers don't skip pages.
	/// The page number is incremented before loading and rolled back if the request fails.
	/// </summary>
	public async Task LoadNextGroupPageAsync()
	{
		// When a load is running or the last page was short, this returns before incrementing, so
		// the page number is not advanced.
		if (_isLoadingGroups || !_hasMoreGroups)
		{
			return;
		}

		_currentPage++;
		await LoadGroupPageAsync(reset: false);
	}

	private async Task LoadGroupPageAsync(bool reset)
	{
		if (_isLoadingGroups)
		{
			return;
		}

		_isLoadingGroups = true;

		try
		{
			// Page numbers start at 1 and PageSize is 10, so page 3 asks for items 21 to 30.
			var response = await _conversationApiClient.GetMyGroupsAsync(_currentPage, PageSize, _accessToken);

			// A response that is not OK or has no data changes nothing: the current list,
			// HasMoreGroups and the selection stay as they were, and a next page is asked again.
			if (response?.Code == "OK" && response.Data != null)
			{
				// The selection's id is read after the await, so a group selected while the
				// request was pending (as CreateGroupAsync does) is the one kept.
				var selectedConversationId = SelectedGroup?.ConversationId;

				if (reset)
				{
					GroupConversations.Clear();
				}

				foreach (var item in response.Data)
				{
					// Missing text fields become empty strings and unparsable numbers become 0 (or
					// a null time), so one odd item cannot stop the page from loading.
					var conversationKey = item.ConversationKey ?? string.Empty;

				var model = new ConversationListItemModel
				{
					ConversationId = item.ConversationId ?? string.Empty,
					Type = item.Type ?? string.Empty,
					Title = !string.IsNullOrWhiteSpace(item.Title) ? item.Title : item.ConversationId ?? string.Empty,
					AvatarUrl = item.AvatarUrl ?? string.Empty,
					Announcement = item.Announcement ?? string.Empty,
					ConversationKey = conversationKey,
					PeerUserId = ResolvePeerUserId(item.Type ?? string.Empty, conversationKey, _currentUserId),
					LastMessage = string.Empty,
					LastMessageSeq = long.TryParse(item.LastMessageSeq, out var seq) ? seq : 0,
					LastMessageAt = DateTime.TryParse(item.LastMessageAt, out var ts) ? ts : null,
					UnreadCount = int.TryParse(item.UnreadCount, out var unread) ? unread : 0,
					LastDeliveredSeq = long.TryParse(item.LastDeliveredSeq, out var deliveredSeq) ? deliveredSeq : 0,
					LastReadSeq = long.TryParse(item.LastReadSeq, out var readSeq) ? readSeq : 0,
					IsHidden = item.IsHidden ?? false
				};

					GroupConversations.Add(model);
				}

				// A full page of 10 suggests more may follow; a page of 7 sets HasMoreGroups false
				// and stops further next-page loads.
				_hasMoreGroups = response.Data.Count >= PageSize;

				if (reset)
				{
					// Keeps the previously selected group if its id is still present, otherwise
					// falls back to the first group, or null when the list is empty.
					SelectedGroup = string.IsNullOrWhiteSpace(selectedConversationId)
						? GroupConversations.FirstOrDefault()
						: GroupConversations.FirstOrDefault(x => x.ConversationId == selectedConversationId)
						  ?? GroupConversations.FirstOrDefault();
				}

				OnPropertyChanged(nameof(HasGroups));
				OnPropertyChanged(nameof(HasMoreGroups));
			}
			else if (!reset)
			{
				// Rolls back a failed next page: a failed request for page 3 leaves the counter at
				// 2, so the next call asks for page 3 again.
				_currentPage--;
			}
		}
		finally
		{
			_isLoadingGroups = false;
		}
	}


	/// <summary>
	/// Gives the other participant of a private conversation; group conversations and empty keys
	/// yield an empty string.
	/// </summary>
	private static string ResolvePeerUserId(string type, string conversationKey, string currentUserId)
	{
		if (!string.Equals(type, "PRIVATE", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(conversationKey))
		{
			return string.Empty;
		}

		// The key must split into exactly three non-empty parts; for "k:u1:u2" with current user
		// u1 this returns u2, and with any other current user it returns u1.
		var parts = conversationKey.Split(':', StringSplitOptions.RemoveEmptyEntries);
		if (parts.Length != 3)
		{
			return string.Empty;
		}

		var userA = parts[1];
		var userB = parts[2];

		return string.Equals(userA, currentUserId, StringComparison.Ordinal) ? userB : userA;
	}

	private async Task LoadGroupMembersAsync()
	{
		// Clearing the members and the role before the await hides stale members and disables
		// role-based commands while the new group loads.
		GroupMembers.Clear();
		CurrentUserGroupRole = string.Empty;
		SelectedGroupMember = null;
		OnPropertyChanged(nameof(HasGroupMembers));

		if (SelectedGroup == null)
		{
			return;
		}

		var group = SelectedGroup;
		var response = await _conversationApiClient.GetConversationMembersAsync(group.ConversationId, _accessToken);
		// Another group was selected meanwhile; its own load fills the list.
		if (group != SelectedGroup)
		{
			return;
		}

		if (response?.Code != "OK" || response.Data == null)
		{
			// A failure leaves the list empty and the role cleared, so management commands remain
			// disabled.
			ActionStatus = response?.Message ?? string.Empty;
			return;
		}

		// CanRemove and CanToggleAdmin are computed per row from CurrentUserGroupRole, so the
		// current user's role is found before any row is built, wherever that user is listed.
		CurrentUserGroupRole = response.Data.FirstOrDefault(x => x.UserId == _currentUserId)?.Role ?? string.Empty;
		// Cleared again because two loads for the same group can both pass the check above; each
		// then refills from an empty list, so members are not listed twice.
		GroupMembers.Clear();
		foreach (var member in response.Data)
		{
			// The display name falls back from nickname to username to user id, skipping blank
			// values.
			var displayName = !string.IsNullOrWhiteSpace(member.Nickname)
				? member.Nickname
				: !string.IsNullOrWhiteSpace(member.Username)
					? member.Username
					: member.UserId;

			GroupMembers.Add(new GroupMemberItemModel
			{
				UserId = member.UserId,
				DisplayName = displayName,
				AvatarUrl = member.AvatarUrl,
				Role = member.Role,
				CanRemove = CanRemoveMembers
					&& member.UserId != _currentUserId
					&& !string.Equals(member.Role, "OWNER", StringComparison.OrdinalIgnoreCase)
					&& !(string.Equals(CurrentUserGroupRole, "ADMIN", StringComparison.OrdinalIgnoreCase)
						&& string.Equals(member.Role, "ADMIN", StringComparison.OrdinalIgnoreCase)),
				CanToggleAdmin = CanSetAdmin
					&& member.UserId != _currentUserId
					&& !string.Equals(member.Role, "OWNER", StringComparison.OrdinalIgnoreCase)
			});
		}

		OnPropertyChanged(nameof(HasGroupMembers));
	}

	private async Task OpenCreatePanelAsync()
	{
		// Opening one panel closes the other, so at most one overlay is open through these
		// commands.
		IsCreatePanelOpen = true;
		IsInvitePanelOpen = false;
		ActionStatus = string.Empty;
		GroupName = string.Empty;
		await ClearSelectedFriendsAsync();
	}

	private async Task OpenInvitePanelAsync()
	{
		if (!CanManageMembers || SelectedGroup == null)
		{
			return;
		}

		// The invite flag is set first and the members awaited before RefreshFriends, so friends
		// who are already members are excluded from the list.
		IsInvitePanelOpen = true;
		IsCreatePanelOpen = false;
		ActionStatus = string.Empty;
		await LoadGroupMembersAsync();
		RefreshFriends();
		await ClearSelectedFriendsAsync();
	}

	private async Task CloseOverlayAsync()
	{
		IsCreatePanelOpen = false;
		IsInvitePanelOpen = false;
		ActionStatus = string.Empty;
		GroupName = string.Empty;
		await ClearSelectedFriendsAsync();
	}

	private async Task EnterGroupChatAsync(ConversationListItemModel? group)
	{
		if (group != null)
		{
			SelectedGroup = group;
			// The conversation is fetched through the store rather than using the list item, and
			// the enter event is raised only when that lookup returns something.
			var conversation = await _conversationStore.GetConversationAsync(_conversationApiClient, _accessToken, group.ConversationId, _currentUserId);
			if (conversation != null)
			{
				GroupConversationEnterRequested?.Invoke(conversation);
			}
		}
	}

	private async Task ShowGroupMemberDetailAsync(GroupMemberItemModel? member)
	{
		if (member == null)
		{
			return;
		}

		await _showGroupMemberDetailWindow(member);
	}

	private async Task ShowGroupDetailAsync()
	{
		if (SelectedGroup == null)
		{
			return;
		}

		// The dialog receives the save callback, so edits made in it go through
		// SaveGroupDetailAsync and update this view model's selected group.
		var window = new ConversationDetailWindow
		{
			Owner = Application.Current.MainWindow,
			DataContext = new ConversationDetailViewModel(
				SelectedGroup,
				"群详情",
				CurrentUserGroupRole,
				GroupMembers.Count,
				_fileApiClient,
				_accessToken,
				CanManageMembers,
				SaveGroupDetailAsync)
		};

		// ShowDialog blocks until the window closes; the awaited completed task only lets the
		// method run as a command.
		window.ShowDialog();
		await Task.CompletedTask;
	}

	private async Task ShowGroupDetailForItemAsync(ConversationListItemModel? group)
	{
		if (group == null)
		{
			return;
		}

		SelectedGroup = group; // 设置 SelectedGroup 为当前点击的群组
		await ShowGroupDetailAsync();
	}

	private async Task<ConversationDetailSaveResult> SaveGroupDetailAsync(string title, string? avatarUrl, string? announcement)
	{
		if (SelectedGroup == null)
		{
			return new ConversationDetailSaveResult { Success = false, Message = "未选择群组" };
		}

		// The request carries all three fields as entered, whether or not the user changed each
		// one.
		var response = await _conversationApiClient.UpdateConversationAsync(new ConversationUpdateRequest
		{
			ConversationId = SelectedGroup.ConversationId,
			Title = title,
			AvatarUrl = avatarUrl,
			Announcement = announcement
		}, _accessToken);

		if (response?.Code != "OK" || response.Data == null)
		{
			return new ConversationDetailSaveResult
			{
				Success = false,
				Message = response?.Message ?? "保存群详情失败"
			};
		}

		// 更新 SelectedGroup 和 ConversationStore
		SelectedGroup.Title = string.IsNullOrWhiteSpace(response.Data.Title) ? title : response.Data.Title;
		SelectedGroup.AvatarUrl = response.Data.AvatarUrl ?? avatarUrl;
		SelectedGroup.Announcement = response.Data.Announcement ?? announcement;

		// Writes the edited item back to the shared store without moving it in the conversation
		// order.
		_conversationStore.UpsertWithoutReorder(SelectedGroup);

		return new ConversationDetailSaveResult
		{
			Success = true,
			Title = SelectedGroup.Title,
			AvatarUrl = SelectedGroup.AvatarUrl,
			Announcement = SelectedGroup.Announcement
		};
	}

	private async Task AddSelectedFriendAsync(GroupFriendSelectItemModel? friend)
	{
		// A friend already in SelectedFriends is ignored, so the same user id cannot be added
		// twice.
		if (friend == null || SelectedFriends.Any(x => x.UserId == friend.UserId))
		{
			return;
		}

		// A new item marked as selected is stored, not the picker's own instance, which
		// RefreshFriends then drops from Friends.
		SelectedFriends.Add(new GroupFriendSelectItemModel
		{
			UserId = friend.UserId,
			DisplayName = friend.DisplayName,
			IsSelected = true
		});

		RefreshFriends();
		RaiseSelectionStateChanged();
		ActionStatus = $"已选择 {SelectedFriends.Count} 人";
		await Task.CompletedTask;
	}

	private async Task RemoveSelectedFriendAsync(GroupFriendSelectItemModel? friend)
	{
		if (friend == null)
		{
			return;
		}

		var target = SelectedFriends.FirstOrDefault(x => x.UserId == friend.UserId);
		if (target != null)
		{
			SelectedFriends.Remove(target);
			RefreshFriends();
			RaiseSelectionStateChanged();
			// The count message is cleared when the last friend is removed, so no leftover "0
			// selected" status remains.
			ActionStatus = SelectedFriends.Count == 0 ? string.Empty : $"已选择 {SelectedFriends.Count} 人";
		}

		await Task.CompletedTask;
	}

	private async Task RemoveGroupMemberAsync(GroupMemberItemModel? member)
	{
		// These guards repeat the per-row CanRemove rules, because the command can execute even
		// for rows the UI shows as not removable.
		if (member == null || !CanRemoveMembers || SelectedGroup == null)
		{
			return;
		}

		if (string.Equals(member.Role, "OWNER", StringComparison.OrdinalIgnoreCase))
		{
			return;
		}

		if (string.Equals(CurrentUserGroupRole, "ADMIN", StringComparison.OrdinalIgnoreCase)
			&& string.Equals(member.Role, "ADMIN", StringComparison.OrdinalIgnoreCase))
		{
			return;
		}

		// Nothing is sent if the user declines the confirmation.
		if (!ConfirmDialog.Ask($"确认将成员“{member.DisplayName}”移出群组吗？", "移除成员"))
		{
			return;
		}

		var response = await _conversationApiClient.RemoveGroupMemberAsync(new GroupRemoveMemberRequest
		{
			ConversationId = SelectedGroup.ConversationId,
			TargetUserId = member.UserId
		}, _accessToken);

		// A null response counts as failure; the fallback text contains the failure word, so
		// IsActionStatusError turns on.
		ActionStatus = response?.Code == "OK" ? "成员已移除" : (response?.Message ?? "移除成员失败");
		if (response?.Code == "OK")
		{
			// Reloading members refreshes both the list and the per-row flags after the change.
			await LoadGroupMembersAsync();
		}
	}

	private async Task ToggleAdminAsync(GroupMemberItemModel? member)
	{
		if (member == null || !CanSetAdmin || SelectedGroup == null)
		{
			return;
		}

		if (string.Equals(member.Role, "OWNER", StringComparison.OrdinalIgnoreCase))
		{
			return;
		}

		// The action flips the current role: a plain member is promoted, an admin is demoted.
		var makeAdmin = !string.Equals(member.Role, "ADMIN", StringComparison.OrdinalIgnoreCase);
		var confirmMessage = makeAdmin
			? $"确认将“{member.DisplayName}”设为管理员吗？"
			: $"确认取消“{member.DisplayName}”的管理员身份吗？";

		if (!ConfirmDialog.Ask(confirmMessage, "管理员变更"))
		{
			return;
		}

		var response = await _conversationApiClient.SetGroupAdminAsync(new GroupSetAdminRequest
		{
			ConversationId = SelectedGroup.ConversationId,
			TargetUserId = member.UserId,
			Admin = makeAdmin
		}, _accessToken);

		ActionStatus = response?.Code == "OK"
			? (makeAdmin ? "已设为管理员" : "已取消管理员")
			: (response?.Message ?? "设置管理员失败");

		if (response?.Code == "OK")
		{
			await LoadGroupMembersAsync();
		}
	}

	private async Task TransferOwnerAsync()
	{
		// The target comes from SelectedGroupMember rather than a command parameter, so a member
		// must be selected first.
		if (!CanTransferOwner || SelectedGroup == null || SelectedGroupMember == null)
		{
			return;
		}

		if (string.Equals(SelectedGroupMember.Role, "OWNER", StringComparison.OrdinalIgnoreCase))
		{
			return;
		}

		if (!ConfirmDialog.Ask($"确认将群主转让给“{SelectedGroupMember.DisplayName}”吗？此操作不可撤销。", "群主转让"))
		{
			return;
		}

		var response = await _conversationApiClient.TransferGroupOwnerAsync(new GroupTransferOwnerRequest
		{
			ConversationId = SelectedGroup.ConversationId,
			TargetUserId = SelectedGroupMember.UserId
		}, _accessToken);

		ActionStatus = response?.Code == "OK" ? "群主已转让" : (response?.Message ?? "群主转让失败");
		if (response?.Code == "OK")
		{
			// After a successful transfer the reload finds the user's new role, so owner-only
			// commands become disabled.
			await LoadGroupMembersAsync();
		}
	}

	private async Task LeaveGroupAsync()
	{
		if (!CanLeaveGroup || SelectedGroup == null)
		{
			return;
		}

		if (!ConfirmDialog.Ask($"确认退出群组“{SelectedGroup.Title}”吗？", "退出群组"))
		{
			return;
		}

		// The id is captured before the await, so the removal below targets this group even if the
		// selection changes in between.
		var conversationId = SelectedGroup.ConversationId;
		var response = await _conversationApiClient.LeaveGroupAsync(new GroupLeaveRequest
		{
			ConversationId = conversationId
		}, _accessToken);

		ActionStatus = response?.Code == "OK" ? "已退出群组" : (response?.Message ?? "退出群组失败");
		if (response?.Code == "OK")
		{
			// Only after the server confirms is the group dropped from the store and from this
			// list.
			RemoveConversationFromLists(conversationId);
		}
	}

	private async Task DissolveGroupAsync()
	{
		if (!CanDissolveGroup || SelectedGroup == null)
		{
			return;
		}

		if (!ConfirmDialog.Ask($"确认解散群组“{SelectedGroup.Title}”吗？解散后不可恢复。", "解散群组"))
		{
			return;
		}

		var conversationId = SelectedGroup.ConversationId;
		var response = await _conversationApiClient.DissolveGroupAsync(new GroupDissolveRequest
		{
			ConversationId = conversationId
		}, _accessToken);

		ActionStatus = response?.Code == "OK" ? "群组已解散" : (response?.Message ?? "解散群组失败");
		if (response?.Code == "OK")
		{
			RemoveConversationFromLists(conversationId);
		}
	}

	private async Task ConfirmInviteMembersAsync()
	{
		if (SelectedGroup == null || SelectedFriends.Count == 0)
		{
			return;
		}

		var response = await _conversationApiClient.InviteGroupMemberAsync(new GroupInviteRequest
		{
			ConversationId = SelectedGroup.ConversationId,
			InviteeUserIds = SelectedFriends.Select(f => f.UserId).ToList()
		}, _accessToken);

		// Failure leaves the panel open and the selection intact, so the user can retry.
		if (response?.Code != "OK")
		{
			ActionStatus = response?.Message ?? "添加群成员失败";
			return;
		}

		ActionStatus = "已添加群成员";
		// The panel is closed before clearing, so the RefreshFriends inside
		// ClearSelectedFriendsAsync no longer hides existing members.
		IsInvitePanelOpen = false;
		await ClearSelectedFriendsAsync();
		await LoadGroupMembersAsync();
	}

	private async Task ClearSelectedFriendsAsync()
	{
		SelectedFriends.Clear();
		RefreshFriends();
		RaiseSelectionStateChanged();
		await Task.CompletedTask;
	}

	private async Task CreateGroupAsync()
	{
		try
		{
			if (SelectedFriends.Count == 0)
			{
				return;
			}

			// A blank name becomes a timestamped default from local time; on 5 March at 14:07 the
			// suffix is "03051407".
			var groupName = string.IsNullOrWhiteSpace(GroupName)
				? $"群聊-{DateTime.Now:MMddHHmm}"
				: GroupName.Trim();

			var response = await _conversationApiClient.CreateGroupConversationAsync(new CreateGroupConversationRequest
			{
				Name = groupName,
				MemberUserIds = SelectedFriends.Select(x => x.UserId).ToList()
			}, _accessToken);

			if (response?.Code == "OK" && response.Data != null)
			{
				// Built locally from the request, with the creation time as last-message time, so
				// the new group can be shown before the server list reloads.
				var conversation = new ConversationListItemModel
				{
					ConversationId = response.Data.ConversationId,
					Type = "GROUP",
					Title = groupName,
					LastMessage = string.Empty,
					LastMessageAt = DateTime.UtcNow,
					UnreadCount = 0
				};

				_conversationStore.AddOrUpdate(conversation);
				// The refresh is not awaited, so the list may not yet hold the new group; the next
				// line then selects the local model, and the reset load reselects it by id once it
				// arrives.
				RefreshGroupConversations();
				SelectedGroup = GroupConversations.FirstOrDefault(x => x.ConversationId == conversation.ConversationId) ?? conversation;
				GroupConversationCreated?.Invoke(conversation);
				ActionStatus = "群聊创建成功";
				IsCreatePanelOpen = false;
				GroupName = string.Empty;
				await ClearSelectedFriendsAsync();
			}
			else
			{
				ActionStatus = response?.Message ?? "群聊创建失败";
			}
		}
		catch (Exception ex)
		{
			// Any exception thrown during creation is reported as status text instead of leaving
			// the command.
			ActionStatus = ex.Message;
		}
	}

	private void RemoveConversationFromLists(string conversationId)
	{
		// Removes the group from the shared store as well as from this screen's list.
		_conversationStore.Remove(conversationId);

		var group = GroupConversations.FirstOrDefault(x => x.ConversationId == conversationId);
		if (group != null)
		{
			GroupConversations.Remove(group);
		}

		OnPropertyChanged(nameof(HasGroups));

		// Selecting the first remaining group (or null) starts its member load; the clearing below
		// resets member state until that load fills it.
		SelectedGroup = GroupConversations.FirstOrDefault();
		GroupMembers.Clear();
		CurrentUserGroupRole = string.Empty;
		SelectedGroupMember = null;
		OnPropertyChanged(nameof(HasGroupMembers));
	}

	private void UpdateActionStatusFlags(string? value)
	{
		// A status counts as an error when it contains "失败", "错误" or "Exception", checked ignoring
		// case; any other text shows as a normal message.
		var hasError = !string.IsNullOrWhiteSpace(value)
			&& (value.Contains("失败", StringComparison.OrdinalIgnoreCase)
				|| value.Contains("错误", StringComparison.OrdinalIgnoreCase)
				|| value.Contains("Exception", StringComparison.OrdinalIgnoreCase));

		if (_isActionStatusError != hasError)
		{
			// Writes the field directly and notifies only on an actual change, the same effect as
			// the private setter.
			_isActionStatusError = hasError;
			OnPropertyChanged(nameof(IsActionStatusError));
		}

		OnPropertyChanged(nameof(HasActionStatus));
	}

	/// <summary>
	/// Called after every change to SelectedFriends, since the flags and command predicates it
	/// refreshes are all derived from that collection.
	/// </summary>
	private void RaiseSelectionStateChanged()
	{
		OnPropertyChanged(nameof(HasSelectedFriends));
		OnPropertyChanged(nameof(HasAvailableFriends));
		CreateGroupCommand.RaiseCanExecuteChanged();
		ConfirmInviteMembersCommand.RaiseCanExecuteChanged();
	}

	private void OnFriendCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
	{
		// Rebuilding applies the current panel's exclusions, so a friend added to the store while
		// inviting is still hidden if already a member.
		RefreshFriends();
	}
}
