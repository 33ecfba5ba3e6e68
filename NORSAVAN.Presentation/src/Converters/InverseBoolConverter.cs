/*
 * Negates a boolean in both directions, so a control can be bound two-way to the opposite of a
 * flag.
 */
using System;
using System.Windows.Markup;

namespace NORSAVAN.Presentation.Converters
{
	public class InverseBoolConverter : ValueConverterBase
	{
		protected override object ConvertInternal(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			// Null converts to false and so yields true; an unparsable string throws, and the base
			// class returns DoNothing.
			return !System.Convert.ToBoolean(value);
		}

	    protected override object ConvertBackInternal(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
	    {
	        return !System.Convert.ToBoolean(value);
	    }
	}
}
