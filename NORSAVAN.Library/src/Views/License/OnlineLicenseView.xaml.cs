/*
 * Code-behind that only loads the control's markup and has no logic.
 */
using System.Windows.Controls;

namespace NORSAVAN.Library.Views.License
{
    public partial class OnlineLicenseView : UserControl
    {
        public OnlineLicenseView()
        {
            InitializeComponent();
        }
    }
}
