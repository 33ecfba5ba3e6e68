/*
 * ConfirmLogout sets DialogResult true, which closes the dialog and returns confirmation to
 * ShowDialog's caller.
 */
using System.Windows;

namespace NORSAVAN.Library.Views.License;

public partial class OfflineLogoutWindow : Window
{
    public OfflineLogoutWindow()
    {
        this.InitializeComponent();
    }

    private void ConfirmLogout(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }
}
