/*
 * Code-behind that only loads the XAML-defined content view.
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
