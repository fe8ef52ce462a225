using System.Windows;
using System.Windows.Controls;
using SecurityChat.Client.ViewModels;

namespace SecurityChat.Client.Views;

public partial class RegisterView : UserControl
{
    public RegisterView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// MainWindow reuses one RegisterViewModel for every new RegisterView, so a password from an
    /// earlier visit would still be sent although the fresh box is empty; clearing it keeps both
    /// in step.
    /// </summary>
    private void RegisterView_OnLoaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is RegisterViewModel viewModel)
        {
            viewModel.Password = string.Empty;
        }
    }

    /// <summary>
    /// PasswordBox.Password cannot be bound, so each change is copied into the view model.
    /// </summary>
    private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is RegisterViewModel viewModel)
        {
            viewModel.Password = ((PasswordBox)sender).Password;
        }
    }
}
