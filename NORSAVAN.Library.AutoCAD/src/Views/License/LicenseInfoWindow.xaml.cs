/*
 * Runs the license info window and ties its lifetime to the LicenseInfoWindowViewModel in its
 * DataContext. On first load it gives the view model a callback that shows a modal
 * OfflineLogoutWindow, subscribes to AccessGranted if CloseWhenAllowed is set, and awaits Init
 * unless IsPrepared is set. On unload it removes both hooks and calls Clean.
 */
using System;
using System.Windows;
using NORSAVAN.Library.ViewModels.License;

namespace NORSAVAN.Library.Views.License
{
    public partial class LicenseInfoWindow : Window
    {
        public LicenseInfoWindow()
        {
            InitializeComponent();
            // Both handlers detach themselves on their first run, so setup and cleanup each happen
            // at most once per instance.
            this.Loaded += OnLoaded;
            this.Unloaded += OnUnloaded;
        }

        /// <summary>
        /// Read only once, in the first OnLoaded, so it must be set before the window loads.
        /// </summary>
        public bool CloseWhenAllowed { get; set; } = false;
        public bool IsPrepared { get; set; } = false;

        private void OnAccessGranted(object sender, EventArgs e)
        {
            if (this.IsVisible)
            {
                // Setting DialogResult closes a window opened with ShowDialog; the IsVisible check
                // skips this when the window is not showing.
                DialogResult = true;
            }
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            this.Loaded -= OnLoaded;

            LicenseInfoWindowViewModel viewModel = (LicenseInfoWindowViewModel)Window.GetWindow(this).DataContext;

            viewModel.ConfirmOfflineLogout = () =>
            {
                return new OfflineLogoutWindow() { Owner = this }.ShowDialog().GetValueOrDefault();
            };

            if (CloseWhenAllowed)
            {
                viewModel.AccessGranted += OnAccessGranted;
            }

            if(!IsPrepared)
            {
                await viewModel.Init();
            }
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            this.Unloaded -= OnUnloaded;

            LicenseInfoWindowViewModel viewModel = (LicenseInfoWindowViewModel)Window.GetWindow(this).DataContext;
            viewModel.ConfirmOfflineLogout = null;
            viewModel.AccessGranted -= OnAccessGranted;
            viewModel.Clean();
        }
    }
}
