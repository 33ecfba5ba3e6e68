/*
 * Code-behind for the profile list control; it only loads its XAML content through
 * InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;

namespace NORSAVAN.Library.Views.Common
{
    /// <summary>
    /// Логика взаимодействия для ProfileListView.xaml
    /// </summary>
    public partial class ProfileListView : UserControl
    {
        public ProfileListView()
        {
            InitializeComponent();
        }
    }
}
