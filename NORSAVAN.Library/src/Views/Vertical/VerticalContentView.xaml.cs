/*
 * Code-behind for a user control that only loads its markup.
 */
using System.Windows.Controls;

namespace NORSAVAN.Library.Views.Vertical
{
    public partial class VerticalContentView : UserControl
    {
        public VerticalContentView()
        {
            InitializeComponent();
        }
    }
}
