/*
 * Code-behind for the offline activator view; it only loads the XAML component.
 */
namespace NORSAVAN.Library.Views.License;


public partial class OfflineLicenseActivatorView
{
    public OfflineLicenseActivatorView()
    {
        InitializeComponent();
    }
}
