/*
 * Code-behind that only loads this view's XAML markup when constructed.
 */
using System.Windows.Controls;

namespace NORSAVAN.Library.Views.Point
{
    public partial class PointContentView : UserControl
    {
        public PointContentView()
        {
            InitializeComponent();
        }
    }
}
