using SecurityChat.Client.Contracts.Http;
using SecurityChat.Client.Models;
using SecurityChat.Client.Services.Http;
using SecurityChat.Client.Services.Local;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace SecurityChat.Client.Stores;

/// <summary>
/// Holds the paged conversation list and per-user read positions; local read positions persist to
/// disk and are never allowed to move backwards.
/// </summary>
public sealed class ConversationStore
{
    private const int DefaultPageSize = 10;

    private readonly List<ConversationListItemModel> _items = new();
    /// <summary>
    /// Keys are "userId:conversationId", or a bare conversationId for legacy entries written while
    /// no user was set.
    /// </summary>
    private readonly Dictionary<string, long> _localLastReadSeqOverrides = new();
    private readonly LogService _logService;
    private readonly string _localStorePath;

    private int _currentPage = 0;
    private bool _hasMore = true;
    private string _currentUserId = string.Empty;

    public ConversationStore(LogService logService)
    {
        _logService = logService;

        var appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var appFolderPath = Path.Combine(appDataPath, "SecurityChatClient");
        Directory.CreateDirectory(appFolderPath);

        _localStorePath = Path.Combine(appFolderPath, "conversation-read-state.json");
        // Runs before any user id is known, so loaded keys stay unscoped until SetCurrentUserId
        // migrates them.
        LoadLocalStateFromDisk();
    }

    public IReadOnlyList<ConversationListItemModel> Items => _items;

    public bool HasMore => _hasMore;

    public IReadOnlyList<ConversationListItemModel> VisibleItems =>
        _items.Where(ShouldShowInConversationList).ToList();

    /// <summary>
    /// 客户端唯一可见性规则：
    /// 会话仅用 IsHidden 控制。
    /// </summary>
    private bool ShouldShowInConversationList(ConversationListItemModel conversation)
    {
        return !conversation.IsHidden;
    }

    public async Task LoadAsync(ConversationApiClient apiClient, string accessToken, string currentUserId)
    {
        // Page numbers start at 1; LoadNextPageAsync increments from here.
        _currentPage = 1;
        await LoadPageAsync(apiClient, accessToken, currentUserId, reset: true);
    }

    public async Task LoadNextPageAsync(ConversationApiClient apiClient, string accessToken, string currentUserId)
    {
        if (!_hasMore)
        {
            return;
        }

        // The page counter advances even if the request then fails, and a failure sets _hasMore to
        // false, which stops further paging.
        _currentPage++;
        await LoadPageAsync(apiClient, accessToken, currentUserId, reset: false);
    }

    /// <summary>
    /// 新增或更新会话。
    /// 若是已有会话，保留现有列表顺序，不自动置顶。
    /// 若是新会话，则追加到列表末尾。
    /// </summary>
    public void AddOrUpdate(ConversationListItemModel conversation)
    {
        var existing = _items.FirstOrDefault(x => x.ConversationId == conversation.ConversationId);
        if (existing != null)
        {
            CopyConversationFields(existing, conversation);
            // The incoming UnreadCount is passed as the server value, so local read state can
            // still lower it to zero or raise it from sequence numbers.
            ApplyUnreadState(existing, conversation.UnreadCount.ToString());
        }
        else
        {
            ApplyUnreadState(conversation, conversation.UnreadCount.ToString());
            _items.Add(conversation);
        }
    }

    public void UpsertWithoutReorder(ConversationListItemModel conversation)
    {
        var existing = _items.FirstOrDefault(x => x.ConversationId == conversation.ConversationId);
        if (existing != null)
        {
            CopyConversationFields(existing, conversation);
            ApplyUnreadState(existing, conversation.UnreadCount.ToString());
        }
        else
        {
            ApplyUnreadState(conversation, conversation.UnreadCount.ToString());
            _items.Add(conversation);
        }
    }

    public void MarkRead(string conversationId)
    {
        var item = _items.FirstOrDefault(x => x.ConversationId == conversationId);
        if (item != null)
        {
            var localStateKey = BuildLocalStateKey(conversationId);
            // The stored read position only grows, for example a stored 40 with LastMessageSeq 35
            // stays 40.
            _localLastReadSeqOverrides[localStateKey] = Math.Max(
                _localLastReadSeqOverrides.TryGetValue(localStateKey, out var previous) ? previous : 0,
                item.LastMessageSeq);
            item.LastReadSeq = Math.Max(item.LastReadSeq, item.LastMessageSeq);
            item.UnreadCount = 0;
            // Every MarkRead writes the whole map to disk synchronously.
            SaveLocalStateToDisk();
        }
    }

