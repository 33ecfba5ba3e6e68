/*
 * Holds the level-label dialog settings and a per-label description, and turns entities picked in
 * the drawing into serialized placement samples. Pick hands control to the CAD editor for a
 * selection. It reads each selected entity inside one read transaction through
 * LabelPlacementService.ReadSample, and passes the list to PlacementExclusions.Serialize, which
 * yields the canonical JSON kept in IgnoredSamples. A missing document, owner or window handle, a
 * cancelled or empty selection, or a CAD runtime error ends with null.
 */
using System.ComponentModel;
using Teigha.Colors;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Teigha.Runtime;
using HostApp = HostMgd.ApplicationServices.Application;
using HostInput = HostMgd.EditorInput;

namespace NORSAVAN.Library.CadUtils;

/// <summary>The complete level-label dialog contract, without any platform GUI binding.</summary>
public sealed class LevelLabelOptions
{
    public string Style { get; set; } = "";
    public bool Callout { get; set; }
    public string Layer { get; set; } = "";
    public bool Split { get; set; }
    public double Height { get; set; }
    public double Frame { get; set; }
    public double NominalOffset { get; set; }
    /// <summary>
    /// Starts as an empty JSON array, which PlacementExclusions.Parse reads as no samples.
    /// </summary>
    public string IgnoredSamples { get; set; } = "[]";
}

public sealed class LevelLabelSpec
{
    public Point3d BasePoint { get; }
    public double Direction { get; }
    public string Contents { get; }
    /// <summary>
    /// 256 is the ACI value that means ByLayer.
    /// </summary>
    public short ColorIndex { get; set; } = 256;
    public Point3d? ProjectBase { get; set; }
    public double? Frame { get; set; }
    public double? NominalOffset { get; set; }
    public double MaskScale { get; set; } = 1.2;
    public bool UseMaskClearance { get; set; } = true;

    public LevelLabelSpec(Point3d basePoint, double direction, string contents)
    { BasePoint = basePoint; Direction = direction; Contents = contents; }
}

/// <summary>Builds normalized whole-geometry samples with CAD-native disposal.</summary>
public static class PlacementSampleProvider
{
    /// <summary>
    /// Mirrors the document check that Pick makes first.
    /// </summary>
    public static bool CanPick => DataProvider.Document is not null;

    /// <summary>Captures the selected entities as placement samples.</summary>
    public static string? Pick(System.Windows.Window? owner)
    {
        var document = DataProvider.Document;
        if (document is null || owner is null) return null;
        // A WPF window whose native handle has not been created yet cannot own the editor
        // interaction, so the pick is abandoned.
        var ownerHandle = new System.Windows.Interop.WindowInteropHelper(owner).Handle;
        if (ownerHandle == IntPtr.Zero) return null;
        try
        {
            // The returned object is disposed when the try block ends, after the selection and
            // reading are finished.
            using var _ = NORSAVAN.Library.Nano25.Adapters.NanoWpfInput.Start(document.Editor, owner);
            // The prompt itself rejects objects from outside the current space.
            var selection = document.Editor.GetSelection(new HostInput.PromptSelectionOptions
            {
                MessageForAdding = "\nВыберите образцы объектов, которые можно перекрывать подписями: ",
                RejectObjectsFromNonCurrentSpace = true
            });
            if (selection.Status != HostInput.PromptStatus.OK || selection.Value.Count == 0) return null;
            using var transaction = document.Database.TransactionManager.StartTransaction();
            var samples = new List<Placement.PlacementSample>();
            // Non-entity objects are skipped; Serialize later drops duplicates, matching only on
            // type, layer, color and block.
            foreach (var id in selection.Value.GetObjectIds())
                if (transaction.GetObject(id, OpenMode.ForRead) is Entity entity) samples.Add(LabelPlacementService.ReadSample(entity, transaction));
            return Placement.PlacementExclusions.Serialize(samples);
        }
        catch (Teigha.Runtime.Exception x)
        {
            // Only CAD runtime exceptions are reported on the command line; any other exception
            // propagates to the caller.
            document.Editor.WriteMessage("\nНе удалось выбрать образцы: {0}", x.Message);
            return null;
        }
    }
}
