using System.Windows.Controls;

namespace SecurityChat.Client.Views.Friends
{
    /// <summary>
    /// Interaction logic for FriendListView.xaml
    /// </summary>
    public partial class FriendListView : UserControl
    {
        public FriendListView()
        {
            InitializeComponent();
        }
    }
}