    public void SetCurrentUserId(string? currentUserId)
    {
        var normalizedUserId = currentUserId ?? string.Empty;
        if (string.Equals(_currentUserId, normalizedUserId, StringComparison.Ordinal))
        {
            return;
        }

        _currentUserId = normalizedUserId;
        // Migration runs only when the user id actually changes; switching to an empty id keeps
        // existing keys unchanged.
        MigrateLegacyStateToCurrentUser();
    }

    /// <summary>
    /// 本地消息变更后，更新会话预览并将会话置顶。
    /// </summary>
    public void UpdateLastMessage(string conversationId, string preview, DateTime? sentAt, bool incrementUnread)
    {
        var conversation = _items.FirstOrDefault(x => x.ConversationId == conversationId);
        if (conversation == null)
        {
            return;
        }

        conversation.LastMessage = preview;
        conversation.LastMessageAt = sentAt;

        if (incrementUnread)
        {
            // Only the counter grows here; LastMessageSeq is not advanced, so a later
            // ApplyUnreadState can recompute a different count.
            conversation.UnreadCount += 1;
        }

        MoveToTop(conversation);
    }

    /// <summary>
    /// 仅更新最近消息预览，不影响会话列表顺序。
    /// 用于发送状态刷新、本地 echo 覆盖、服务端最终确认。
    /// </summary>
    public void UpdateLastMessagePreviewOnly(string conversationId, string preview, DateTime? sentAt)
    {
        var conversation = _items.FirstOrDefault(x => x.ConversationId == conversationId);
        if (conversation == null)
        {
            return;
        }

        conversation.LastMessage = preview;

        if (sentAt.HasValue)
        {
            conversation.LastMessageAt = sentAt;
        }
    }

    public void Remove(string conversationId)
    {
        var existing = _items.FirstOrDefault(x => x.ConversationId == conversationId);
        if (existing != null)
        {
            _items.Remove(existing);
        }
    }

    public void RemoveByPeerUserId(string peerUserId)
    {
        if (string.IsNullOrWhiteSpace(peerUserId))
        {
            return;
        }

        var existing = _items.FirstOrDefault(x =>
            string.Equals(x.Type, "PRIVATE", StringComparison.OrdinalIgnoreCase) &&
            string.Equals(x.PeerUserId, peerUserId, StringComparison.Ordinal));

        if (existing != null)
        {
            _items.Remove(existing);
        }
    }

    public async Task<ConversationListItemModel?> GetOrCreatePrivateConversationAsync(
        ConversationApiClient apiClient,
        string accessToken,
        string targetUserId,
        string fallbackTitle)
    {
        var request = new PrivateConversationGetOrCreateRequest
        {
            TargetUserId = targetUserId
        };

        var response = await apiClient.GetOrCreatePrivateConversationAsync(request, accessToken);
        if (response?.Code != "OK" || response.Data == null)
        {
            return null;
        }

        var existing = _items.FirstOrDefault(x => x.ConversationId == response.Data.ConversationId);
        if (existing != null)
        {
            existing.Title = fallbackTitle;
            // An empty server type falls back to "PRIVATE", the same default used when loading the
            // list.
            existing.Type = string.IsNullOrWhiteSpace(response.Data.Type) ? "PRIVATE" : response.Data.Type;
            existing.ConversationKey = response.Data.ConversationKey ?? string.Empty;
            existing.Announcement = response.Data.Announcement ?? string.Empty;
            existing.PeerUserId = targetUserId;

            if (response.Data.IsHidden != null)
            {
                existing.IsHidden = response.Data.IsHidden.Value;
            }

            return existing;
        }

        var created = new ConversationListItemModel
        {
            ConversationId = response.Data.ConversationId,
            Type = string.IsNullOrWhiteSpace(response.Data.Type) ? "PRIVATE" : response.Data.Type,
            Title = fallbackTitle,
            ConversationKey = response.Data.ConversationKey ?? string.Empty,
            Announcement = response.Data.Announcement ?? string.Empty,
            PeerUserId = targetUserId,
            LastMessage = string.Empty,
            LastMessageAt = null,
            UnreadCount = 0,
            IsHidden = response.Data.IsHidden ?? false
        };

        _items.Add(created);
        return created;
    }

