/*
 * Gives true for any non-null value and false for null, with no conversion back.
 */
using System;

namespace NORSAVAN.Presentation.Converters
{
	public class NotNullToBoolConverter : ValueConverterBase
	{
		protected override object ConvertInternal(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			return value != null;
		}
	}
}
