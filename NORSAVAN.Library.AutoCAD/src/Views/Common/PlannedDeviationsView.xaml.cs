/*
 * Code-behind for the planned-deviations panel. It registers three dependency properties that the
 * markup and its hosts use: an arrow-direction flag, an arrow-offset title and a flag for
 * annotative block clones. The constructor only loads the XAML, so all configurable state lives in
 * the dependency property store.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using NORSAVAN.Library.Common;
using NORSAVAN.Library.ViewModels.Common;

namespace NORSAVAN.Library.Views.Common
{
    /// <summary>
    /// Interaction logic for PlannedDeviationsView.xaml.
    /// </summary>
    [ExcludeFromCodeCoverage]
    [NonLinearClass]
    public partial class PlannedDeviationsView : UserControl
    {
        /// <summary>
        /// Defaults to true, so the direction setting is on unless a host sets false.
        /// </summary>
        public static readonly DependencyProperty HasArrowDirectionProperty = DependencyProperty.Register(
            nameof(HasArrowDirection), typeof(bool), typeof(PlannedDeviationsView), new PropertyMetadata(true));

        /// <summary>
        /// Назначение стрелок.
        /// </summary>
        public bool HasArrowDirection
        {
            get => (bool)GetValue(HasArrowDirectionProperty);
            set => SetValue(HasArrowDirectionProperty, value);
        }

        /// <summary>
        /// Uses the same default Russian title as ArrowDesignView, so the two panels match unless a
        /// host overrides one.
        /// </summary>
        public static readonly DependencyProperty ArrowOffsetTitleProperty = DependencyProperty.Register(
            nameof(ArrowOffsetTitle), typeof(string), typeof(PlannedDeviationsView), new PropertyMetadata("Отступ от центра"));

        /// <summary>
        /// Заголовок отступа стрелки.
        /// </summary>
        public string ArrowOffsetTitle
        {
            get => (string)GetValue(ArrowOffsetTitleProperty);
            set => SetValue(ArrowOffsetTitleProperty, value);
        }

        /// <summary>
        /// Unlike the other two flags, this one defaults to false.
        /// </summary>
        public static readonly DependencyProperty ShowAnnotativeBlocksProperty = DependencyProperty.Register(
            nameof(ShowAnnotativeBlocks), typeof(bool), typeof(PlannedDeviationsView), new PropertyMetadata(false));

        /// <summary>
        /// Показывать ли блоки-клоны аннотативных текстов.
        /// </summary>
        public bool ShowAnnotativeBlocks
        {
            get => (bool)GetValue(ShowAnnotativeBlocksProperty);
            set => SetValue(ShowAnnotativeBlocksProperty, value);
        }

        /// <summary>
        /// Initializes a new instance of the PlannedDeviationsView class.
        /// </summary>
        public PlannedDeviationsView()
        {
            InitializeComponent();
        }
    }
}
