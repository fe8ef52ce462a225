/*
 * Bindable row for the conversation list that holds identity, title, avatar, last message,
 * sequence counters, unread count and a hidden flag. LastMessage is the only stored value with a
 * derived property. Its setter announces LastMessagePreview again, which flattens and shortens the
 * text for a single-line row.
 */
using SecurityChat.Client.ViewModels;

namespace SecurityChat.Client.Models;

public sealed class ConversationListItemModel : ViewModelBase
{
    /// <summary>
    /// Maximum preview length, in characters, before the ellipsis is added.
    /// </summary>
    private const int PreviewMaxLength = 28;

    private string _conversationId = string.Empty;
    private string _type = string.Empty;
    private string _title = string.Empty;
    private string _avatarUrl = string.Empty;
    private string _announcement = string.Empty;
    private string _conversationKey = string.Empty;
    private string _peerUserId = string.Empty;
    private string _lastMessage = string.Empty;
    private DateTime? _lastMessageAt;
    private long _lastMessageSeq;
    private int _unreadCount;
    private long _lastDeliveredSeq;
    private long _lastReadSeq;
    private bool _isHidden;

    public string ConversationId
    {
        get => _conversationId;
        set => SetProperty(ref _conversationId, value);
    }

    public string Type
    {
        get => _type;
        set => SetProperty(ref _type, value);
    }

    public string Title
    {
        get => _title;
        set => SetProperty(ref _title, value);
    }

    public string AvatarUrl
    {
        get => _avatarUrl;
        set => SetProperty(ref _avatarUrl, value);
    }

    public string Announcement
    {
        get => _announcement;
        set => SetProperty(ref _announcement, value);
    }

    public string ConversationKey
    {
        get => _conversationKey;
        set => SetProperty(ref _conversationKey, value);
    }

    public string PeerUserId
    {
        get => _peerUserId;
        set => SetProperty(ref _peerUserId, value);
    }

    public string LastMessage
    {
        get => _lastMessage;
        set
        {
            if (SetProperty(ref _lastMessage, value))
            {
                OnPropertyChanged(nameof(LastMessagePreview));
            }
        }
    }

    /// <summary>
    /// Line breaks become spaces before trimming, so "a\r\nb" becomes "a  b" with two spaces. A
    /// 30-character message keeps its first 28 characters plus "...", 31 in all, and one of exactly
    /// 28 is returned unchanged. Length counts UTF-16 code units.
    /// </summary>
    public string LastMessagePreview
    {
        get
        {
            // Reads the field directly, so null or whitespace-only text gives empty.
            if (string.IsNullOrWhiteSpace(_lastMessage))
            {
                return string.Empty;
            }

            var normalized = _lastMessage.Replace("\r", " ").Replace("\n", " ").Trim();
            return normalized.Length > PreviewMaxLength
                ? normalized[..PreviewMaxLength] + "..."
                : normalized;
        }
    }

    public DateTime? LastMessageAt
    {
        get => _lastMessageAt;
        set => SetProperty(ref _lastMessageAt, value);
    }

    public long LastMessageSeq
    {
        get => _lastMessageSeq;
        set => SetProperty(ref _lastMessageSeq, value);
    }

    public int UnreadCount
    {
        get => _unreadCount;
        set => SetProperty(ref _unreadCount, value);
    }

    public long LastDeliveredSeq
    {
        get => _lastDeliveredSeq;
        set => SetProperty(ref _lastDeliveredSeq, value);
    }

    public long LastReadSeq
    {
        get => _lastReadSeq;
        set => SetProperty(ref _lastReadSeq, value);
    }

    public bool IsHidden
    {
        get => _isHidden;
        set => SetProperty(ref _isHidden, value);
    }
}
