using System.Windows.Controls;

namespace NORSAVAN.Library.Views.License;

/// <summary>
/// Interaction logic for OfflineLicenseView.xaml
/// </summary>
public partial class OfflineLicenseView : UserControl
{
    /// <summary>
    /// Content defined entirely in XAML.
    /// </summary>
    public OfflineLicenseView()
    {
        this.InitializeComponent();
    }
}
