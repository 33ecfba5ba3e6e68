/*
 * Code-behind that loads the control's markup and exposes a bindable HasAttributePosition flag,
 * true by default.
 */
using System.Windows;
using System.Windows.Controls;

namespace NORSAVAN.Library.Views.Common
{
    public partial class LabelDesignView : UserControl
    {
        public static readonly DependencyProperty HasAttributePositionProperty;

        public bool HasAttributePosition
        {
            get => (bool)GetValue(HasAttributePositionProperty);
            set => SetValue(HasAttributePositionProperty, value);
        }

        public LabelDesignView()
        {
            InitializeComponent();
        }

        static LabelDesignView()
        {
            // The name is a string literal here. It must stay equal to the CLR property name, or
            // bindings to HasAttributePosition will not reach this registration.
            HasAttributePositionProperty = DependencyProperty.Register("HasAttributePosition", typeof(bool), typeof(LabelDesignView), new PropertyMetadata(true));
        }
    }
}
