/*
 * Code-behind for a settings user control that loads its markup and exposes five bindable
 * properties. With them a host can replace the caption and offset title texts and hide the
 * direction, offset and type-label parts. The static constructor registers each property once per
 * type, and the instance properties only read and write those registrations.
 */
using System.Windows;
using System.Windows.Controls;

namespace NORSAVAN.Library.Views.Common
{
    public partial class ArrowDesignView : UserControl
    {
        /// <summary>
        /// Assigned in the static constructor, which the runtime runs before the first instance is
        /// built, so bindings in the markup find these registrations in place.
        /// </summary>
        public static readonly DependencyProperty CaptionProperty;
        public static readonly DependencyProperty HasArrowDirectionProperty;
        public static readonly DependencyProperty HasArrowOffsetProperty;
        public static readonly DependencyProperty ShowTypeLabelProperty;
        public static readonly DependencyProperty ArrowOffsetTitleProperty;

        public string Caption
        {
            get => (string)GetValue(CaptionProperty);
            set => SetValue(CaptionProperty, value);
        }

        public bool HasArrowDirection
        {
            get => (bool)GetValue(HasArrowDirectionProperty);
            set => SetValue(HasArrowDirectionProperty, value);
        }

        public bool HasArrowOffset
        {
            get => (bool)GetValue(HasArrowOffsetProperty);
            set => SetValue(HasArrowOffsetProperty, value);
        }

        public bool ShowTypeLabel
        {
            get => (bool)GetValue(ShowTypeLabelProperty);
            set => SetValue(ShowTypeLabelProperty, value);
        }

        public string ArrowOffsetTitle
        {
            get => (string)GetValue(ArrowOffsetTitleProperty);
            set => SetValue(ArrowOffsetTitleProperty, value);
        }

        public ArrowDesignView()
        {
            InitializeComponent();
        }

        static ArrowDesignView()
        {
            // Caption and ArrowOffsetTitle carry built-in default texts and the three flags
            // default to true, so a host that sets nothing sees every part with the stock labels.
            CaptionProperty = DependencyProperty.Register(nameof(Caption), typeof(string), typeof(ArrowDesignView), new PropertyMetadata("Оформление стрелок"));
            HasArrowDirectionProperty = DependencyProperty.Register(nameof(HasArrowDirection), typeof(bool), typeof(ArrowDesignView), new PropertyMetadata(true));
            HasArrowOffsetProperty = DependencyProperty.Register(nameof(HasArrowOffset), typeof(bool), typeof(ArrowDesignView), new PropertyMetadata(true));
            ShowTypeLabelProperty = DependencyProperty.Register(nameof(ShowTypeLabel), typeof(bool), typeof(ArrowDesignView), new PropertyMetadata(true));
            ArrowOffsetTitleProperty = DependencyProperty.Register(nameof(ArrowOffsetTitle), typeof(string), typeof(ArrowDesignView), new PropertyMetadata("Отступ от центра"));
        }
    }
}
