using System;
using System.Windows;
using NORSAVAN.Model.Enums;

namespace NORSAVAN.Presentation.Converters
{
	/// <summary>
	/// True when the order puts the actual mark first: ActualDeviationDesign or ActualDesignDeviation.
	/// </summary>
	public class MarkActualFirstPositionConverter : ValueConverterBase
	{
		protected override object ConvertInternal(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			try
			{
				var order = (MarkOrderEnum)value;
				if (order == MarkOrderEnum.ActualDeviationDesign || order == MarkOrderEnum.ActualDesignDeviation)
				{
					return true;
				}
				return false;
			}
			catch
			{
				// A value that is not a MarkOrderEnum makes the cast throw and gives null.
				return null;
			}
		}
	}
}
