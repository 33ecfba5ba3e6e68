/*
 * Code-behind that loads the control's markup and exposes a bindable LayerNameHint string with a
 * built-in default.
 */
using System.Windows;
using System.Windows.Controls;

namespace NORSAVAN.Library.Views.Common
{
    public partial class LayerView : UserControl
    {
        public static readonly DependencyProperty LayerNameHintProperty;

        public string LayerNameHint
        {
            get => (string)GetValue(LayerNameHintProperty);
            set => SetValue(LayerNameHintProperty, value);
        }
        
        public LayerView()
        {
            InitializeComponent();
        }
        
        static LayerView()
        {
            // The default hint applies while no host sets LayerNameHint. Setting null replaces it
            // rather than restoring the default, which only ClearValue does.
            LayerNameHintProperty = DependencyProperty.Register("LayerNameHint", typeof(string), typeof(LayerView), new PropertyMetadata("Введите название нового слоя. В этот слой будут помещены созданные отклонения."));
        }
    }
}
