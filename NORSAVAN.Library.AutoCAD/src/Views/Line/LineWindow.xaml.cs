/*
 * Calls Init on its LineWindowViewModel DataContext on first load and Clean on unload. Each
 * handler detaches itself, so each call runs at most once per window.
 */
using System.Windows;
using NORSAVAN.Library.ViewModels.Line;

namespace NORSAVAN.Library.Views.Line
{
    public partial class LineWindow : Window
    {
        public LineWindow()
        {
            InitializeComponent();
            this.Loaded += OnLoaded;
            this.Unloaded += OnUnloaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            this.Loaded -= OnLoaded;

            ((LineWindowViewModel)DataContext).Init();
        }
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // The DataContext must still be a LineWindowViewModel at unload, or the cast throws.
            this.Unloaded -= OnUnloaded;

            ((LineWindowViewModel)DataContext).Clean();
        }
    }
}
