/*
 * Chooses a dimension's text height: a positive fixed height wins over the style's text height.
 * The result must be finite and positive, or it throws. For example, fixed 0 and dim 2.5 give 2.5.
 */
using System;
using Teigha.DatabaseServices;

namespace NORSAVAN.Library.Nano25
{
    internal static class DimensionStyleMetrics
    {
        internal static double EffectiveHeight(
            double dimTextHeight,
            double fixedTextHeight)
        {
            var result = fixedTextHeight > 0 ? fixedTextHeight : dimTextHeight;
            if (double.IsNaN(result) || double.IsInfinity(result) || result <= 0)
                throw new ArgumentException("InvalidDimensionTextHeight");

            return result;
        }
    }
}
