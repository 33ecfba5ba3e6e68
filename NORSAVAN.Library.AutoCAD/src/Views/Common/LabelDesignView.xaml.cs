/*
 * User control whose code-behind adds one bool dependency property, HasAttributePosition, for its
 * XAML to bind against. The constructor only loads the markup.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;

namespace NORSAVAN.Library.Views.Common
{
    /// <summary>
    /// Interaction logic for LabelDesignView.xaml.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public partial class LabelDesignView : UserControl
    {
        /// <summary>
        /// Registered with a default of true, so the property is true until a host sets it; the
        /// wrapper holds no logic.
        /// </summary>
        public static readonly DependencyProperty HasAttributePositionProperty = DependencyProperty.Register(
            nameof(HasAttributePosition), typeof(bool), typeof(LabelDesignView), new PropertyMetadata(true));

        public bool HasAttributePosition
        {
            get => (bool)GetValue(HasAttributePositionProperty);
            set => SetValue(HasAttributePositionProperty, value);
        }

        /// <summary>
        /// Initializes a new instance of the LabelDesignView class.
        /// </summary>
        public LabelDesignView()
        {
            InitializeComponent();
        }
    }
}
