/*
 * Drives the line window's view model lifecycle: the first Loaded event calls Init and the first
 * Unloaded calls Clean, each handler unsubscribing itself so a later load or unload does not
 * repeat them.
 */
using NORSAVAN.Library.ViewModels.Line;
using System.Windows;

namespace NORSAVAN.Library.Views.Line
{
    public partial class LineWindow
    {
        public LineWindow()
        {
            InitializeComponent();
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            Loaded -= OnLoaded;
            var viewModel = DataContext as LineWindowViewModel;
            viewModel.Init();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            Unloaded -= OnUnloaded;
            var viewModel = DataContext as LineWindowViewModel;
            viewModel.Clean();
        }
    }
}
