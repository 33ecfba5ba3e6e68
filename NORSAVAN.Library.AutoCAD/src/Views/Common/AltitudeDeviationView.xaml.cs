using System.Diagnostics.CodeAnalysis;
using System.Windows.Controls;

namespace NORSAVAN.Library.Views.Common
{
    /// <summary>
    /// Interaction logic for AltitudeDeviationView.xaml
    /// </summary>
    [ExcludeFromCodeCoverage]
    public partial class AltitudeDeviationView : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the AltitudeDeviationView class.
        /// </summary>
        public AltitudeDeviationView()
        {
            // Loads the XAML layout; this control has no other logic.
            InitializeComponent();
        }
    }
}
