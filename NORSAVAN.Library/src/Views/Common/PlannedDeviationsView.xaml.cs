/*
 * Code-behind for the planned deviations panel: loads its XAML and exposes three bindable
 * settings, namely whether an arrow direction applies, the title of the arrow offset field, and
 * whether annotative blocks are shown.
 */
using System.Windows;
using System.Windows.Controls;

namespace NORSAVAN.Library.Views.Common
{
    public partial class PlannedDeviationsView: UserControl
    {
        /// <summary>
        /// Defaults to true; the metadata has no change callback, so this code only stores the
        /// value.
        /// </summary>
        public static readonly DependencyProperty HasArrowDirectionProperty = DependencyProperty.Register(
            nameof(HasArrowDirection),
            typeof(bool),
            typeof(PlannedDeviationsView),
            new PropertyMetadata(true));

        public bool HasArrowDirection
        {
            get => (bool)GetValue(HasArrowDirectionProperty);
            set => SetValue(HasArrowDirectionProperty, value);
        }

        /// <summary>
        /// Defaults to a Russian caption, which a host can override with its own text.
        /// </summary>
        public static readonly DependencyProperty ArrowOffsetTitleProperty = DependencyProperty.Register(
            nameof(ArrowOffsetTitle),
            typeof(string),
            typeof(PlannedDeviationsView),
            new PropertyMetadata("Отступ от центра"));

        public string ArrowOffsetTitle
        {
            get => (string) GetValue(ArrowOffsetTitleProperty);
            set => SetValue(ArrowOffsetTitleProperty, value);
        }

        /// <summary>
        /// Defaults to false, so annotative blocks are off unless a host sets this.
        /// </summary>
        public static readonly DependencyProperty ShowAnnotativeBlocksProperty = DependencyProperty.Register(
            nameof(ShowAnnotativeBlocks),
            typeof(bool),
            typeof(PlannedDeviationsView),
            new PropertyMetadata(false));

        public bool ShowAnnotativeBlocks
        {
            get => (bool) GetValue(ShowAnnotativeBlocksProperty);
            set => SetValue(ShowAnnotativeBlocksProperty, value);
        }

        public PlannedDeviationsView()
        {
            InitializeComponent();
        }
    }
}
