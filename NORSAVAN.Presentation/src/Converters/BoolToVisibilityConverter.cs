/*
 * Converts a boolean to Visibility and back, so element visibility can be bound two-way to a flag.
 */
using System;
using System.Windows;

namespace NORSAVAN.Presentation.Converters
{
	public class BoolToVisibilityConverter : ValueConverterBase
	{
		#region IValueConverter Members

		protected override object ConvertInternal(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			if (System.Convert.ToBoolean(value))
			{
			    return Visibility.Visible;
			}

			// For false, a "Hidden" parameter keeps the element's layout space; anything else
			// collapses it.
			if (parameter != null && parameter.ToString() == "Hidden")
			{
			    return Visibility.Hidden;
			}

			return Visibility.Collapsed;
		}

	    protected override object ConvertBackInternal(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
	    {
	        // Hidden and Collapsed both map back to false, and a value that is not a Visibility
	        // gives false instead of an error.
	        return (value is Visibility) && ((Visibility) value == Visibility.Visible);
	    }

	    #endregion
	}
}
