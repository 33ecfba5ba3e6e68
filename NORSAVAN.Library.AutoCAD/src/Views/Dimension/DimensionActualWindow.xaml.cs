/*
 * Window whose only code builds its component tree from the markup.
 */
using System.Windows;
using System.Windows.Controls;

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
