/*
 * Couples a license window to its view model while it is loaded. The first load waits 200 ms
 * unless IsPrepared is already set. It then gives the view model a callback that shows an offline
 * logout dialog owned by this window, and subscribes to AccessGranted. Unload undoes both and
 * calls Clean.
 */
using NORSAVAN.Library.ViewModels.License;
using System;
using System.Threading.Tasks;
using System.Windows;

namespace NORSAVAN.Library.Views.License;
public partial class LicenseInfoWindow
{
    public bool CloseWhenAllowed { get; set; }
    public bool IsPrepared { get; set; }

    public LicenseInfoWindow()
    {
        InitializeComponent();
        this.Loaded += OnLoaded;
        this.Unloaded += OnUnloaded;
    }

    private void OnAccessGranted(object sender, EventArgs e)
    {
        if (this.IsVisible)
        {
            // Setting DialogResult closes a window opened with ShowDialog; the visibility check
            // skips it otherwise.
            this.DialogResult = true;
        }
    }

    async private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (!IsPrepared)
        {
            await Task.Delay(200);
            IsPrepared = true;
        }
        var viewModel = DataContext as LicenseInfoWindowViewModel;
        viewModel.ConfirmOfflineLogout = () => new OfflineLogoutWindow { Owner = this }.ShowDialog() ?? false;
        viewModel.AccessGranted += OnAccessGranted;
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        this.Unloaded -= OnUnloaded;
        var window = Window.GetWindow(this);
        var viewModel = window.DataContext as LicenseInfoWindowViewModel;
        viewModel.ConfirmOfflineLogout = null;
        viewModel.AccessGranted -= OnAccessGranted;
        viewModel.Clean();
    }
}
