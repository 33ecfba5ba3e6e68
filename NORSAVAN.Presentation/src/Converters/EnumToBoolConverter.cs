/*
 * Binds an enum to a checkable control. Convert tells whether the value's name matches the
 * parameter, and ConvertBack parses the parameter back into the enum when the control is checked.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace NORSAVAN.Presentation.Converters
{
	public class EnumToBoolConverter : ValueConverterBase
	{
		#region IValueConverter Members

		protected override object ConvertInternal(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			if (value == null || parameter == null)
			    return null;

			// Lower-casing both sides makes the match case-insensitive: a value named Edit with
			// parameter "edit" gives true.
			string checkValue = value.ToString().ToLower();
			string targetValue = parameter.ToString().ToLower();

			if (checkValue == targetValue)
			    return true;

			return false;
		}

	    protected override object ConvertBackInternal(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
	    {
	        // For a Nullable<T> target, the single generic argument T is parsed into; a
	        // non-generic target type is used as is.
	        var enumType = targetType.GenericTypeArguments.SingleOrDefault() ?? targetType;

	        if (value == null)
	        {
	            return Binding.DoNothing;
	        }

	        // Only true writes back; unchecking returns DoNothing, so the source keeps its value.
	        // Enum.Parse is case-sensitive here, and a null parameter throws, which the base class
	        // turns into DoNothing.
	        return !value.Equals(true) ? Binding.DoNothing : Enum.Parse(enumType, parameter.ToString());
	    }

		#endregion
	}
}
