/*
 * Window whose view model gets Init once on load and Clean once on unload.
 */
using System.Windows;
using NORSAVAN.Library.ViewModels.Point;

namespace NORSAVAN.Library.Views.Point
{
    public partial class PointWindow
    {
        public PointWindow()
        {
            InitializeComponent();

            Loaded   += OnLoaded;
            Unloaded += OnUnloaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Each handler detaches itself before running. DataContext must be a
            // PointWindowViewModel, or the cast throws.
            Loaded -= OnLoaded;
            ((PointWindowViewModel)DataContext).Init();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            Unloaded -= OnUnloaded;
            ((PointWindowViewModel)DataContext).Clean();
        }
    }
}
