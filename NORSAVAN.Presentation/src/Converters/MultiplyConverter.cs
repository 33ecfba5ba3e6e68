using System;
using System.Windows;
using System.Windows.Data;

namespace NORSAVAN.Presentation.Converters
{
    ///<summary>
    /// Used for multiplying two values from the differnet control attributes. This in default
    /// used in mulitbinding in XAML.
    ///</summary>
    public class MultiplyConverter : IMultiValueConverter
    {
        /// <summary>
        /// Both values must be boxed doubles; any other type throws, because this class does not
        /// derive from ValueConverterBase. The product becomes a pixel GridLength.
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
        	return new GridLength((double) values[0]*(double) values[1]);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
