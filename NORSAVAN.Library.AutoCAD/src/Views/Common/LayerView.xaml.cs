using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;

namespace NORSAVAN.Library.Views.Common
{
    /// <summary>
    /// Interaction logic for LayerView.xaml.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public partial class LayerView : UserControl
    {
        /// <summary>
        /// The default hint says that created deviations go into the new layer; hosts may supply
        /// different text.
        /// </summary>
        public static readonly DependencyProperty LayerNameHintProperty = DependencyProperty.Register(
            nameof(LayerNameHint), typeof(string), typeof(LayerView),
            new PropertyMetadata("Введите название нового слоя. В этот слой будут помещены созданные отклонения."));

        /// <summary>
        /// Подсказка по указанию имени нового слоя.
        /// </summary>
        public string LayerNameHint
        {
            get => (string)GetValue(LayerNameHintProperty);
            set => SetValue(LayerNameHintProperty, value);
        }

        /// <summary>
        /// Initializes a new instance of the LayerView class.
        /// </summary>
        public LayerView()
        {
            InitializeComponent();
        }
    }
}
