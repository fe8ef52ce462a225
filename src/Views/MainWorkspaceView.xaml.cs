/*
 * Code-behind for the main workspace: the profile button asks the application's main window, if it
 * is a MainWindow, to show the profile window, and the two layout buttons pass SPLIT or UNIFIED to
 * the view model's SetChatLayoutMode.
 */
using System.Windows.Controls;
using SecurityChat.Client.ViewModels;

namespace SecurityChat.Client.Views;

public partial class MainWorkspaceView : UserControl
{
    public MainWorkspaceView()
    {
        InitializeComponent();
    }

    private void UserProfileButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Nothing happens when there is no current application or its main window is some other
        // type.
        if (System.Windows.Application.Current?.MainWindow is MainWindow mainWindow)
        {
            mainWindow.ShowUserProfileWindow();
        }
    }

    private void SplitLayoutButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (DataContext is MainWorkspaceViewModel viewModel)
        {
            viewModel.SetChatLayoutMode("SPLIT");
        }
    }

    private void UnifiedLayoutButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (DataContext is MainWorkspaceViewModel viewModel)
        {
            viewModel.SetChatLayoutMode("UNIFIED");
        }
    }
}
