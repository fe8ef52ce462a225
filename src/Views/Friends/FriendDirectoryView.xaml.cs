/*
 * Forwards view events to the FriendListViewModel in DataContext and does nothing when DataContext
 * is another type. On load it refreshes friends, scrolling to the bottom loads another page,
 * double-clicking an item starts a private chat, selecting a request tab refreshes requests, and a
 * button resets the management view. Commands run only when CanExecute(null) allows them.
 */
using System.Windows;
using System.Windows.Controls;
using SecurityChat.Client.ViewModels.Friends;

namespace SecurityChat.Client.Views.Friends
{
    /// <summary>
    /// Interaction logic for FriendDirectoryView.xaml
    /// </summary>
    public partial class FriendDirectoryView : UserControl
    {
        public FriendDirectoryView()
        {
            InitializeComponent();
        }

        private void FriendDirectoryView_OnLoaded(object sender, RoutedEventArgs e)
        {
            if (DataContext is FriendListViewModel viewModel
                && viewModel.RefreshFriendsCommand.CanExecute(null))
            {
                viewModel.RefreshFriendsCommand.Execute(null);
            }
        }

        private async void FriendsListBox_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (DataContext is not FriendListViewModel viewModel)
            {
                return;
            }

            // 仅在下滑且触底时触发加载更多，向上滚动不触发。
            if (e.ExtentHeightChange != 0 || e.VerticalOffset + e.ViewportHeight < e.ExtentHeight - 1)
            {
                // Skips when the extent changed, as after a page was appended, or when more than
                // one pixel remains below; e.g. offset 499.5 plus viewport 300 gives 799.5, which
                // is not below 800 minus 1, so it counts as the bottom.
                return;
            }

            // After the last page, reaching the bottom does nothing.
            if (viewModel.HasMoreFriends)
            {
                await viewModel.LoadMoreFriendsAsync();
            }
        }

        private void FriendItem_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (DataContext is not FriendListViewModel viewModel)
            {
                return;
            }

            if (viewModel.StartPrivateChatCommand.CanExecute(null))
            {
                viewModel.StartPrivateChatCommand.Execute(null);
                // The event is marked handled only when a chat was started; otherwise it keeps
                // routing.
                e.Handled = true;
            }
        }

        private void RequestTabs_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection changes raised before the control is loaded do not trigger a refresh.
            if (!IsLoaded)
            {
                return;
            }

            if (IncomingRequestsTab?.IsSelected == true || OutgoingRequestsTab?.IsSelected == true)
            {
                if (DataContext is FriendListViewModel viewModel
                    && viewModel.RefreshRequestsCommand.CanExecute(null))
                {
                    viewModel.RefreshRequestsCommand.Execute(null);
                }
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
