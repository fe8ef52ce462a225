/*
 * Shows modal confirm and notice dialogs owned by the active window, or by the main window when
 * none is active. Ask returns true only when ShowDialog returns true, so closing the dialog counts
 * as a refusal.
 */
using System.Linq;
using System.Windows;
using SecurityChat.Client.Views;

namespace SecurityChat.Client.Helpers;

public static class ConfirmDialog
{
    public static bool Ask(string message, string title = "请确认", string? description = null)
    {
        var dialog = new ConfirmDialogWindow(title, message, description, ConfirmDialogMode.Confirm);
        AttachOwner(dialog);
        return dialog.ShowDialog() == true;
    }

    public static void Notice(string message, string title = "提醒", string? description = null)
    {
        var dialog = new ConfirmDialogWindow(title, message, description, ConfirmDialogMode.Notice);
        AttachOwner(dialog);
        dialog.ShowDialog();
    }

    private static void AttachOwner(Window dialog)
    {
        var owner = Application.Current?.Windows
            .OfType<Window>()
            .FirstOrDefault(x => x.IsActive) ?? Application.Current?.MainWindow;

        // Keeps a dialog from being made its own owner.
        if (owner is not null && !ReferenceEquals(owner, dialog))
        {
            dialog.Owner = owner;
        }
    }
}
