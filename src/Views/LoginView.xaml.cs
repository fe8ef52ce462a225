using System.Windows;
using System.Windows.Controls;
using SecurityChat.Client.ViewModels;

namespace SecurityChat.Client.Views;

public partial class LoginView : UserControl
{
    public LoginView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// MainWindow reuses one LoginViewModel for every new LoginView, so a password from an earlier
    /// visit would still be sent although the fresh box is empty; clearing it keeps both in step.
    /// </summary>
    private void LoginView_OnLoaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is LoginViewModel viewModel)
        {
            viewModel.Password = string.Empty;
        }
    }

    /// <summary>
    /// PasswordBox.Password cannot be bound, so each change is copied into the view model.
    /// </summary>
    private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is LoginViewModel viewModel)
        {
            viewModel.Password = ((PasswordBox)sender).Password;
        }
    }
}
