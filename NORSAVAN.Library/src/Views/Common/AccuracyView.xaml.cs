/*
 * Code-behind for a user control that loads its markup and exposes one bindable HintTemplate
 * property, a DataTemplate the markup can use.
 */
using System.Windows;
using System.Windows.Controls;

namespace NORSAVAN.Library.Views.Common
{
    public partial class AccuracyView : UserControl
    {
        public static readonly DependencyProperty HintTemplateProperty;

        public DataTemplate HintTemplate
        {
            get => (DataTemplate)GetValue(HintTemplateProperty);
            set => SetValue(HintTemplateProperty, value);
        }

        public AccuracyView()
        {
            InitializeComponent();
        }

        static AccuracyView()
        {
            // Registered without metadata, so the template stays null until a host sets it.
            HintTemplateProperty = DependencyProperty.Register(nameof(HintTemplate), typeof(DataTemplate), typeof(AccuracyView));
        }
    }
}
