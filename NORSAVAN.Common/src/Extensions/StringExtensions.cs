using System;
using System.Globalization;
using System.Linq;

namespace NORSAVAN.Common.Extensions
{
    public static class StringExtensions
    {
        public static string Repeat(this char symbol, int repeatCount)
        {
            return new string(symbol, repeatCount);
        }    

        public static bool IsNullOrEmpty(this string str)
        {
            return string.IsNullOrEmpty(str);
        }

        public static bool IsNullOrWhiteSpace(this string str)
        {
            return string.IsNullOrWhiteSpace(str);
        }
       
        /// <summary>
        /// Commas become dots before parsing with en-US rules, so "1,5" and "1.5" both give 1.5.
        /// Null parses as zero. NaN and infinity are rejected.
        /// </summary>
        public static double ToDouble(this string str) {
		    double result = Convert.ToDouble(str?.Replace(",", "."), new CultureInfo("en-US"));
		    if (double.IsNaN(result) || double.IsInfinity(result))
		    {
		        throw new FormatException("A finite number is required.");
            }
		    return result;
        }

        /// <summary>
        /// Blank or whitespace input gives null instead of zero.
        /// </summary>
        public static double? ToNullableDouble(this string str) {
            if (IsNullOrWhiteSpace(str))
            {
                return null;
            }
            return str.ToDouble();
        }

        /// <summary>
        /// On any parse failure, value stays 0 and false is returned.
        /// </summary>
        public static bool TryToDouble(this string str, out double value) {
			value = 0;
            try
			{
				value = str.ToDouble();
				return true;
			}
			catch
			{
				return false;
			}
		}

        /// <summary>
        /// True when the text holds a character a file name may not hold on Windows. Null holds none.
        /// </summary>
        public static bool ContainsInvalidChars(this string str)
        {
            return str != null && (str.IndexOfAny("<>:\"/\\|?*".ToCharArray()) >= 0 || str.Any(char.IsControl));
        }

        /// <summary>
        /// True when the text holds a character a CAD layer name may not hold. Null holds none.
        /// </summary>
        public static bool ContainsInvalidCadChars(this string str)
        {
            return str != null && str.IndexOfAny("<>/\\\":;?*|,=`".ToCharArray()) >= 0;
        }
    }
}
