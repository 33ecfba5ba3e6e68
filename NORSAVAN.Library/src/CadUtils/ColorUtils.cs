/*
 * Maps neutral brush colors to black or white depending on whether the drawing background is
 * light, reading the background through DisplayUtils. The background test is cached per thread
 * inside a render scope opened by BeginRender and disposed at the end, so many brush conversions
 * in one pass query the display once. Outside any scope every query reads the display again.
 */
using NORSAVAN.Common;
using NORSAVAN.Common.Media;
using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace NORSAVAN.Library.CadUtils
{
    public static class ColorUtils
    {
        // Screen color is read once per render scope.
        [ThreadStatic] private static Int32 _renderDepth;
        [ThreadStatic] private static Boolean? _renderWhiteScreen;

        /// <summary>Scope within which the screen color is cached.</summary>
        public static IDisposable BeginRender() { return new RenderScope(); }

        /// <summary>
        /// Black, white and the dark color #212830 become black on a light background and white on
        /// a dark one; any other brush is returned unchanged.
        /// </summary>
        public static System.Windows.Media.Brush GetInvertedBrushColor(this System.Windows.Media.SolidColorBrush brush)
        {
            if(brush.Color == Brushes.Black.Color ||
                brush.Color == Brushes.White.Color ||
                brush.Color == Color.FromArgb(0xFF, 0x21, 0x28, 0x30))
            {
                if(WhiteScreen)
                {
                    brush = Brushes.Black;
                }
                else
                {
                    brush = Brushes.White;
                }
            }
            return brush;
        }

        public static bool WhiteScreen
        {
            get
            {
                if(_renderDepth == 0)
                    return CheckWhiteScreen();
                return _renderWhiteScreen ??= CheckWhiteScreen();
            }
        }

        /// <summary>
        /// Counts the background as light when any channel exceeds 127; e.g. (200, 30, 30) is
        /// light.
        /// </summary>
        private static Boolean CheckWhiteScreen()
        {
            RGBColor displayColor = DisplayUtils.GetDisplayColor();
            if(displayColor.R > 127 || displayColor.G > 127 || displayColor.B > 127)
            {
                return true;
            }
            return false;
        }

        private sealed class RenderScope : IDisposable
        {
            private Boolean _disposed;
            public RenderScope()
            {
                // Scopes nest through a depth counter; the cache is cleared when the outermost
                // scope opens and when it closes, and a second Dispose of the same scope does
                // nothing.
                if(_renderDepth++ == 0)
                    _renderWhiteScreen = null;
            }
            public void Dispose()
            {
                if(_disposed) return;
                _disposed = true;
                if(--_renderDepth == 0)
                    _renderWhiteScreen = null;
            }
        }
    }
}
