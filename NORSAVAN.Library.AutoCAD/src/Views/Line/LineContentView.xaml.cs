/*
 * The user control only loads its XAML.
 */
using System.Windows.Controls;

namespace NORSAVAN.Library.Views.Line;

public partial class LineContentView : UserControl
{
    public LineContentView()
    {
        this.InitializeComponent();
    }
}
