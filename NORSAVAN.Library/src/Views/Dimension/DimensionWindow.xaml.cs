/*
 * Code-behind for a window that passes its load and unload to its view model, calling Init once
 * when loaded and Clean once when unloaded.
 */
using NORSAVAN.Library.ViewModels.Dimension;
using System.Windows;

namespace NORSAVAN.Library.Views.Dimension
{
    public partial class DimensionWindow : Window
    {
        public DimensionWindow()
        {
            InitializeComponent();
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Each handler unsubscribes itself first, so it runs once. DataContext must be a
            // DimensionWindowViewModel, or the cast throws.
            Loaded -= OnLoaded;
            ((DimensionWindowViewModel)DataContext).Init();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            Unloaded -= OnUnloaded;
            ((DimensionWindowViewModel)DataContext).Clean();
        }
    }
}
