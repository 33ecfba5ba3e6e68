/*
 * Formats a double using British culture rules, then replaces any comma with a period.
 */
using System.Globalization;

namespace NORSAVAN.Common.Extensions
{
    public static  class DecimalExtensions
    {
        public static string ToGBString(this double value)
        {
            return value
                .ToString(CultureInfo.GetCultureInfo("en-GB"))
                .Replace(",", ".");             
        }
    }
}
