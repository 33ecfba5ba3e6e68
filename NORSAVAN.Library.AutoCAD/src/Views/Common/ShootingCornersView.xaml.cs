/*
 * Code-behind for the shooting corners control; it only loads its XAML content through
 * InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;

namespace NORSAVAN.Library.Views.Common
{
    /// <summary>
    /// Логика взаимодействия для ShootingCornersView.xaml
    /// </summary>
    public partial class ShootingCornersView : UserControl
    {
        public ShootingCornersView()
        {
            InitializeComponent();
        }
    }
}
