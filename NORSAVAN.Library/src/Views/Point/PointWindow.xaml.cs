/*
 * Ties the window's lifetime to its view model: Init runs on first load and Clean on first unload.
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
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }
        
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Each handler detaches itself, so Init and Clean run once; DataContext must already
            // be a PointWindowViewModel.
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
