/*
 * A window whose code only loads its XAML.
 */
using System.Windows;

namespace NORSAVAN.Library.Views.Dimension
{
    public partial class DimensionActualWindow : Window
    {
        public DimensionActualWindow()
        {
            InitializeComponent();
        }
    }
}
