/*
 * Window code-behind that calls Init on its CurveDimensionWindowViewModel when first loaded and
 * Clean when unloaded.
 */
using System.Windows;
using NORSAVAN.Library.ViewModels.CurveDimension;

namespace NORSAVAN.Library.Views.CurveDimension
{
    public partial class CurveDimensionWindow : Window
    {
        public CurveDimensionWindow()
        {
            InitializeComponent();
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Each handler detaches itself first, so Init and Clean run once per window. A
            // DataContext of any other type makes the cast throw.
            Loaded -= OnLoaded;
            ((CurveDimensionWindowViewModel)DataContext).Init();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            Unloaded -= OnUnloaded;
            ((CurveDimensionWindowViewModel)DataContext).Clean();
        }
    }
}
