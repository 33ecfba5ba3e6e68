/*
 * Converts AutoCAD Color Index values to RGB previews and wraps the nanoCAD colour dialog;
 * GetColor passes the dialog's choice through GetIndexedPreview, so both share one preview rule.
 */
using System;
using HostMgd.Windows;
using NORSAVAN.Common.Media;

namespace NORSAVAN.Library.CadUtils
{
    public static class ColorProvider
    {
        public static RGBColor GetIndexedPreview(int index, RGBColor fallback = null)
        {
            // ACI 7 switches between white and black with the background, so the preview pins it
            // to black.
            if (index == 7)
                return new RGBColor(0, 0, 0);
            // 0 (ByBlock), 256 (ByLayer) and out-of-range indexes have no single colour and use
            // the fallback, or black.
            if (index <= 0 || index >= 256)
                return fallback ?? new RGBColor(0, 0, 0);
            using (var color = Teigha.Colors.Color.FromColorIndex(Teigha.Colors.ColorMethod.ByAci, (short)index))
            {
                var drawingColor = color.ColorValue;
                return new RGBColor(drawingColor.R, drawingColor.G, drawingColor.B);
            }
        }
        // Показ стандартного диалога выбора цвета nanoCAD. Возвращается
        // индекс ACI и его приблизительное RGB-представление.
        public static Tuple<int, RGBColor> GetColor(int currentIndex, RGBColor currentRgb)
        {
            // 256 opens the dialog on ByLayer, 0 on ByBlock, anything else as a plain ACI index.
            var method = currentIndex == 256
                ? Teigha.Colors.ColorMethod.ByLayer
                : (currentIndex == 0
                    ? Teigha.Colors.ColorMethod.ByBlock
                    : Teigha.Colors.ColorMethod.ByAci);

            var colorWindow = new ColorDialog();
            colorWindow.Color = Teigha.Colors.Color.FromColorIndex(method,
                                                                             (short)currentIndex);

            if (colorWindow.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                var drawingColor = colorWindow.Color.ColorValue;
                var rgb = new RGBColor(drawingColor.R, drawingColor.G, drawingColor.B);
                // The dialog's RGB is the fallback, so a ByBlock or ByLayer choice keeps the
                // colour value the dialog reports.
                return new Tuple<int, RGBColor>(colorWindow.Color.ColorIndex, GetIndexedPreview(colorWindow.Color.ColorIndex, rgb));
            }

            return new Tuple<int, RGBColor>(currentIndex, currentRgb);
        }
    }
}
