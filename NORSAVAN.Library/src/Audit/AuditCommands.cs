/*
 * Exposes two Lisp functions to the host CAD application. One opens the audit window on the active
 * drawing. The other validates a six- or seven-element Lisp argument list and builds an audit
 * report from its group tuples and options. It can also insert that report into the drawing at a
 * given point, and it returns an association list. Successful and error replies both carry
 * Version, Status, ErrorCode and Created, so a Lisp caller can branch on Status.
 */
using System.Windows;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Teigha.Runtime;
using HostApp = HostMgd.ApplicationServices.Application;

namespace NORSAVAN.Library.Audit;

/// <summary>
/// Holds only static entry points, which the host finds through their LispFunction attributes.
/// </summary>
public sealed class AuditCommands
{
    /// <summary>
    /// Ignores its arguments and returns nil; the dialog is shown only when a drawing is active.
    /// </summary>
    [LispFunction("NORSAVAN_AuditDialog")]
    public static ResultBuffer? Show(ResultBuffer? arguments)
    {
        var document = HostMgd.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
        if (document is not null) Nano25.Adapters.NanoWpfInput.ShowDialog(new AuditWindow(document));
        return null;
    }

    /// <summary>Builds an audit report from Lisp arguments, optionally inserts it as a table and returns an association list.</summary>
    [LispFunction("NORSAVAN_AuditRun")]
    public static ResultBuffer Run(ResultBuffer? arguments)
    {
        try
        {
            // Expected order: 0 numeric option, 1 and 2 optional numbers (nil allowed), 3 flag, 4
            // insertion point or nil, 5 list of group tuples, 6 optional text height; any other
            // count or a non-list at index 5 yields InvalidArguments.
            var args = AuditCad.ReadList(arguments!); if (args.Count != 6 && args.Count != 7 || args[5] is not List<object> groups) return Error("InvalidArguments");
            // An explicit height must pass PositiveHeight; leaving it out keeps null, which is
            // passed on to Insert as is.
            double? height = null; if (args.Count == 7) { height = AuditCad.PositiveHeight(args[6]); if (height is null) return Error("InvalidTextHeight"); }
            var options = new AuditOptions(AuditCad.Number(args[0]), args[1]!=null?AuditCad.Number(args[1]):null, args[2]!=null?AuditCad.Number(args[2]):null, AuditCad.Flag(args[3]));
            // Each group must be a three-element tuple (name string, flag, item list); a bad tuple
            // throws ArgumentException, which the catch below turns into the InvalidGroup code,
            // while a non-list third element becomes an empty item list.
            var parsed = groups.Select(item => item is not List<object> tuple || tuple.Count != 3 || tuple[0] is not string name
                ? throw new ArgumentException("InvalidGroup") : AuditCad.ReadGroup(name.Trim(), tuple[2] as List<object> ?? [], AuditCad.Flag(tuple[1]))).ToArray();
            var report = AuditReport.Build(parsed, options); var created = ObjectId.Null;
            // With nil at index 4 the report is returned without touching the drawing, and Created
            // stays null.
            if (args[4] is not null)
            {
                // NaN or infinite coordinates are rejected before any database work.
                if (args[4] is not Point3d point || !double.IsFinite(point.X) || !double.IsFinite(point.Y) || !double.IsFinite(point.Z)) return Error("InvalidPosition");
                var document = HostApp.DocumentManager.MdiActiveDocument; if (document is null) return Error("NoDocument");
                created = AuditCad.Insert(document.Database, report, point, Vector3d.XAxis, height);
            }
            int skipped = parsed.Sum(group => group.Skipped);
            // Status is Partial when any group skipped items or report.Outside is above zero, e.g.
            // Skipped 0 and Outside 2 gives Partial; otherwise Ok.
            return AuditCad.Buffer(new object?[]{ new object[]{"Version","1.0"}, new object[]{"Status",skipped>0 || report.Outside>0?"Partial":"Ok"}, new object[]{"Headers",report.Headers}, new object[]{"Rows",report.Rows}, new object[]{"From",report.From}, new object[]{"To",report.To}, new object[]{"Outside",report.Outside}, new object[]{"Skipped",skipped}, new object?[]{"Created",created.IsNull?null:created}, new object?[]{"ErrorCode",null} });
        }
        catch (ArgumentException ex) { return Error(ex.Message); }
        catch (Teigha.Runtime.Exception ex) { return Error("CAD:" + ex.ErrorStatus); }
    }
    /// <summary>
    /// Error replies carry only four keys, with Created set to nil so callers can read it the same
    /// way in both reply shapes.
    /// </summary>
    private static ResultBuffer Error(string code) => AuditCad.Buffer(new object?[]{ new object[]{"Version","1.0"}, new object[]{"Status","Error"}, new object[]{"ErrorCode",code}, new object?[]{"Created",null} });
}
