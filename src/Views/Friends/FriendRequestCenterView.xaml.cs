/*
 * Refreshes friend requests through the FriendListViewModel in DataContext when the
 * incoming-requests tab is selected, and resets the management view from a button.
 */
using System.Windows;
using System.Windows.Controls;
using SecurityChat.Client.ViewModels.Friends;

namespace SecurityChat.Client.Views.Friends
{
    /// <summary>
    /// Interaction logic for FriendRequestCenterView.xaml
    /// </summary>
    public partial class FriendRequestCenterView : UserControl
    {
        public FriendRequestCenterView()
        {
            InitializeComponent();
        }

        private void RequestTabs_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only the incoming tab triggers a refresh; changes before load, while the tab is
            // absent, or to any other tab are ignored.
            if (!IsLoaded || IncomingRequestsTab is null || !IncomingRequestsTab.IsSelected)
            {
                return;
            }

            if (DataContext is FriendListViewModel viewModel
                && viewModel.RefreshRequestsCommand.CanExecute(null))
            {
                viewModel.RefreshRequestsCommand.Execute(null);
            }
        }

        private void HideSearchResultsButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (DataContext is FriendListViewModel viewModel)
            {
                viewModel.ResetManagementView();
            }
        }
    }
}
