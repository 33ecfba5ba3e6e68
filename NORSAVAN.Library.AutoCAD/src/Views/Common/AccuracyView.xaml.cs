using System.Windows;
using System.Windows.Controls;

namespace NORSAVAN.Library.Views.Common
{
    /// <summary>
    /// Логика взаимодействия для AccuracyView.xaml
    /// </summary>
    public partial class AccuracyView : UserControl
    {
        /// <summary>
        /// No default is set, so the hint is null until the hosting XAML supplies a template.
        /// </summary>
        public static readonly DependencyProperty HintTemplateProperty = DependencyProperty.Register(
            nameof(HintTemplate), typeof(DataTemplate), typeof(AccuracyView));

        /// <summary>
        /// Расширенная подсказка.
        /// </summary>
        public DataTemplate HintTemplate
        {
            get => (DataTemplate)GetValue(HintTemplateProperty);
            set => SetValue(HintTemplateProperty, value);
        }

        /// <summary>
        /// Initializes a new instance of the AccuracyView class.
        /// </summary>
        public AccuracyView()
        {
            // Builds the XAML content, which can then bind to HintTemplate.
            InitializeComponent();
        }
    }
}
