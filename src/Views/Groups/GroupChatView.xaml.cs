/*
 * Turns mouse and button events on a group chat control into calls on the GroupChatViewModel held
 * in DataContext. Right-clicking a member row builds a new context menu from that member's flags
 * and the view model's CanTransferOwner. Each menu item carries the member as its DataContext, so
 * its click handler can pass the member to the matching command. The popup buttons open or close
 * MoreActionsPopup and run the invite, leave or dissolve commands. Double-clicking a conversation
 * enters it, and scrolling to the bottom of the list loads the next page; each command runs only
 * after its CanExecute returns true.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SecurityChat.Client.Models;
using SecurityChat.Client.ViewModels.Groups;

namespace SecurityChat.Client.Views.Groups;

public partial class GroupChatView : UserControl
{
    public GroupChatView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Only a Border whose DataContext is a GroupMemberItemModel is handled; any other sender
    /// returns early and leaves the event unhandled.
    /// </summary>
    private void GroupMemberRow_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Border border
            || border.DataContext is not GroupMemberItemModel member)
        {
            return;
        }

        // Null means no action applies to this member. No menu opens, an earlier one is taken
        // off the row, and the event is left unhandled.
        ContextMenu? contextMenu = BuildGroupMemberContextMenu(member);
        if (contextMenu is null)
        {
            border.ContextMenu = null;
            return;
        }

        // The menu is attached to the row and anchored to it through PlacementTarget, so it opens
        // at the clicked row rather than at a default position.
        border.ContextMenu = contextMenu;
        contextMenu.PlacementTarget = border;
        contextMenu.IsOpen = true;
        e.Handled = true;
    }

    /// <summary>
    /// The menu is rebuilt on every right-click, so its items follow the member's current flags, in
    /// the order admin toggle, transfer owner, remove. hasActions becomes true only when an item is
    /// added, so a member failing all three checks yields null.
    /// </summary>
    private ContextMenu? BuildGroupMemberContextMenu(GroupMemberItemModel member)
    {
        var menu = new ContextMenu
        {
            Style = (Style)FindResource("PopupMenuStyle")
        };

        var hasActions = false;

        if (member.CanToggleAdmin)
        {
            menu.Items.Add(new MenuItem
            {
                Header = member.AdminActionText,
                Style = (Style)FindResource("PopupActionMenuItemStyle"),
                DataContext = member
            });

            // The item was added on the line above, so the last index holds it and this match
            // succeeds; the handler is attached here instead of in the initializer.
            if (menu.Items[^1] is MenuItem toggleAdminMenuItem)
            {
                toggleAdminMenuItem.Click += ToggleGroupAdminMenuItem_OnClick;
                hasActions = true;
            }
        }

        if (CanShowTransferOwnerMenu(member))
        {
            menu.Items.Add(new MenuItem
            {
                Header = "转让群主",
                Style = (Style)FindResource("PopupActionMenuItemStyle"),
                DataContext = member
            });

            if (menu.Items[^1] is MenuItem transferOwnerMenuItem)
            {
                transferOwnerMenuItem.Click += TransferGroupOwnerMenuItem_OnClick;
                hasActions = true;
            }
        }

        if (member.CanRemove)
        {
            menu.Items.Add(new MenuItem
            {
                Header = "移除",
                Style = (Style)FindResource("PopupActionMenuItemStyle"),
                DataContext = member
            });

            if (menu.Items[^1] is MenuItem removeMenuItem)
            {
                removeMenuItem.Click += RemoveGroupMemberMenuItem_OnClick;
                hasActions = true;
            }
        }

        return hasActions ? menu : null;
    }

    /// <summary>
    /// The view model must allow transfers, and the row's Role must not equal OWNER in any letter
    /// case, so the owner's own row never offers the item.
    /// </summary>
    private bool CanShowTransferOwnerMenu(GroupMemberItemModel member)
    {
        return DataContext is GroupChatViewModel viewModel
               && viewModel.CanTransferOwner
               && !string.Equals(member.Role, "OWNER", StringComparison.OrdinalIgnoreCase);
    }

    private void ToggleGroupAdminMenuItem_OnClick(object sender, RoutedEventArgs e)
    {
        // The member comes from the DataContext set on the item when the menu was built; any other
        // sender returns without marking the event handled.
        if (sender is not MenuItem { DataContext: GroupMemberItemModel member })
        {
            return;
        }

        if (DataContext is GroupChatViewModel viewModel
            && viewModel.ToggleAdminCommand.CanExecute(member))
        {
            viewModel.ToggleAdminCommand.Execute(member);
        }

        e.Handled = true;
    }

    private void RemoveGroupMemberMenuItem_OnClick(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem { DataContext: GroupMemberItemModel member })
        {
            return;
        }

        if (DataContext is GroupChatViewModel viewModel
            && viewModel.RemoveGroupMemberCommand.CanExecute(member))
        {
            viewModel.RemoveGroupMemberCommand.Execute(member);
        }

        e.Handled = true;
    }

    private void TransferGroupOwnerMenuItem_OnClick(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem { DataContext: GroupMemberItemModel member })
        {
            return;
        }

        // The transfer command takes no parameter, so the target is passed through
        // SelectedGroupMember. CanExecute runs after the assignment, so it sees the new selection.
        if (DataContext is GroupChatViewModel viewModel)
        {
            viewModel.SelectedGroupMember = member;
            if (viewModel.TransferOwnerCommand.CanExecute(null))
            {
                viewModel.TransferOwnerCommand.Execute(null);
            }
        }

        e.Handled = true;
    }

    private void MoreActionsButton_OnClick(object sender, RoutedEventArgs e)
    {
        MoreActionsPopup.IsOpen = !MoreActionsPopup.IsOpen;
        e.Handled = true;
    }

    private void AddMembersMenuButton_OnClick(object sender, RoutedEventArgs e)
    {
        // The popup closes before the invite command runs, while the leave and dissolve handlers
        // close it after their commands.
        MoreActionsPopup.IsOpen = false;

        if (DataContext is GroupChatViewModel viewModel
            && viewModel.OpenInvitePanelCommand.CanExecute(null))
        {
            viewModel.OpenInvitePanelCommand.Execute(null);
        }

        e.Handled = true;
    }

    private void LeaveGroupMenuButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is GroupChatViewModel viewModel
            && viewModel.LeaveGroupCommand.CanExecute(null))
        {
            viewModel.LeaveGroupCommand.Execute(null);
        }

        MoreActionsPopup.IsOpen = false;
        e.Handled = true;
    }

    private void DissolveGroupMenuButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is GroupChatViewModel viewModel
            && viewModel.DissolveGroupCommand.CanExecute(null))
        {
            viewModel.DissolveGroupCommand.Execute(null);
        }

        MoreActionsPopup.IsOpen = false;
        e.Handled = true;
    }

    private void GroupConversationItem_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is not ListBoxItem { DataContext: ConversationListItemModel conversation })
        {
            return;
        }

        if (DataContext is not GroupChatViewModel viewModel)
        {
            return;
        }

        // Handled is set only when the conversation is entered; if CanExecute refuses, the
        // double-click keeps routing.
        if (viewModel.EnterGroupChatCommand.CanExecute(conversation))
        {
            viewModel.EnterGroupChatCommand.Execute(conversation);
            e.Handled = true;
        }
    }

    private async void GroupConversationsListBox_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        if (DataContext is not GroupChatViewModel viewModel)
        {
            return;
        }

        // A non-zero extent change means the content itself grew or shrank, for example when a
        // page was just appended, so the handler returns and one load does not set off another.
        if (e.ExtentHeightChange != 0)
        {
            return;
        }

        // Being within one unit of the bottom counts as reached: offset 400 plus viewport 300
        // gives 700, which is at least the extent of 700 minus 1, so a load starts.
        var reachedBottom = e.VerticalOffset + e.ViewportHeight >= e.ExtentHeight - 1;
        if (!reachedBottom)
        {
            return;
        }

        await viewModel.LoadNextGroupPageAsync();
    }
}
