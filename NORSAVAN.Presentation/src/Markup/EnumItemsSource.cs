/*
 * Supplies every value of the enum type assigned to Type as a XAML markup value.
 */
using System;
using System.Windows.Markup;

namespace NORSAVAN.Presentation.Markup
{    
    public class EnumItemsSource : MarkupExtension
    {
        public Type Type { get; set; }

        public override object ProvideValue(IServiceProvider serviceProvider) => Enum.GetValues(Type);
    }
}
