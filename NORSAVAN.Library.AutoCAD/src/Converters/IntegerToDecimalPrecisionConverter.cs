/*
 * Builds a text pattern from an integer binding value: "0" for zero, otherwise "0." followed by
 * '0'.Repeat of that count.
 */
using System.Globalization;
using NORSAVAN.Common.Extensions;
using NORSAVAN.Presentation.Converters;

namespace NORSAVAN.Library.Converters
{
    public class IntegerToDecimalPrecisionConverter : ValueConverterBase
    {
        protected override object ConvertInternal(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            // Unboxing needs a boxed int; a value of any other type throws InvalidCastException.
            var @int = (int) value;
            if (@int == 0)
                return "0";

            return $"0.{'0'.Repeat(@int)}";
        }
    }
}
