/*
 * Maps a bound boolean to a rotation angle: true gives 30.0 and false gives 0.0.
 */
using System;
using System.Windows;

namespace NORSAVAN.Presentation.Converters
{
    public class BoolToCanvasAngleConverter : ValueConverterBase
    {
        #region IValueConverter Members

        protected override object ConvertInternal(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Convert.ToBoolean treats null as false; an unparsable string throws, and the base
            // class then returns Binding.DoNothing.
            if (System.Convert.ToBoolean(value))            
               return 30.0;
           return 0.0;
        }

        #endregion
    }
}
