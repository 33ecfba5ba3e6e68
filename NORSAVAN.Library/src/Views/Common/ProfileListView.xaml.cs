using System.Windows.Controls;

namespace NORSAVAN.Library.Views.Common
{
    /// <summary>
    /// Логика взаимодействия для ProfileListView.xaml
    /// </summary>
    public partial class ProfileListView : UserControl
    {
        /// <summary>
        /// Code-behind only loads the XAML; the data context must come from the parent.
        /// </summary>
        public ProfileListView()
        {
            InitializeComponent();
        }
    }
}
