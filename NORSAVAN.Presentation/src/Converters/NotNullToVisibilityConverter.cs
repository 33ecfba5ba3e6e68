/*
 * Shows an element only while the bound value is non-null.
 */
using System;
using System.Windows;

namespace NORSAVAN.Presentation.Converters
{
	public class NotNullToVisibilityConverter : ValueConverterBase
	{
		protected override object ConvertInternal(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			var originalValue = value != null;

			// Delegates to BoolToVisibilityConverter, so a "Hidden" parameter works the same way:
			// non-null gives Visible, and null gives Collapsed or Hidden.
			var converter = new BoolToVisibilityConverter();
			return converter.Convert(originalValue, targetType, parameter, culture);
		}
	}
}
