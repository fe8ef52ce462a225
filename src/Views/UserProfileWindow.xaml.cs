using System.Windows;

namespace SecurityChat.Client.Views;

/// <summary>
/// The signed-in user's own profile: avatar, nickname, gender, birthday and signature, saved
/// through UserProfileViewModel.
/// </summary>
public partial class UserProfileWindow : Window
{
    public UserProfileWindow()
    {
        InitializeComponent();
    }
}
