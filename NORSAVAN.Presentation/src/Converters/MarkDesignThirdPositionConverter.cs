using System;
using System.Windows;
using NORSAVAN.Model.Enums;

namespace NORSAVAN.Presentation.Converters
{
	/// <summary>
	/// True when the order puts the design mark third: ActualDeviationDesign or DeviationActualDesign.
	/// </summary>
	public class MarkDesignThirdPositionConverter : ValueConverterBase
	{
		protected override object ConvertInternal(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			try
			{
				var order = (MarkOrderEnum)value;
				if (order == MarkOrderEnum.ActualDeviationDesign || order == MarkOrderEnum.DeviationActualDesign)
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
