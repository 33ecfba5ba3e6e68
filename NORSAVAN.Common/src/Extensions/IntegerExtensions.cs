/*
 * Converts an integer to a boolean: zero gives false and any other value gives true.
 */
using System;

namespace NORSAVAN.Common.Extensions {

    public static class IntegerExtensions {

        public static bool ToBool(this int value) {
            try
            {
                return Convert.ToBoolean(value);
            }
            catch
            {
                return false;
            }
        }

    }

}
