/*
 * Bindable row model for one channel in a channel list, holding its identifiers, title, avatar,
 * announcement, status, creator and the current user's joined and owner flags. Each setter goes
 * through SetProperty from ViewModelBase, so bound views refresh only the field that changed. The
 * two action labels are computed rather than stored; the join label follows IsJoined.
 */
using SecurityChat.Client.ViewModels;

namespace SecurityChat.Client.Models;

public sealed class ChannelListItemModel : ViewModelBase
{
    private string _channelId = string.Empty;
    private string _conversationId = string.Empty;
    private string _title = string.Empty;
    private string _avatarUrl = string.Empty;
    private string _announcement = string.Empty;
    private string _status = string.Empty;
    private string _createdBy = string.Empty;
    private bool _isJoined;
    private bool _isOwner;

    public string ChannelId
    {
        get => _channelId;
        set => SetProperty(ref _channelId, value, nameof(ChannelId));
    }

    public string ConversationId
    {
        get => _conversationId;
        set => SetProperty(ref _conversationId, value, nameof(ConversationId));
    }

    public string Title
    {
        get => _title;
        set => SetProperty(ref _title, value, nameof(Title));
    }

    public string AvatarUrl
    {
        get => _avatarUrl;
        set => SetProperty(ref _avatarUrl, value, nameof(AvatarUrl));
    }

    public string Announcement
    {
        get => _announcement;
        set => SetProperty(ref _announcement, value, nameof(Announcement));
    }

    public string Status
    {
        get => _status;
        set => SetProperty(ref _status, value, nameof(Status));
    }

    public string CreatedBy
    {
        get => _createdBy;
        set => SetProperty(ref _createdBy, value, nameof(CreatedBy));
    }

    public bool IsJoined
    {
        get => _isJoined;
        set
        {
            if (SetProperty(ref _isJoined, value, nameof(IsJoined)))
            {
                OnPropertyChanged(nameof(JoinActionText));
            }
        }
    }

    public bool IsOwner
    {
        get => _isOwner;
        set => SetProperty(ref _isOwner, value, nameof(IsOwner));
    }

    /// <summary>
    /// Recomputed on every read: one label while IsJoined is true, the other while it is false.
    /// </summary>
    public string JoinActionText => IsJoined ? "已加入" : "加入";

    /// <summary>
    /// Constant label that never changes, so it needs no change notification.
    /// </summary>
    public string ChatActionText => "聊天";
}
