/*
 * Ties the window to its view model: on load it calls Init on the DataContext, on unload Clean,
 * and each handler detaches itself so it runs once.
 */
using System.Windows;

namespace NORSAVAN.Library.Views.Altitude
{
    public partial class AltitudeWindow : Window
    {
        public AltitudeWindow()
        {
            InitializeComponent();
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            Loaded -= OnLoaded;
            ((ViewModels.Altitude.AltitudeWindowViewModel)DataContext).Init();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            Unloaded -= OnUnloaded;
            ((ViewModels.Altitude.AltitudeWindowViewModel)DataContext).Clean();
        }
    }
}
