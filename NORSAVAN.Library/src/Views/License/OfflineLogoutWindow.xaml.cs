/*
 * Offline logout confirmation dialog: the confirm handler sets DialogResult true, which closes it
 * and makes ShowDialog return true.
 */
using System.Windows.Controls;
using System.Windows;

namespace NORSAVAN.Library.Views.License;

public partial class OfflineLogoutWindow
{
    public OfflineLogoutWindow()
    {
        InitializeComponent();
    }

    private void ConfirmLogout(object sender, RoutedEventArgs e)
    {
        this.DialogResult = true;
    }
}
