/*
 * Lets the user pick drawing objects that labels may overlap and returns them as one serialized
 * string. Each picked entity becomes a sample through LabelPlacementService.ReadSample, and the
 * list is then serialized with PlacementExclusions.Serialize. Any failure or cancel yields null.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Interop;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using NORSAVAN.Library.CadUtils.Placement;

namespace NORSAVAN.Library.CadUtils
{
    /// <summary>
    /// Выбор в чертеже образцов объектов, которые можно перекрывать подписями.
    /// </summary>
    public static class PlacementSampleProvider
    {
        /// <summary>
        /// Mirrors Pick's first check: picking needs a current document.
        /// </summary>
        public static bool CanPick => DataProvider.Document != null;

        public static string Pick(Window owner)
        {
            Document doc = DataProvider.Document;
            if (doc == null || owner == null) return null;
            var windowHandle = new WindowInteropHelper(owner).Handle;
            // A window that has no native handle yet cannot hand control to the editor, so the
            // pick ends with null.
            if (windowHandle == System.IntPtr.Zero) return null;
            try
            {
                using (doc.Editor.StartUserInteraction(windowHandle))
                {
                    var opts = new PromptSelectionOptions
                    {
                        MessageForAdding = "\nВыберите образцы объектов, которые можно перекрывать подписями: ",
                        RejectObjectsFromNonCurrentSpace = true
                    };
                    PromptSelectionResult result = doc.Editor.GetSelection(opts);
                    // A cancelled prompt or an empty selection returns null rather than an empty
                    // serialized list.
                    if (result.Status != PromptStatus.OK || result.Value.Count == 0)
                        return null;
                    // The transaction only reads objects, so it ends without Commit.
                    using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                    {
                        var samples = new List<PlacementSample>();
                        foreach (ObjectId id in result.Value.GetObjectIds())
                        {
                            // Selected objects that are not entities are skipped.
                            if (tr.GetObject(id, OpenMode.ForRead) is Entity entity)
                                samples.Add(LabelPlacementService.ReadSample(entity, tr));
                        }
                        return PlacementExclusions.Serialize(samples);
                    }
                }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                // AutoCAD errors are reported on the command line, and the caller gets null as
                // with a cancel.
                doc.Editor.WriteMessage("\nНе удалось выбрать образцы: {0}", ex.Message);
                return null;
            }
        }
    }
}
