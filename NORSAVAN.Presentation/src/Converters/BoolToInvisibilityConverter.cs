/*
 * Inverse of BoolToVisibilityConverter: false shows the element and true hides it.
 */
using System;
using System.Windows;

namespace NORSAVAN.Presentation.Converters
{
    public class BoolToInvisibilityConverter : ValueConverterBase
    {
        protected override object ConvertInternal(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (!System.Convert.ToBoolean(value))
            {
                return Visibility.Visible;
            }

            // A "Hidden" parameter keeps the element's layout space; any other parameter, or none,
            // collapses it.
            if (parameter != null && parameter.ToString() == "Hidden")
            {
                return Visibility.Hidden;
            }

            return Visibility.Collapsed;
        }
    }
}