    public async Task<ConversationListItemModel?> GetConversationAsync(
        ConversationApiClient apiClient,
        string accessToken,
        string conversationId,
        string currentUserId)
    {
        var response = await apiClient.GetConversationAsync(conversationId, accessToken);
        if (response?.Code != "OK" || response.Data == null)
        {
            return null;
        }

        var existing = _items.FirstOrDefault(x => x.ConversationId == conversationId);
        if (existing != null)
        {
            existing.Type = string.IsNullOrWhiteSpace(response.Data.Type) ? "PRIVATE" : response.Data.Type;
            existing.ConversationKey = response.Data.ConversationKey ?? string.Empty;
            // An empty title falls back to the conversation id so the list never shows a blank
            // row.
            existing.Title = string.IsNullOrWhiteSpace(response.Data.Title) ? conversationId : response.Data.Title;
            existing.AvatarUrl = response.Data.AvatarUrl ?? string.Empty;
            existing.Announcement = response.Data.Announcement ?? string.Empty;

            // Unparseable sequence and time fields leave the existing values untouched instead of
            // resetting them to zero.
            if (long.TryParse(response.Data.LastMessageSeq, out var lastMessageSeq))
            {
                existing.LastMessageSeq = lastMessageSeq;
            }

            if (DateTime.TryParse(response.Data.LastMessageAt, out var lastMessageAt))
            {
                existing.LastMessageAt = lastMessageAt;
            }

            if (long.TryParse(response.Data.LastDeliveredSeq, out var lastDeliveredSeq))
            {
                existing.LastDeliveredSeq = lastDeliveredSeq;
            }

            if (long.TryParse(response.Data.LastReadSeq, out var lastReadSeq))
            {
                existing.LastReadSeq = lastReadSeq;
            }

            // This runs after LastReadSeq is set from the server, so the local read position and
            // the server value are merged with the larger one winning.
            ApplyUnreadState(existing, response.Data.UnreadCount);

            if (response.Data.IsHidden != null)
            {
                existing.IsHidden = response.Data.IsHidden.Value;
            }

            return existing;
        }

        var conversation = new ConversationListItemModel
        {
            ConversationId = response.Data.ConversationId,
            Type = string.IsNullOrWhiteSpace(response.Data.Type) ? "PRIVATE" : response.Data.Type,
            Title = string.IsNullOrWhiteSpace(response.Data.Title) ? conversationId : response.Data.Title,
            AvatarUrl = response.Data.AvatarUrl ?? string.Empty,
            Announcement = response.Data.Announcement ?? string.Empty,
            ConversationKey = response.Data.ConversationKey ?? string.Empty,
            PeerUserId = ResolvePeerUserId(response.Data.Type, response.Data.ConversationKey ?? string.Empty, currentUserId),
            LastMessage = string.Empty,
            LastMessageSeq = long.TryParse(response.Data.LastMessageSeq, out var parsedLastMessageSeq) ? parsedLastMessageSeq : 0,
            LastMessageAt = DateTime.TryParse(response.Data.LastMessageAt, out var parsedLastMessageAt) ? parsedLastMessageAt : null,
            LastDeliveredSeq = long.TryParse(response.Data.LastDeliveredSeq, out var parsedLastDeliveredSeq) ? parsedLastDeliveredSeq : 0,
            LastReadSeq = long.TryParse(response.Data.LastReadSeq, out var parsedLastReadSeq) ? parsedLastReadSeq : 0,
            IsHidden = response.Data.IsHidden ?? false
        };
        ApplyUnreadState(conversation, response.Data.UnreadCount);

        _items.Add(conversation);
        return conversation;
    }

    private async Task LoadPageAsync(
        ConversationApiClient apiClient,
        string accessToken,
        string currentUserId,
        bool reset)
    {
        var response = await apiClient.GetConversationListAsync(_currentPage, DefaultPageSize, accessToken);

        if (response?.Code != "OK" || response.Data == null)
        {
            _hasMore = false;
            return;
        }

        // The list is cleared only once the response is good, so a failed reload keeps it.
        if (reset)
        {
            _items.Clear();
        }

        foreach (var item in response.Data)
        {
            // A conversation already listed, added locally or pushed onto this page by newer
            // activity, is not added twice.
            if (_items.Any(x => x.ConversationId == item.ConversationId))
            {
                continue;
            }

            var conversationKey = item.ConversationKey ?? string.Empty;

            var conversation = new ConversationListItemModel
            {
                ConversationId = item.ConversationId,
                Type = item.Type,
                Title = string.IsNullOrWhiteSpace(item.Title) ? item.ConversationId : item.Title,
                AvatarUrl = item.AvatarUrl ?? string.Empty,
                Announcement = item.Announcement ?? string.Empty,
                ConversationKey = conversationKey,
                PeerUserId = ResolvePeerUserId(item.Type, conversationKey, currentUserId),
                LastMessage = string.Empty,
                LastMessageSeq = long.TryParse(item.LastMessageSeq, out var lastMessageSeq) ? lastMessageSeq : 0,
                LastMessageAt = DateTime.TryParse(item.LastMessageAt, out var lastMessageAt) ? lastMessageAt : null,
                LastDeliveredSeq = long.TryParse(item.LastDeliveredSeq, out var lastDeliveredSeq) ? lastDeliveredSeq : 0,
                LastReadSeq = long.TryParse(item.LastReadSeq, out var lastReadSeq) ? lastReadSeq : 0,
                IsHidden = item.IsHidden ?? false
            };
            ApplyUnreadState(conversation, item.UnreadCount);

            _items.Add(conversation);
        }

        // A full page means there may be more; for example 10 items with page size 10 allow
        // another request, while 7 items end paging. An exactly full final page costs one extra
        // empty request.
        _hasMore = response.Data.Count >= DefaultPageSize;
        await _logService.WriteAsync("INFO", "CONVERSATION", $"Loaded page={_currentPage}, count={response.Data.Count}, hasMore={_hasMore}", null);
    }

