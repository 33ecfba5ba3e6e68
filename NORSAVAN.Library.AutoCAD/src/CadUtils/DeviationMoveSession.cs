/*
 * Moves a linked group of deviation blocks, and optionally a leader line, inside one transaction
 * that stays open from construction until Commit or Dispose. Database undo recording must be on,
 * or the constructor throws. Callers create the session, call Preview any number of times, then
 * call Commit to keep the last preview or Dispose to abort it. Every preview edits the same opened
 * blocks and layout snapshots. Commit writes the assembly links back before the transaction
 * commits. After Commit or Dispose, Preview and Commit throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace NORSAVAN.Library.CadUtils
{
    internal sealed class DeviationMoveSession : MoveSession
    {
        private readonly Database database;
        private readonly Transaction transaction;
        private readonly DeviationAssembly assembly;
        private readonly BlockReference[] blocks;
        /// <summary>
        /// Caches arrow-row data per block definition name, matched case-insensitively, so a
        /// definition is read only once per session.
        /// </summary>
        private readonly Dictionary<string, VerticalArrowRows> rowsByName =
            new Dictionary<string, VerticalArrowRows>(StringComparer.OrdinalIgnoreCase);
        private readonly BlockVariantService.MoveLayoutSnapshot[] layouts;
        private readonly bool verticalPair;
        private Line leader;
        /// <summary>
        /// Holds the leader's visibility as found in the drawing, or true once this session creates
        /// the leader; previews never show a leader that started hidden.
        /// </summary>
        private bool leaderVisible;
        /// <summary>
        /// Records whether the latest preview wanted a leader; Commit uses it to decide whether to
        /// keep or erase the line.
        /// </summary>
        private bool leaderNeeded;
        private bool finished;

        internal Point3d Anchor => assembly.Anchor;
        internal ObjectId[] BlockIds => assembly.Blocks;

        internal DeviationMoveSession(Database database, ObjectId selected)
        {
            this.database = database;
            if (!database.UndoRecording) throw new ArgumentException("UndoRecordingRequired");
            transaction = database.TransactionManager.StartTransaction();
            try
            {
                assembly = DeviationMoveService.ReadLinks(selected, database, transaction)
                    ?? throw new ArgumentException("MoveLinksRequired");
                // The selected block always comes first, followed by the other assembly blocks in
                // assembly order, so in Preview firstName applies to the selected block.
                blocks = new[] { selected }.Concat(assembly.Blocks.Where(id => id != selected))
                    .Select(id => (BlockReference)transaction.GetObject(id, OpenMode.ForWrite)).ToArray();
                verticalPair = DeviationMoveService.IsVerticalPair(blocks);
                layouts = blocks.Select(block => BlockVariantService.CaptureForMove(
                    block, database, transaction, verticalPair)).ToArray();
                if (!assembly.Leader.IsNull)
                {
                    leader = (Line)transaction.GetObject(assembly.Leader, OpenMode.ForWrite);
                    leaderVisible = leader.Visible;
                }
            }
            catch { transaction.Dispose(); throw; }
        }

        internal override void Preview(Point3d point, string firstName, string secondName, bool needsLeader)
        {
            if (finished) throw new InvalidOperationException("MoveSessionClosed");
            string[] names = { firstName, secondName };
            for (int i = 0; i < blocks.Length; i++)
            {
                // The home position is looked up by the block's index in assembly.Blocks, not by
                // its index in the reordered blocks array.
                Point3d home = DeviationMoveService.HomePosition(assembly,
                    Array.IndexOf(assembly.Blocks, blocks[i].ObjectId), blocks[i], names[i]);
                // A point within 1e-9 of Anchor puts the block back home. A lone block without a
                // leader keeps its offset from the anchor: with home (10,5), anchor (0,0) and
                // point (100,100), the target is (110,105). Any other case uses the point itself.
                Point3d target = point.DistanceTo(Anchor) <= 1e-9 ? home
                    : !needsLeader && blocks.Length == 1 ? point + (home - Anchor) : point;
                Func<string, Matrix3d, Point3d> placement = null;
                if (verticalPair)
                {
                    // With a leader, each block in a vertical pair is placed relative to the other
                    // block, index 1 - i.
                    if (needsLeader) placement = VerticalPlacement(point, names[i], 1 - i, names[1 - i]);
                    else if (layouts[i].Annotated) placement = (context, transform) => target;
                }
                BlockVariantService.MoveForPreview(
                    blocks[i], names[i], target, layouts[i], database, transaction, placement);
            }
            leaderNeeded = needsLeader;
            // The leader is created the first time a preview needs it, in the selected block's
            // owner space and with that block's properties.
            if (needsLeader && leader == null)
            {
                leader = new Line(Anchor, point);
                leader.SetPropertiesFrom(blocks[0]);
                ((BlockTableRecord)transaction.GetObject(blocks[0].OwnerId, OpenMode.ForWrite)).AppendEntity(leader);
                transaction.AddNewlyCreatedDBObject(leader, true);
                leaderVisible = true;
            }
            if (leader != null)
            {
                leader.StartPoint = Anchor;
                leader.EndPoint = point;
                // An unneeded leader is hidden rather than erased, so a later preview can show it
                // again.
                leader.Visible = needsLeader && leaderVisible;
                leader.RecordGraphicsModified(true);
            }
        }

        /// <summary>
        /// Returns a function that maps a context name and transform to an insertion point. It uses
        /// the peer block's transform captured for that context, or the peer's block transform when
        /// none was captured.
        /// </summary>
        private Func<string, Matrix3d, Point3d> VerticalPlacement(Point3d end, string name, int peerIndex, string peerName)
        {
            if (!rowsByName.TryGetValue(name, out VerticalArrowRows rows))
            {
                var table = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
                if (!table.Has(name)) throw new ArgumentException("MissingBlockDefinition");
                var definition = (BlockTableRecord)transaction.GetObject(table[name], OpenMode.ForRead);
                rows = VerticalArrowRows.Read(definition, transaction);
                rowsByName.Add(name, rows);
            }
            int peerSide = DeviationMoveService.Side(peerName);
            var peerTransform = blocks[peerIndex].BlockTransform;
            var peerContexts = layouts[peerIndex].Contexts;
            return (context, transform) => rows.InsertionAt(end, transform,
                peerContexts.TryGetValue(context, out var contextLayout) ? contextLayout.Transform : peerTransform,
                peerSide);
        }

        internal override void Commit()
        {
            if (finished) throw new InvalidOperationException("MoveSessionClosed");
            // A leader that the last preview did not need is erased. The assembly then stores the
            // leader's id, or null.
            if (leader != null && !leaderNeeded) leader.Erase();
            assembly.Leader = leader != null && leaderNeeded ? leader.ObjectId : ObjectId.Null;
            DeviationMoveService.WriteLinks(assembly, transaction);
            transaction.Commit();
            finished = true;
        }

        public override void Dispose()
        {
            // Dispose may follow Commit; it aborts only uncommitted work and always disposes the
            // transaction.
            try { if (!finished) transaction.Abort(); }
            finally { transaction.Dispose(); finished = true; }
        }
    }
}
