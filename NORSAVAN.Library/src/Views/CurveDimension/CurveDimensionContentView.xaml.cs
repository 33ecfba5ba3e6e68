/*
 * Code-behind that only loads the control's markup and adds no behavior.
 */
using System.Windows.Controls;

namespace NORSAVAN.Library.Views.CurveDimension
{
    public partial class CurveDimensionContentView : UserControl
    {
        public CurveDimensionContentView()
        {
            InitializeComponent();
        }
    }
}
