/*
 * Shows an element only when the bound value equals the converter parameter; otherwise the element
 * is collapsed.
 */
using System;
using System.Windows;

namespace NORSAVAN.Presentation.Converters
{
	public class EnumToVisibilityConverter : ValueConverterBase
	{
		protected override object ConvertInternal(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			try
			{
                // A null value leaves the target untouched.
                if (value == null)
                {
                    return System.Windows.Data.Binding.DoNothing;
                }

                // Uses the value's own Equals, so the parameter must be of the same type and
                // value; a string parameter never equals an enum value.
                return (value.Equals(parameter)) ? Visibility.Visible : Visibility.Collapsed;
			}
			catch (Exception)
			{
                return System.Windows.Data.Binding.DoNothing;
			}
		}
	}
}
