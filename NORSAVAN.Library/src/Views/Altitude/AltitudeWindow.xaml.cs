/*
 * Hosts the altitude view. On first load it calls Init on its AltitudeWindowViewModel data
 * context, and on unload it calls Clean. Each handler unsubscribes itself, so each runs once.
 */
using System.Windows;
using NORSAVAN.Library.ViewModels.Altitude;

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
            ((AltitudeWindowViewModel)DataContext).Init();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            Unloaded -= OnUnloaded;
            ((AltitudeWindowViewModel)DataContext).Clean();
        }
    }
}
