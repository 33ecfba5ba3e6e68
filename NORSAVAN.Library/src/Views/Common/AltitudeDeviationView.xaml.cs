/*
 * Code-behind that only loads the control's markup and has no logic of its own.
 */
using System.Windows.Controls;

namespace NORSAVAN.Library.Views.Common
{
    public partial class AltitudeDeviationView : UserControl
    {
        public AltitudeDeviationView()
        {
            InitializeComponent();
        }
    }
}
