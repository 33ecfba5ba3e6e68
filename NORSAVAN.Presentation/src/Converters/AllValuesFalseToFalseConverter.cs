/*
 * Multi-value converter that returns true when at least one bound value is true, and false when
 * all are false or the array is empty. It serves as its own markup extension, so XAML can use it
 * inline.
 */
using System;
using System.Linq;
using System.Windows.Data;
using System.Windows.Markup;

namespace NORSAVAN.Presentation.Converters
{
	public class AllValuesFalseToFalseConverter : MarkupExtension, IMultiValueConverter
	{
		#region IMultiValueConverter Members

		public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			// Cast<bool> throws on any element that is not a bool, and nothing here catches it.
			return values.Cast<bool>().Any(x => x);
		}

		public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotSupportedException();
		}

		#endregion

		public override object ProvideValue(IServiceProvider serviceProvider)
		{
			return this;
		}
	}
}