    /// <summary>
    /// 反解 conversationKey 得到对端 userId。
    /// 约定格式：private:{userId1}:{userId2}
    /// </summary>
    private static string ResolvePeerUserId(string? type, string? conversationKey, string? currentUserId)
    {
        // Only private conversations have a peer; for every other type the result is empty.
        if (!string.Equals(type, "PRIVATE", StringComparison.OrdinalIgnoreCase))
        {
            return string.Empty;
        }

        if (string.IsNullOrWhiteSpace(conversationKey) ||
            !conversationKey.StartsWith("private:", StringComparison.OrdinalIgnoreCase))
        {
            return string.Empty;
        }

        // Empty segments are dropped, so "private::a:b" still splits into three parts; any other
        // part count yields an empty peer.
        var parts = conversationKey.Split(':', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 3)
        {
            return string.Empty;
        }

        // For "private:u1:u2" with current user u2 the peer is u1. If the current user is in
        // neither slot, the result is empty.
        if (string.Equals(parts[1], currentUserId, StringComparison.Ordinal))
        {
            return parts[2];
        }

        if (string.Equals(parts[2], currentUserId, StringComparison.Ordinal))
        {
            return parts[1];
        }

        return string.Empty;
    }

    /// <summary>
    /// 将会话移动到列表顶部。
    /// </summary>
    private void MoveToTop(ConversationListItemModel conversation)
    {
        var currentIndex = _items.IndexOf(conversation);
        // An item already at the top (index 0) or not in the list (-1) is left alone.
        if (currentIndex <= 0)
        {
            return;
        }

        _items.RemoveAt(currentIndex);
        _items.Insert(0, conversation);
    }

    /// <summary>
    /// 复制目标列表对象的关键字段到原对象，避免替换对象引用导致 UI 绑定不一致。
    /// </summary>
    private static void CopyConversationFields(ConversationListItemModel target, ConversationListItemModel source)
    {
        target.Type = source.Type;
        target.Title = source.Title;
        target.AvatarUrl = source.AvatarUrl;
        target.Announcement = source.Announcement;
        target.ConversationKey = source.ConversationKey;
        target.PeerUserId = source.PeerUserId;
        target.LastMessage = source.LastMessage;
        target.LastMessageSeq = source.LastMessageSeq;
        target.LastMessageAt = source.LastMessageAt;
        // UnreadCount and LastReadSeq copied here are provisional; callers run ApplyUnreadState
        // right after to reconcile them with local state.
        target.UnreadCount = source.UnreadCount;
        target.LastDeliveredSeq = source.LastDeliveredSeq;
        target.LastReadSeq = source.LastReadSeq;
    }

