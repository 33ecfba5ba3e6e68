/*
 * Hands its lifetime to the VerticalWindowViewModel in DataContext: Init runs on the first Loaded
 * and Clean on the first Unloaded, each handler detaching itself, and DataContext must hold that
 * type by then.
 */
using NORSAVAN.Library.ViewModels.Vertical;
using System.Windows;

namespace NORSAVAN.Library.Views.Vertical
{
    public partial class VerticalWindow : Window
    {
        public VerticalWindow()
        {
            InitializeComponent();
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            Loaded -= OnLoaded;
            ((VerticalWindowViewModel)DataContext).Init();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            Unloaded -= OnUnloaded;
            ((VerticalWindowViewModel)DataContext).Clean();
        }
    }
}
