/*
 * Builds a SolidColorBrush from an RGBColor's red, green and blue channels and applies its
 * percentage opacity.
 */
using System;
using System.Windows.Media;
using NORSAVAN.Common.Media;

namespace NORSAVAN.Presentation.Converters
{
	public class RGBColorToBrushConverter : ValueConverterBase
	{
		protected override object ConvertInternal(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			var rgb = value as RGBColor;
			
			if (rgb == null)
			{
				// Null input, or input that is not an RGBColor, gives a white brush.
				return Brushes.White;
			}

			var brush = new SolidColorBrush(Color.FromArgb(0xff, rgb.R, rgb.G, rgb.B));

			// Opacity is a percentage: 40 gives 0.4, while 100 or more leaves the brush fully
			// opaque.
			if (rgb.Opacity < 100)
			{
				brush.Opacity = rgb.Opacity/100.0;
			}

			return brush;
		}
	}
}
