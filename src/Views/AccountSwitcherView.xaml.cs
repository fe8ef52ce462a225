/*
 * Code-behind for the account switcher user control; it only loads the markup.
 */
using System.Windows.Controls;

namespace SecurityChat.Client.Views;

public partial class AccountSwitcherView : UserControl
{
    public AccountSwitcherView()
    {
        InitializeComponent();
    }
}
