using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using SecurityChat.Client.Models;
using SecurityChat.Client.ViewModels;

namespace SecurityChat.Client.Views;

/// <summary>
/// The chat jobs that ChatViewModel and MainWorkspaceViewModel offer only as public methods or
/// events, wired from ConversationSectionView.xaml.
/// </summary>
public partial class ConversationSectionView
{
    /// <summary>
    /// The view is cached and its DataContext set again on every section switch, so the scroll
    /// request is moved from the old workspace to the new one rather than added twice.
    /// </summary>
    private void ConversationSectionView_OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is MainWorkspaceViewModel oldViewModel)
        {
            oldViewModel.ChatViewModel.ScrollToLatestRequested -= ScrollMessagesToLatest;
        }

        if (e.NewValue is MainWorkspaceViewModel newViewModel)
        {
            newViewModel.ChatViewModel.ScrollToLatestRequested += ScrollMessagesToLatest;
        }
    }

    /// <summary>
    /// Opens the row the user clicked. Only a user click lands here, not the re-selection the view
    /// model makes whenever it rebuilds the list, so that never re-enters the conversation.
    /// </summary>
    private void ConversationItem_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is MainWorkspaceViewModel viewModel)
        {
            viewModel.SelectConversationCommand.Execute(ConversationSelectionOrigin.Manual);
        }
    }

    private async void ConversationsListBox_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        if (DataContext is not MainWorkspaceViewModel viewModel)
        {
            return;
        }

        // A content resize (a page just appended) is not a scroll, and only the bottom loads more.
        if (e.ExtentHeightChange != 0 || e.VerticalOffset + e.ViewportHeight < e.ExtentHeight - 1)
        {
            return;
        }

        await viewModel.LoadNextConversationPageAsync();
    }

    private async void SendFileButton_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWorkspaceViewModel viewModel)
        {
            return;
        }

        var dialog = new OpenFileDialog { Title = "选择要发送的文件" };
        if (dialog.ShowDialog(Window.GetWindow(this)) == true)
        {
            await viewModel.ChatViewModel.SendAttachmentAsync(dialog.FileName);
        }
    }

    private async void MentionMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainWorkspaceViewModel viewModel &&
            ((FrameworkElement)sender).DataContext is ChatMentionTargetItemModel target)
        {
            await viewModel.ChatViewModel.MentionUserAsync(target.UserId);
        }
    }

    private void ReadReceiptButton_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainWorkspaceViewModel viewModel &&
            ((FrameworkElement)sender).DataContext is ChatMessageModel message)
        {
            viewModel.ChatViewModel.OpenReadReceiptPopup(message);
        }
    }

    /// <summary>
    /// Waits for layout, so the message that was just added is measured before scrolling to it.
    /// </summary>
    private void ScrollMessagesToLatest()
    {
        Dispatcher.InvokeAsync(() => MessagesScrollViewer.ScrollToEnd(), DispatcherPriority.Background);
    }
}
