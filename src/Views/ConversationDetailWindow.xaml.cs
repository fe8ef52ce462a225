/*
 * Detail window that closes from its own button and can be moved by dragging its header.
 */
using System.Windows;
using System.Windows.Input;

namespace SecurityChat.Client.Views;

public partial class ConversationDetailWindow : Window
{
    public ConversationDetailWindow()
    {
        InitializeComponent();
    }

    private void CloseButton_OnClick(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void Header_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws unless the left button is down, hence this check.
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }
}
