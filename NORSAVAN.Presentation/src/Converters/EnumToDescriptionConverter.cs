/*
 * Shows an enum value as the text of its DescriptionAttribute, and falls back to the value itself
 * when there is none.
 */
using System;
using System.ComponentModel;
using NORSAVAN.Common.Reflection;

namespace NORSAVAN.Presentation.Converters
{
	public class EnumToDescriptionConverter : ValueConverterBase
	{
		protected override object ConvertInternal(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			// Values that are not enums, including null, pass through unchanged.
			var enumeration = value as Enum;

			if (enumeration == null)
			{
				return value;
			}

			var attribute = ReflectionHelper.GetAttribute<DescriptionAttribute>(enumeration, false);

			if (attribute != null)
			{
				return attribute.Description;
			}

            return value; //just return the original value
		}
	}
}
