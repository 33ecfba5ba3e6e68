/*
 * Attached properties that let a Button act as a window's minimize, maximize or close control,
 * plus two value holders for window decoration. Setting one of the three button flags runs its
 * change callback, which subscribes a Click handler. On each click the handler finds the hosting
 * window through Window.GetWindow and minimizes it, toggles it between maximized and normal, or
 * closes it. TitlebarTemplate and Overlay have no callbacks and only store values read back
 * through their Get and Set pairs.
 */
using System.Windows;
using System.Windows.Controls;

namespace NORSAVAN.Presentation.Utils
{
    public static class WindowUtils
    {
        // IsMinimizeButton Attached Property
        public static readonly DependencyProperty IsMinimizeButtonProperty = DependencyProperty.RegisterAttached(
            "IsMinimizeButton", typeof(bool), typeof(WindowUtils), new PropertyMetadata(false, OnIsMinimizeButtonChanged));

        /// <summary>
        /// Typed to Button, so in XAML this property can be attached only to buttons, which the
        /// change callback's cast depends on.
        /// </summary>
        public static void SetIsMinimizeButton(Button element, bool value)
        {
            element.SetValue(IsMinimizeButtonProperty, value);
        }

        public static bool GetIsMinimizeButton(Button element)
        {
            return (bool) element.GetValue(IsMinimizeButtonProperty);
        }

        /// <summary>
        /// WPF calls this when the stored value changes, for example from the default false to
        /// true; it subscribes the handler whatever the new value is.
        /// </summary>
        static void OnIsMinimizeButtonChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var button = (Button)d;
            button.Click += (sender, args) =>
            {
                // The window is looked up at click time, after the button has been placed in a
                // window's tree, rather than when the property is set.
                Window.GetWindow(button).WindowState = WindowState.Minimized;
            };
        }

        // IsMaximizeButton Attached Property
        public static readonly DependencyProperty IsMaximizeButtonProperty = DependencyProperty.RegisterAttached(
            "IsMaximizeButton", typeof(bool), typeof(WindowUtils), new PropertyMetadata(false, OnIsMaximizeButtonChanged));

        /// <summary>
        /// Same pattern as the minimize pair; only the Click behaviour in the callback differs.
        /// </summary>
        public static void SetIsMaximizeButton(Button element, bool value)
        {
            element.SetValue(IsMaximizeButtonProperty, value);
        }

        public static bool GetIsMaximizeButton(Button element)
        {
            return (bool)element.GetValue(IsMaximizeButtonProperty);
        }

        static void OnIsMaximizeButtonChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var button = (Button)d;
            button.Click += (sender, args) =>
            {
                var window = Window.GetWindow(button);
                // From Normal this maximizes; from Maximized or Minimized it restores to Normal.
                window.WindowState = window.WindowState == WindowState.Normal
                    ? WindowState.Maximized
                    : WindowState.Normal;
            };
        }

        // IsCloseButton Attached Property
        public static readonly DependencyProperty IsCloseButtonProperty = DependencyProperty.RegisterAttached(
            "IsCloseButton", typeof(bool), typeof(WindowUtils), new PropertyMetadata(false, OnIsCloseButtonChanged));

        public static void SetIsCloseButton(Button element, bool value)
        {
            element.SetValue(IsCloseButtonProperty, value);
        }

        public static bool GetIsCloseButton(Button element)
        {
            return (bool)element.GetValue(IsCloseButtonProperty);
        }

        static void OnIsCloseButtonChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var button = (Button)d;
            button.Click += (sender, args) =>
            {
                var window = Window.GetWindow(button);
                // Close raises the window's Closing event, where a handler can still cancel it.
                window.Close();
            };
        }

        // TitlebarTemplate Attached Property
        public static readonly DependencyProperty TitlebarTemplateProperty = DependencyProperty.RegisterAttached(
            "TitlebarTemplate", typeof(DataTemplate), typeof(WindowUtils), new PropertyMetadata(new DataTemplate()));

        /// <summary>
        ///     Sets the titlebar template.
        /// </summary>
        /// <param name="element">The element.</param>
        /// <param name="value">The value.</param>
        public static void SetTitlebarTemplate(DependencyObject element, DataTemplate value)
        {
            element.SetValue(TitlebarTemplateProperty, value);
        }

        /// <summary>
        ///     Gets the titlebar template.
        /// </summary>
        /// <param name="element">The element.</param>
        /// <returns>DataTemplate.</returns>
        public static DataTemplate GetTitlebarTemplate(DependencyObject element)
        {
            // Elements with no value set share the metadata default, a single empty DataTemplate
            // instance.
            return (DataTemplate) element.GetValue(TitlebarTemplateProperty);
        }
        
        // Overlay Attached Property
        public static readonly DependencyProperty OverlayProperty = DependencyProperty.RegisterAttached(
            "Overlay", typeof(FrameworkElement), typeof(WindowUtils), new PropertyMetadata(default(object)));

        /// <summary>
        ///     Sets the overlay.
        /// </summary>
        /// <param name="element">The element.</param>
        /// <param name="value">The value.</param>
        public static void SetOverlay(DependencyObject element, FrameworkElement value)
        {
            element.SetValue(OverlayProperty, value);
        }

        /// <summary>
        ///     Gets the overlay.
        /// </summary>
        /// <param name="element">The element.</param>
        /// <returns>FrameworkElement.</returns>
        public static FrameworkElement GetOverlay(DependencyObject element)
        {
            // Returns null where no overlay has been set, since the registered default is null.
            return (FrameworkElement)element.GetValue(OverlayProperty);
        }
    }
}
