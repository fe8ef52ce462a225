/*
 * Code-behind for the conversation section user control; it only loads the markup.
 */
using System.Windows.Controls;

namespace SecurityChat.Client.Views;

public partial class ConversationSectionView : UserControl
{
    public ConversationSectionView()
    {
        InitializeComponent();
    }
}
