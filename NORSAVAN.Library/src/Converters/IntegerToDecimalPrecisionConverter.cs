/*
 * Turns an integer precision into a numeric format pattern: 0 gives "0", and any other value gives
 * "0." followed by '0' repeated precision times.
 */
using NORSAVAN.Common.Extensions;
using NORSAVAN.Presentation.Converters;
using System;
using System.Globalization;

namespace NORSAVAN.Library.Converters
{
    public class IntegerToDecimalPrecisionConverter : ValueConverterBase
    {
        protected override object ConvertInternal(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var precision = (int)value;

            if (precision == 0)
                return "0";
            else
                return "0." + '0'.Repeat(precision);
        }
    }
}
