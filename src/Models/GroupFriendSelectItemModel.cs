using SecurityChat.Client.ViewModels;

namespace SecurityChat.Client.Models;

/// <summary>
/// Bindable entry in the friend picker of group creation and invitation.
/// </summary>
public sealed class GroupFriendSelectItemModel : ViewModelBase
{
    private string _userId = string.Empty;
    private string _displayName = string.Empty;
    private bool _isSelected;

    public string UserId
    {
        get => _userId;
        set => SetProperty(ref _userId, value, nameof(UserId));
    }

    public string DisplayName
    {
        get => _displayName;
        set => SetProperty(ref _displayName, value, nameof(DisplayName));
    }

    // Toggled by a checkbox in the view, so it notifies.
    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value, nameof(IsSelected));
    }
}
