/*
 * Lets a WPF window ask the user to pick two points in the drawing and returns their planar
 * distance, or null when picking is not possible or is cancelled.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using HostMgd.ApplicationServices;
using HostMgd.EditorInput;
using Teigha.Geometry;
using NORSAVAN.Library.Nano25.Adapters;
using NORSAVAN.Common.Media;

namespace NORSAVAN.Library.CadUtils;

public static class DistanceProvider
{
    public static Boolean CanPick => DataProvider.Document != null;

    public static Double? PickPlanDistance(Window owner)
    {
        Document document = DataProvider.Document;
        if (document == null || owner == null)
            return null;
        // A window whose native handle has not been created yields null.
        IntPtr handle = new WindowInteropHelper(owner).Handle;
        if (handle == IntPtr.Zero)
            return null;
        Editor editor = document.Editor;
        try
        {
            using (NanoWpfInput.Start(editor, owner))
            {
                PromptPointResult first = editor.GetPoint(
                    new PromptPointOptions("\nПервая точка отступа: "));
                if (first.Status != PromptStatus.OK)
                    return null;
                // Picked points come in UCS and are converted to WCS; the base point is converted
                // back to UCS because the prompt's BasePoint is given in UCS.
                var start = first.Value.TransformBy(editor.CurrentUserCoordinateSystem);
                Point3d basePoint = start.TransformBy(
                    editor.CurrentUserCoordinateSystem.Inverse());
                PromptPointResult second = editor.GetPoint(new PromptPointOptions(
                    "\nВторая точка отступа: ") { UseBasePoint = true, BasePoint = basePoint });
                if (second.Status != PromptStatus.OK)
                    return null;
                var finish = second.Value.TransformBy(editor.CurrentUserCoordinateSystem);
                Double dx = Math.Abs(finish.X - start.X);
                Double dy = Math.Abs(finish.Y - start.Y);
                // Distance uses only X and Y, scaled by the larger difference; e.g. dx 3 and dy 4
                // give 4 × sqrt(0.5625 + 1) = 5.
                Double high = Math.Max(dx, dy);
                Double value = high == 0 ? 0 : high * Math.Sqrt(
                    dx / high * (dx / high) + dy / high * (dy / high));
                return !double.IsNaN(value) && !double.IsInfinity(value) ? value : null;
            }
        }
        catch (Teigha.Runtime.Exception exception)
        {
            editor.WriteMessage("\nНе удалось выбрать расстояние: {0}",
                exception.Message);
            return null;
        }
    }
}