    private void ApplyUnreadState(ConversationListItemModel conversation, string? serverUnreadCount)
    {
        // An empty id produces no usable state key, so the unread count is left exactly as given.
        if (conversation == null || string.IsNullOrWhiteSpace(conversation.ConversationId))
        {
            return;
        }

        var localStateKey = BuildLocalStateKey(conversation.ConversationId);

        // 处理顺序：
        // 1. 优先读取当前用户自己的本地已读状态
        // 2. 然后再吸收服务端返回的 LastReadSeq
        var localReadSeq = 0L;

        if (_localLastReadSeqOverrides.TryGetValue(localStateKey, out var currentUserLocalReadSeq))
        {
            localReadSeq = currentUserLocalReadSeq;
        }
        else
        {
            // 当前用户态尚未初始化时，尝试读取老版本不带用户前缀的本地已读状态。
            if (string.IsNullOrWhiteSpace(_currentUserId) &&
                _localLastReadSeqOverrides.TryGetValue(conversation.ConversationId, out var legacyLocalReadSeq))
            {
                localReadSeq = legacyLocalReadSeq;
            }
        }
        // The read position is the larger of the local and server values, so a stale server value
        // cannot make read messages unread again.
        localReadSeq = Math.Max(localReadSeq, conversation.LastReadSeq);

        conversation.LastReadSeq = localReadSeq;

        var serverUnread = int.TryParse(serverUnreadCount, out var parsedUnread) ? parsedUnread : 0;
        // Counts from sequence numbers only when both are known. For example, last 50 and read 42
        // give 8; otherwise the server count is used.
        var computedUnread = conversation.LastMessageSeq > 0 && localReadSeq > 0
            ? (int)Math.Max(0L, conversation.LastMessageSeq - localReadSeq)
            : serverUnread;
        // The larger of the server and computed counts wins, so a higher server count is kept even
        // when the local estimate is lower.
        conversation.UnreadCount = Math.Max(serverUnread, computedUnread);

        // A local read position at or past the last message forces zero, overriding the server
        // count just applied.
        if (_localLastReadSeqOverrides.TryGetValue(localStateKey, out var currentUserReadSeq) &&
            currentUserReadSeq >= conversation.LastMessageSeq)
        {
            conversation.UnreadCount = 0;
        }
        else if (string.IsNullOrWhiteSpace(_currentUserId) &&
                 _localLastReadSeqOverrides.TryGetValue(conversation.ConversationId, out var legacyReadSeq) &&
                 legacyReadSeq >= conversation.LastMessageSeq)
        {
            conversation.UnreadCount = 0;
        }
    }

    private string BuildLocalStateKey(string conversationId)
    {
        if (string.IsNullOrWhiteSpace(conversationId))
        {
            return string.Empty;
        }

        // With no user set, the key is the bare id, which matches the legacy unscoped format.
        return string.IsNullOrWhiteSpace(_currentUserId)
            ? conversationId
            : $"{_currentUserId}:{conversationId}";
    }

    private void MigrateLegacyStateToCurrentUser()
    {
        if (string.IsNullOrWhiteSpace(_currentUserId))
        {
            return;
        }

        // Legacy keys are the ones without ':'. Scoped keys always contain one because they are
        // built as "userId:conversationId".
        var legacyKeys = _localLastReadSeqOverrides.Keys
            .Where(key => !string.IsNullOrWhiteSpace(key) && !key.Contains(':'))
            .ToList();
        if (legacyKeys.Count == 0)
        {
            return;
        }

        var migrated = false;
        foreach (var legacyKey in legacyKeys)
        {
            var scopedKey = $"{_currentUserId}:{legacyKey}";
            var legacyValue = _localLastReadSeqOverrides[legacyKey];

            if (_localLastReadSeqOverrides.TryGetValue(scopedKey, out var scopedValue))
            {
                // An existing scoped value that is equal or newer wins, so the legacy entry is
                // just dropped; otherwise the legacy value replaces it.
                if (scopedValue >= legacyValue)
                {
                    _localLastReadSeqOverrides.Remove(legacyKey);
                    migrated = true;
                    continue;
                }
            }

            _localLastReadSeqOverrides[scopedKey] = legacyValue;
            _localLastReadSeqOverrides.Remove(legacyKey);
            migrated = true;
        }

        if (migrated)
        {
            SaveLocalStateToDisk();
        }
    }

    private void LoadLocalStateFromDisk()
    {
        if (!File.Exists(_localStorePath))
        {
            return;
        }

        try
        {
            var json = File.ReadAllText(_localStorePath);
            var data = JsonSerializer.Deserialize<Dictionary<string, long>>(json, JsonOptions);
            if (data == null)
            {
                return;
            }

            foreach (var kv in data)
            {
                // Empty keys and non-positive values are skipped when loading, since zero means
                // nothing has been read.
                if (!string.IsNullOrWhiteSpace(kv.Key) && kv.Value > 0)
                {
                    _localLastReadSeqOverrides[kv.Key] = kv.Value;
                }
            }
        }
        catch
        {
            // ignore corrupted local cache
            _localLastReadSeqOverrides.Clear();
        }
    }

    private void SaveLocalStateToDisk()
    {
        try
        {
            var json = JsonSerializer.Serialize(_localLastReadSeqOverrides, JsonOptions);
            File.WriteAllText(_localStorePath, json);
        }
        catch
        {
            // ignore local cache save failure
        }
    }

    /// <summary>
    /// Web defaults are used; the map keys are written as they are stored.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };
}
