using System.Windows.Controls;
using SecurityChat.Client.Models;
using SecurityChat.Client.ViewModels.Channels;

namespace SecurityChat.Client.Views.Channels;

public partial class ChannelChatView : UserControl
{
    public ChannelChatView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The view model points the joined selection at items that are not in the joined list (a
    /// picked nearby channel, the copy built after saving details). A two-way binding would write
    /// the list's resulting null back and lose that channel, so the lists bind one way and only a
    /// user's pick is passed on here.
    /// </summary>
    private void JoinedChannelsListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (e.AddedItems.Count > 0
            && e.AddedItems[0] is ChannelListItemModel channel
            && DataContext is ChannelChatViewModel viewModel)
        {
            viewModel.SelectedJoinedChannel = channel;
        }
    }

    private void NearbyChannelsListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The view model makes a picked nearby channel the joined selection as well, which loads
        // its members.
        if (e.AddedItems.Count > 0
            && e.AddedItems[0] is ChannelListItemModel channel
            && DataContext is ChannelChatViewModel viewModel)
        {
            viewModel.SelectedNearbyChannel = channel;
        }
    }

    private async void JoinedChannelsListBox_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        if (DataContext is not ChannelChatViewModel viewModel || !ReachedBottom(e))
        {
            return;
        }

        await viewModel.LoadNextJoinedChannelPageAsync();
    }

    private async void NearbyChannelsListBox_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        if (DataContext is not ChannelChatViewModel viewModel || !ReachedBottom(e))
        {
            return;
        }

        await viewModel.LoadNextNearbyChannelPageAsync();
    }

    /// <summary>
    /// As in the group list: a nonzero extent change is the content growing after a page was
    /// appended, not the user scrolling, so it must not start the next load. One pixel of slack
    /// allows for fractional layout.
    /// </summary>
    private static bool ReachedBottom(ScrollChangedEventArgs e)
    {
        return e.ExtentHeightChange == 0
               && e.VerticalOffset + e.ViewportHeight >= e.ExtentHeight - 1;
    }
}
