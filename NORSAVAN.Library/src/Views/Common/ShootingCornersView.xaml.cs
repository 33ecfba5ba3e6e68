/*
 * Code-behind for the shooting corners view; its constructor just loads the XAML layout through
 * InitializeComponent.
 */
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
