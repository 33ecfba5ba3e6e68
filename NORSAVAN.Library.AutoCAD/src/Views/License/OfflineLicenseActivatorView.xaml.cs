using System.Windows.Controls;

namespace NORSAVAN.Library.Views.License;

/// <summary>
/// Interaction logic for OfflineLicenseActivatorView.xaml
/// </summary>
public partial class OfflineLicenseActivatorView : UserControl
{
    /// <summary>
    /// Content and behaviour defined in XAML.
    /// </summary>
    public OfflineLicenseActivatorView()
    {
        this.InitializeComponent();
    }
}
