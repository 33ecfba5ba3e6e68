/*
 * Code-behind for the line content view; its constructor only loads the XAML component.
 */
using NORSAVAN.Library.ViewModels.Line;

using System.Windows;
using System.Windows.Controls;

namespace NORSAVAN.Library.Views.Line
{
    public partial class LineContentView
    {
        public LineContentView()
        {
            InitializeComponent();
        }
    }
}
