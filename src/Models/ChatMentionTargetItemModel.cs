/*
 * Bindable entry in a mention picker that pairs a user ID with a display name and tracks whether
 * it is selected. The displayed text is derived from the selection, so toggling IsSelected also
 * notifies DisplayText.
 */
using SecurityChat.Client.ViewModels;

namespace SecurityChat.Client.Models;

public sealed class ChatMentionTargetItemModel : ViewModelBase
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

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (SetProperty(ref _isSelected, value, nameof(IsSelected)))
            {
                OnPropertyChanged(nameof(DisplayText));
            }
        }
    }

    public string DisplayText => IsSelected ? $"@{DisplayName}" : DisplayName;
}
