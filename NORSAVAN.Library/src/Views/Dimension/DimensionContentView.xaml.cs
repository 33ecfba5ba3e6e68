/*
 * Code-behind for a user control whose constructor only loads its XAML-defined content.
 */
using NORSAVAN.Library.ViewModels.Dimension;
using System.Windows.Controls;

namespace NORSAVAN.Library.Views.Dimension
{
    public partial class DimensionContentView : UserControl
    {
        public DimensionContentView()
        {
            InitializeComponent();
        }
    }
}
