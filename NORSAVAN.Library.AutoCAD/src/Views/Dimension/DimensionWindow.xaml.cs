/*
 * Ties the view model's lifetime to the window: Init runs on Loaded and Clean on Unloaded, each
 * handler detaching itself so it fires once; DataContext must already be a
 * DimensionWindowViewModel.
 */
using System.Windows;
using NORSAVAN.Library.ViewModels.Dimension;

namespace NORSAVAN.Library.Views.Dimension;

/// <summary>
/// Interaction logic for DimensionWindow.xaml
/// </summary>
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
        Loaded -= OnLoaded;
        ((DimensionWindowViewModel)DataContext).Init();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        Unloaded -= OnUnloaded;
        ((DimensionWindowViewModel)DataContext).Clean();
    }
}
