/*
 * Lets a user drag the text of a single-line point callout while its arrowhead slides along the
 * straight line from a stored pivot toward the leader's end. StoreOrigin saves the pivot in the
 * leader's XData as an offset from the current arrowhead. The constructor opens a transaction,
 * checks the leader's shape, and rebuilds the pivot from that offset. Preview can be called any
 * number of times, and each call works from the positions captured at construction. Commit
 * rewrites the offset against the new arrowhead and commits, and Dispose ends the transaction, so
 * an uncommitted session leaves the drawing unchanged.
 */
using System;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using NORSAVAN.Library.CadUtils.Placement;

namespace NORSAVAN.Library.CadUtils
{
    public static partial class LabelPlacementService
    {
        // Moves a point callout's text while keeping its arrowhead on the
        // radial line from the stored origin.
        internal sealed class PointCalloutMove : MoveSession
        {
            /// <summary>
            /// Registered application name for the pivot XData; StoreOrigin adds it to the
            /// RegAppTable the first time it is needed.
            /// </summary>
            private const string App = "NORSAVAN_PointCallout";
            private readonly Transaction transaction;
            private readonly MLeader leader;
            /// <summary>
            /// Cluster and line indexes of the leader's only line, as returned by DirectLine.
            /// </summary>
            private readonly int cluster;
            private readonly int line;
            /// <summary>
            /// Captured once, so every Preview places the text relative to the starting state
            /// instead of adding up earlier previews.
            /// </summary>
            private readonly Point3d origin, initialHead, initialText;
            /// <summary>
            /// Set only when the line has exactly two vertices; a one-vertex line ends at the
            /// dogleg connection point instead.
            /// </summary>
            private readonly Point3d? initialTail;

            /// <summary>
            /// Requires exactly one cluster holding exactly one line with one or two vertices, and
            /// throws LeaderTopologyChanged otherwise; returns the line index and outputs the
            /// cluster index.
            /// </summary>
            private static int DirectLine(MLeader entity, out int clusterId)
            {
                var clusters = entity.GetLeaderIndexes().Cast<int>().ToArray();
                if (clusters.Length != 1) throw new ArgumentException("LeaderTopologyChanged");
                clusterId = clusters[0];
                var lines = entity.GetLeaderLineIndexes(clusterId).Cast<int>().ToArray();
                if (lines.Length != 1 || entity.VerticesCount(lines[0]) < 1 || entity.VerticesCount(lines[0]) > 2)
                    throw new ArgumentException("LeaderTopologyChanged");
                return lines[0];
            }

            internal static bool HasOrigin(MLeader entity)
            {
                // Only checks that XData exists under the name; the constructor validates its
                // layout.
                using (var d = entity.GetXDataForApplication(App)) return d != null;
            }

            internal static void StoreOrigin(MLeader entity, Point3d pivot, Transaction tr)
            {
                var regapps = (RegAppTable)tr.GetObject(entity.Database.RegAppTableId, OpenMode.ForRead);
                if (!regapps.Has(App))
                {
                    // A name must be in the RegAppTable before XData can be stored under it.
                    regapps.UpgradeOpen();
                    var app = new RegAppTableRecord { Name = App };
                    regapps.Add(app);
                    tr.AddNewlyCreatedDBObject(app, true);
                }
                var headIndex = DirectLine(entity, out _);
                var initialHead = entity.GetFirstVertex(headIndex);
                // Stores the pivot relative to the arrowhead, encoded as a point: pivot (10,5,0)
                // with head (7,1,0) is saved as (3,4,0).
                var value = Point3d.Origin + (pivot - initialHead);
                // Group code 1001 carries the application name and 1012 carries the 3D offset;
                // assigning XData replaces what was stored before under this name.
                using (var data = new ResultBuffer(new TypedValue(1001, App), new TypedValue(1012, value))) entity.XData = data;
            }

            internal PointCalloutMove(Database database, ObjectId id)
            {
                // The session owns this transaction; if any later step throws, the catch disposes
                // it before rethrowing.
                transaction = database.TransactionManager.StartTransaction();
                try
                {
                    leader = (MLeader)transaction.GetObject(id, OpenMode.ForWrite);
                    line = DirectLine(leader, out cluster);
                    initialHead = leader.GetFirstVertex(line);
                    initialText = leader.TextLocation;
                    if (leader.VerticesCount(line) == 2) initialTail = leader.GetLastVertex(line);
                    using (var xdata = leader.GetXDataForApplication(App))
                    {
                        var values = xdata == null ? null : xdata.AsArray();
                        // Accepts only the pair [name, 1012 value]; any other layout is treated as
                        // a callout without a stored pivot.
                        if (values == null || values.Length != 2 || values[1].TypeCode != 1012) throw new ArgumentException("Unlinked");
                        // Reverses StoreOrigin: head (7,1,0) plus stored (3,4,0) gives the pivot
                        // (10,5,0). A Vector3d value is accepted the same way.
                        if (values[1].Value is Point3d) origin = initialHead + ((Point3d)values[1].Value - Point3d.Origin);
                        else if (values[1].Value is Vector3d) origin = initialHead + (Vector3d)values[1].Value;
                        else throw new ArgumentException("Unlinked");
                    }
                }
                catch { transaction.Dispose(); throw; }
            }

            internal override void Preview(Point3d point, string firstName, string secondName, bool needsLeader)
            {
                // Keeps the text's original elevation and ignores the cursor's Z.
                var text = new Point3d(point.X, point.Y, initialText.Z);
                // Moves the text by its distance from where it is now, so repeated previews end at
                // the absolute cursor position.
                leader.MoveMLeader(text - leader.TextLocation, MoveType.MoveAllExceptArrowHeaderPoints);
                Point3d end;
                if (initialTail.HasValue)
                {
                    // A two-vertex line's end moves by the same total shift as the text, measured
                    // from the initial state.
                    end = initialTail.Value + (text - initialText);
                    leader.SetLastVertex(line, end);
                }
                else end = leader.ConnectionPoint(-leader.GetDogleg(cluster));
                var radial = LabelPlacementSearch.RadialHead(XY(origin), XY(initialHead), XY(end));
                // When the text is back at its start (within 1e-10), the original arrowhead is
                // restored exactly; otherwise RadialHead puts it on the pivot's radial line at its
                // original Z.
                leader.SetFirstVertex(line, text.DistanceTo(initialText) < 1e-10 ? initialHead : new Point3d(radial.X, radial.Y, initialHead.Z));
                ((Entity)leader).RecordGraphicsModified(true);
            }

            internal override void Commit()
            {
                // Re-stores the pivot relative to the moved arrowhead, so a later session recovers
                // the same pivot.
                StoreOrigin(leader, origin, transaction);
                transaction.Commit();
            }

            public override void Dispose() => transaction.Dispose();
        }
    }
}
