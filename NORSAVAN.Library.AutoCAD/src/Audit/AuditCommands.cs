/*
 * Exposes two AutoCAD Lisp functions. One opens a modal audit window for the active document. The
 * other reads a Lisp argument list into options and groups, builds a report, optionally inserts it
 * into the drawing, and returns a keyed result buffer. ArgumentException messages and AutoCAD
 * runtime error statuses become error-code buffers instead of escaping to Lisp.
 */
using System;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
namespace NORSAVAN.Library.Audit;

/// <summary>Lisp commands for AutoCAD audit windows and insertion.</summary>
public sealed class AuditCommands
{
    /// <summary>
    /// Always returns nil to Lisp; with no active document nothing is shown.
    /// </summary>
    [LispFunction("NORSAVAN_AuditDialog")]
    public static ResultBuffer? Show(ResultBuffer? arguments)
    {
        Document? document = Application.DocumentManager.MdiActiveDocument;
        if (document != null)
        {
            Application.ShowModalWindow(new AuditWindow(document));
        }
        return null;
    }

    [LispFunction("NORSAVAN_AuditRun")]
    public static ResultBuffer Run(ResultBuffer? arguments)
    {
        try
        {
            var values = AuditCad.ReadList(arguments);
            // Six or seven values are expected, and index 5 must be the group list; for example, a
            // five-item list returns InvalidArguments.
            if (values.Count is not (6 or 7) ||
                values[5] is not System.Collections.Generic.List<object> groups)
            {
                return Error("InvalidArguments");
            }
            double? height = null;
            if (values.Count == 7)
            {
                // A seventh value is used as text height, and a null result from PositiveHeight is
                // reported as InvalidTextHeight; with six values the height stays null for Insert.
                height = AuditCad.PositiveHeight(values[6]);
                if (height == null)
                {
                    return Error("InvalidTextHeight");
                }
            }
            // Index 0 is always converted; indices 1 and 2 may be nil and then stay null in the
            // options, and index 3 is read as a flag.
            AuditOptions options = new(AuditCad.Number(values[0]),
                values[1] == null ? null : AuditCad.Number(values[1]),
                values[2] == null ? null : AuditCad.Number(values[2]), AuditCad.Flag(values[3]));
            // Each entry must be a three-item list beginning with a string name, or the thrown
            // ArgumentException aborts the whole call and becomes error code InvalidGroup; a
            // non-list third item is treated as an empty list.
            AuditGroup[] all = groups.Select(item =>
                item is not System.Collections.Generic.List<object> entry || entry.Count != 3 ||
                entry[0] is not string name
                    ? throw new ArgumentException("InvalidGroup")
                    : AuditCad.ReadGroup(name.Trim(),
                        entry[2] as System.Collections.Generic.List<object> ?? new(),
                        AuditCad.Flag(entry[1]))).ToArray();
            AuditReport report = AuditReport.Build(all, options);
            ObjectId created = ObjectId.Null;
            // A nil position skips insertion, so Created is returned as nil; any value other than
            // a point with finite X, Y and Z gives InvalidPosition.
            if (values[4] != null)
            {
                if (values[4] is not Point3d point || !FrameworkCompat.IsFinite(point.X) ||
                    !FrameworkCompat.IsFinite(point.Y) || !FrameworkCompat.IsFinite(point.Z))
                {
                    return Error("InvalidPosition");
                }
                Document document = Application.DocumentManager.MdiActiveDocument;
                if (document == null)
                {
                    return Error("NoDocument");
                }
                // The returned object id becomes the Created entry of the result.
                created = AuditCad.Insert(document.Database, report, point, Vector3d.XAxis, height);
            }
            // Status is Partial when any group skipped items or the report counts anything
            // outside; for example, Skipped 2 with Outside 0 still gives Partial.
            int skipped = all.Sum(group => group.Skipped);
            return AuditCad.Buffer(new object[]
            {
                new object[] { "Version", "1.0" },
                new object[] { "Status", skipped > 0 || report.Outside > 0 ? "Partial" : "Ok" },
                new object[] { "Headers", report.Headers }, new object[] { "Rows", report.Rows },
                new object[] { "From", report.From }, new object[] { "To", report.To },
                new object[] { "Outside", report.Outside }, new object[] { "Skipped", skipped },
                new object[] { "Created", created.IsNull ? null : (object)created }, new object[] { "ErrorCode", null }
            });
        }
        catch (ArgumentException error) { return Error(error.Message); }
        catch (Autodesk.AutoCAD.Runtime.Exception error) { return Error("CAD:" + error.ErrorStatus); }
    }

    /// <summary>
    /// Error buffers carry only Version, Status, ErrorCode and Created, so callers cannot expect
    /// Headers or Rows on failure.
    /// </summary>
    private static ResultBuffer Error(string code) => AuditCad.Buffer(new object[]
    {
        new object[] { "Version", "1.0" }, new object[] { "Status", "Error" },
        new object[] { "ErrorCode", code }, new object[] { "Created", null }
    });
}
