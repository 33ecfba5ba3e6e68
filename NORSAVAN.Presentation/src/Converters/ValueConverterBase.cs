/*
 * Shared base for the single-value converters. Subclasses supply ConvertInternal and, if needed,
 * ConvertBackInternal; the public IValueConverter methods call them inside catch-all handlers.
 * ProvideValue returns the instance itself, so any subclass can be written inline in XAML without
 * a resource.
 */
using System;
using System.Windows.Data;
using System.Windows.Markup;

namespace NORSAVAN.Presentation.Converters
{
    ///<summary>
    /// Base class for value converters that can be used directly as markup
    /// extensions. Conversion errors result in Binding.DoNothing.
    ///</summary>
    
    public abstract class ValueConverterBase : MarkupExtension, IValueConverter
    {
        /// <summary>
        /// Every subclass implements this; it may throw, because Convert catches the exception.
        /// </summary>
        protected abstract object ConvertInternal(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture);

        /// <summary>
        /// The XAML parser creates the extension object for each use, and that same object is
        /// handed back as the converter.
        /// </summary>
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return this;
        }

        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
       {
            try
            {
                return ConvertInternal(value, targetType, parameter, culture);
            }
            catch (Exception)
            {
                // Binding.DoNothing leaves the target property at its current value, so bad input
                // keeps the last shown state instead of raising an error.
                return Binding.DoNothing;
            }
        }
     
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                return ConvertBackInternal(value, targetType, parameter, culture);
            }
            catch (Exception)
            {
                return Binding.DoNothing;
            }
        }

        /// <summary>
        /// Default for one-way converters: returning DoNothing means edits in the target never
        /// reach the source.
        /// </summary>
        protected virtual object ConvertBackInternal(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return Binding.DoNothing;
        }

        #endregion
    }
}
