/*
 * Shows an element only when the mark order puts the actual mark third (DeviationDesignActual or
 * DesignDeviationActual); every other order collapses it.
 */
using System;
using System.Windows;
using NORSAVAN.Model.Enums;

namespace NORSAVAN.Presentation.Converters
{
	public class MarkActualThirdVisibleConverter : ValueConverterBase
	{
		protected override object ConvertInternal(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			try
			{
				var order = (MarkOrderEnum)value;
				if (order == MarkOrderEnum.DeviationDesignActual || order == MarkOrderEnum.DesignDeviationActual)
				{
					return Visibility.Visible;
				}
				return Visibility.Collapsed;
			}
			catch
			{
				// A null value, or one that can't be unboxed to MarkOrderEnum, makes the cast
				// throw, and null is returned here instead of Binding.DoNothing.
				return null;
			}
		}
	}
}
