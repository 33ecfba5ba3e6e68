using System.Windows;

namespace NORSAVAN.Presentation.Utils
{
    /// <summary>
    /// Attached CornerRadius for styles and templates to bind to. It defaults to zero on every
    /// corner and has no change callback, so setting it has an effect only where something reads
    /// it.
    /// </summary>
    public static class ControlUtils
    {
        // CornerRadius Attached Property utils

        public static readonly DependencyProperty CornerRadiusProperty = DependencyProperty.RegisterAttached(
            "CornerRadius", typeof(CornerRadius), typeof(ControlUtils), new PropertyMetadata(default(CornerRadius)));

        /// <summary>
        ///     Sets the corner radius.
        /// </summary>
        /// <param name="element">The element.</param>
        /// <param name="value">The value.</param>
        public static void SetCornerRadius(DependencyObject element, CornerRadius value)
        {
            element.SetValue(CornerRadiusProperty, value);
        }

        /// <summary>
        ///     Gets the corner radius.
        /// </summary>
        /// <param name="element">The element.</param>
        /// <returns>CornerRadius.</returns>
        public static CornerRadius GetCornerRadius(DependencyObject element)
        {
            return (CornerRadius) element.GetValue(CornerRadiusProperty);
        }
    }
}
