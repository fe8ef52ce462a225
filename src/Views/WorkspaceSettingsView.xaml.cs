using System.Windows.Controls;

namespace SecurityChat.Client.Views;

public partial class WorkspaceSettingsView : UserControl
{
    /// <summary>
    /// Code-behind only loads the XAML. MainWorkspaceViewModel supplies the DataContext.
    /// </summary>
    public WorkspaceSettingsView()
    {
        InitializeComponent();
    }
}
