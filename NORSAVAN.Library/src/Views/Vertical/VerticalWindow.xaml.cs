/*
 * Window that initializes its VerticalWindowViewModel once when loaded and cleans it up once when
 * unloaded.
 */
using System.Windows;
using NORSAVAN.Library.ViewModels.Vertical;

namespace NORSAVAN.Library.Views.Vertical
{
    public partial class VerticalWindow
    {
        public VerticalWindow()
        {
            InitializeComponent();

            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Each handler unsubscribes itself so Init and Clean run at most once. The DataContext
            // must already be a VerticalWindowViewModel, or the cast throws.
            Loaded -= OnLoaded;
            ((VerticalWindowViewModel) DataContext).Init();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            Unloaded -= OnUnloaded;
            ((VerticalWindowViewModel) DataContext).Clean();
        }
    }
}
