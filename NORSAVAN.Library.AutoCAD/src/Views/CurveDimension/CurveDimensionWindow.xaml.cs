/*
 * Window that ties its CurveDimensionWindowViewModel to its own lifetime: Init runs on the first
 * Loaded and Clean on the first Unloaded. DataContext must already hold that view model when these
 * events fire, because it is cast directly.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using NORSAVAN.Library.Common;
using NORSAVAN.Library.ViewModels.CurveDimension;

namespace NORSAVAN.Library.Views.CurveDimension
{
    /// <summary>
    /// Окно панели кривых спрямлений.
    /// </summary>
    [ExcludeFromCodeCoverage]
    [NonLinearClass]
    public partial class CurveDimensionWindow : Window
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CurveDimensionWindow"/> class.
        /// </summary>
        public CurveDimensionWindow()
        {
            InitializeComponent();

            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribing first makes Init run once, even if Loaded fires again.
            Loaded -= OnLoaded;
            ((CurveDimensionWindowViewModel)DataContext).Init();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Detaching here makes Clean run once per window.
            Unloaded -= OnUnloaded;
            ((CurveDimensionWindowViewModel)DataContext).Clean();
        }
    }
}
