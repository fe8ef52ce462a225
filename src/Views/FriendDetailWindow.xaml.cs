using System.Windows;

namespace SecurityChat.Client.Views;

/// <summary>
/// Read-only profile card of another user. Serves both FriendDetailViewModel and
/// GroupMemberDetailViewModel, which share their property names; the member-only rows stay empty
/// for a friend.
/// </summary>
public partial class FriendDetailWindow : Window
{
    public FriendDetailWindow()
    {
        InitializeComponent();
    }
}
