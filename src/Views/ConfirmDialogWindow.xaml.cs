/*
 * Modal dialog that sets DialogResult to true on confirm and false on cancel, then closes. A blank
 * title or description is replaced with a default text. Notice mode turns it into a single-button
 * acknowledgement.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SecurityChat.Client.Views;

public partial class ConfirmDialogWindow : Window
{
    public ConfirmDialogWindow(string title, string message, string? description = null)
        : this(title, message, description, ConfirmDialogMode.Confirm)
    {
    }

    public ConfirmDialogWindow(string title, string message, string? description, ConfirmDialogMode mode)
    {
        InitializeComponent();
        // Whitespace-only input counts as blank and gets the default text.
        TitleTextBlock.Text = string.IsNullOrWhiteSpace(title) ? "请确认" : title;
        MessageTextBlock.Text = message;
        DescriptionTextBlock.Text = string.IsNullOrWhiteSpace(description) ? "这个操作可能会影响当前数据状态。" : description;
        if (mode == ConfirmDialogMode.Notice)
        {
            ApplyNoticeMode();
        }
    }

    private void ApplyNoticeMode()
    {
        // Switches the icon to an informational "i" with blue colors.
        IconBorder.Background = new SolidColorBrush(Color.FromRgb(30, 64, 175));
        IconTextBlock.Text = "i";
        IconTextBlock.Foreground = new SolidColorBrush(Color.FromRgb(191, 219, 254));
        // Hiding Cancel leaves Confirm as the only way to close, so a notice can only return true
        // through its buttons.
        CancelButton.Visibility = Visibility.Collapsed;
        ConfirmButton.Content = "知道了";
        // Moves Confirm to the first column and spans it across three so it fills the row the
        // hidden Cancel button shared.
        Grid.SetColumn(ConfirmButton, 0);
        Grid.SetColumnSpan(ConfirmButton, 3);
    }

    private void ConfirmButton_OnClick(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    private void CancelButton_OnClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
