/*
 * WPF user control for arrow design settings. Its code-behind only declares dependency properties
 * that the XAML binds to: a caption, flags for arrow direction, arrow offset and type label, and
 * an offset title. Each CLR property wraps GetValue/SetValue with no extra logic, so values from
 * bindings, styles or code all land in the same property store. Defaults come from the registered
 * PropertyMetadata.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using NORSAVAN.Library.Common;

namespace NORSAVAN.Library.Views.Common
{
    /// <summary>
    /// Interaction logic for ArrowDesignView.xaml.
    /// </summary>
    [ExcludeFromCodeCoverage]
    [NonLinearClass]
    public partial class ArrowDesignView : UserControl
    {
        /// <summary>
        /// The caption defaults to the Russian heading text, so a host that never sets Caption
        /// still gets a heading string.
        /// </summary>
        public static readonly DependencyProperty CaptionProperty = DependencyProperty.Register(
            nameof(Caption), typeof(string), typeof(ArrowDesignView), new PropertyMetadata("Оформление стрелок"));

        public string Caption
        {
            get => (string)GetValue(CaptionProperty);
            set => SetValue(CaptionProperty, value);
        }

        /// <summary>
        /// Defaults to true, so a host has to set it to false explicitly to change what the bound
        /// markup receives.
        /// </summary>
        public static readonly DependencyProperty HasArrowDirectionProperty = DependencyProperty.Register(
            nameof(HasArrowDirection), typeof(bool), typeof(ArrowDesignView), new PropertyMetadata(true));

        public bool HasArrowDirection
        {
            get => (bool)GetValue(HasArrowDirectionProperty);
            set => SetValue(HasArrowDirectionProperty, value);
        }

        /// <summary>
        /// Defaults to true, like HasArrowDirection.
        /// </summary>
        public static readonly DependencyProperty HasArrowOffsetProperty = DependencyProperty.Register(
            nameof(HasArrowOffset), typeof(bool), typeof(ArrowDesignView), new PropertyMetadata(true));

        public bool HasArrowOffset
        {
            get => (bool)GetValue(HasArrowOffsetProperty);
            set => SetValue(HasArrowOffsetProperty, value);
        }

        /// <summary>
        /// Defaults to true; the wrapper below only reads and writes the property store.
        /// </summary>
        public static readonly DependencyProperty ShowTypeLabelProperty = DependencyProperty.Register(
            nameof(ShowTypeLabel), typeof(bool), typeof(ArrowDesignView), new PropertyMetadata(true));

        public bool ShowTypeLabel 
        {
            get => (bool)GetValue(ShowTypeLabelProperty);
            set => SetValue(ShowTypeLabelProperty, value);
        }
        
        /// <summary>
        /// Defaults to the Russian "offset from center" text, and the host can override it.
        /// </summary>
        public static readonly DependencyProperty ArrowOffsetTitleProperty = DependencyProperty.Register(
            nameof(ArrowOffsetTitle), typeof(string), typeof(ArrowDesignView), new PropertyMetadata("Отступ от центра"));

        /// <summary>
        /// Заголовок отступа стрелки.
        /// </summary>
        public string ArrowOffsetTitle
        {
            get => (string)GetValue(ArrowOffsetTitleProperty);
            set => SetValue(ArrowOffsetTitleProperty, value);
        }

        /// <summary>
        /// Initializes a new instance of the ArrowDesignView class.
        /// </summary>
        public ArrowDesignView()
        {
            InitializeComponent();
        }
    }
}
