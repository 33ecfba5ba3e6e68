/*
 * Shows the dimension dialog modally after a subscription check, builds its view model from the
 * LISP arguments, and returns the outcome to LISP as a single list buffer.
 */
using System.Windows;
using System.Windows.Interop;

using Autodesk.AutoCAD.ApplicationServices;

using Autofac;

using NORSAVAN.Library.CadUtils;
using NORSAVAN.Library.ViewModels.Dimension;
using NORSAVAN.Library.Views.Dimension;

namespace NORSAVAN.Library.LispFunctions
{
    public sealed class DimensionActualDialogFunctions
    {
        [Autodesk.AutoCAD.Runtime.LispFunction("NORSAVAN_DialDimAddActual")]
        public Autodesk.AutoCAD.DatabaseServices.ResultBuffer Show(
            Autodesk.AutoCAD.DatabaseServices.ResultBuffer arguments)
        {
            // Without access nothing is shown and LISP receives nil.
            if (!SubscriptionFunctions.EnsureAccess("3578").Allowed)
                return null;
            var view = new DimensionActualViewModel(
                DimensionActualBuffer.Read(arguments),
                index => ColorProvider.GetIndexedPreview(index, null),
                ColorProvider.GetColor);
            // The canvas copies the current display background colour and grid setting.
            var display = new DisplayUtils();
            view.CanvasBackgroundColor = display.Color;
            view.IsCanvasBorderVisible = display.IsEnableGrid;
            var window = new DimensionActualWindow { DataContext = view };
            // The AutoCAD main window is set as the owner of this modal dialog.
            new WindowInteropHelper(window).Owner = Autodesk.AutoCAD.ApplicationServices.Application.MainWindow.Handle;
            bool accepted = window.ShowDialog() == true;
            // A cancelled dialog with no saved state returns nil; otherwise three pairs follow:
            // Apply as 1 or 0, State built only when accepted, and SavedState as the view model
            // holds it.
            if (!accepted && view.SavedState == null) return null;
            return DimensionActualBuffer.Write(new System.Collections.Generic.List<object>
            {
                new System.Collections.Generic.List<object> { "Apply", accepted ? 1 : 0 },
                new System.Collections.Generic.List<object> { "State", accepted ? view.CreateState() : null },
                new System.Collections.Generic.List<object> { "SavedState", view.SavedState }
            });
        }
    }
}
