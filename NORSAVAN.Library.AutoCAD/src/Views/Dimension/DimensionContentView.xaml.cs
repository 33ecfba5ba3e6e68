/*
 * Code-behind that only builds the view from its XAML.
 */
using System.Windows.Controls;

namespace NORSAVAN.Library.Views.Dimension;

public partial class DimensionContentView : UserControl
{
    public DimensionContentView()
    {
        InitializeComponent();
    }
}
