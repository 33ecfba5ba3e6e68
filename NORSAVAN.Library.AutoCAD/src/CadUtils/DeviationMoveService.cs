/*
 * Links one or two deviation block references, and optionally a leader line, into a movable
 * assembly that is stored on every member. Create checks blocks that are not yet linked and
 * records their current positions and sides as homes. WriteLinks stores a version 2 Xrecord under
 * LinkKey in each member's extension dictionary, plus GeometryApp xdata holding the anchor and
 * homes. ReadLinks loads the record from a selected block and requires the other blocks and the
 * leader to carry an identical copy. It then runs Validate, which checks that the blocks sit at
 * their homes, coincide, or hang from the leader's end point. Failures are ArgumentExceptions
 * whose message is a short code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace NORSAVAN.Library.CadUtils
{
    internal static class DeviationMoveService
    {
        /// <summary>
        /// Key in each member's extension dictionary that holds the link Xrecord; ReadRecord also
        /// uses its presence to decide whether an entity is linked at all.
        /// </summary>
        internal const string LinkKey = "NorsaVan_Move";
        /// <summary>
        /// Registered application name for the xdata copy of the anchor and homes; WriteLinks adds
        /// it to the RegAppTable when missing, since xdata can only be attached under a registered
        /// name.
        /// </summary>
        internal const string GeometryApp = "NORSAVAN_MOVE_GEOMETRY";
        /// <summary>
        /// Distance in drawing units within which Validate treats two points as the same place;
        /// ReadLinks uses a far tighter 1e-8 when comparing copies of the stored record.
        /// </summary>
        internal const double PositionTolerance = 0.001;

        internal static bool SupportedName(string name)
        {
            return DeviationBlockNames.IsVariant(name);
        }

        /// <summary>
        /// Opens a top-level, non-dynamic block reference with a supported name and throws
        /// otherwise; Validate, Create and version 1 records all go through it, so each of them
        /// rejects a member that was erased or renamed to an unsupported variant.
        /// </summary>
        internal static Autodesk.AutoCAD.DatabaseServices.BlockReference ReadBlock(
            Autodesk.AutoCAD.DatabaseServices.ObjectId id, Autodesk.AutoCAD.DatabaseServices.Database database, Autodesk.AutoCAD.DatabaseServices.Transaction transaction)
        {
            if (id.IsNull || !id.IsValid || id.IsErased || id.Database != database)
                throw new ArgumentException("InvalidBlockReference");
            var block = transaction.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead)
                as Autodesk.AutoCAD.DatabaseServices.BlockReference;
            if (block == null || block.IsDynamicBlock || !SupportedName(block.Name))
                throw new ArgumentException("UnsupportedBlockReference");
            // An owner that is not a layout is a block definition, so this rejects references
            // nested inside another block.
            if (!((Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)transaction.GetObject(
                block.OwnerId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead)).IsLayout)
                throw new ArgumentException("NestedBlockReference");
            return block;
        }

        /// <summary>
        /// Returns null when the selected block carries no link record, so unlinked blocks can be
        /// told apart from broken links, which throw.
        /// </summary>
        internal static DeviationAssembly ReadLinks(
            Autodesk.AutoCAD.DatabaseServices.ObjectId selected,
            Autodesk.AutoCAD.DatabaseServices.Database database,
            Autodesk.AutoCAD.DatabaseServices.Transaction transaction)
        {
            var record = ReadRecord(ReadBlock(selected, database, transaction), transaction);
            if (record == null) return null;
            // A record that does not list the block it was read from has ended up on an entity
            // outside the assembly.
            if (!record.Blocks.Contains(selected)) throw new ArgumentException("BrokenMoveLinks");

            var ids = record.Blocks.Concat(record.Leader.IsNull
                ? Array.Empty<Autodesk.AutoCAD.DatabaseServices.ObjectId>()
                : new[] { record.Leader }).ToArray();
            // The leader must not also appear among the blocks, and no block may be listed twice.
            if (ids.Distinct().Count() != ids.Length)
                throw new ArgumentException("BrokenMoveLinks");
            foreach (var id in ids)
            {
                if (id.IsNull || !id.IsValid || id.IsErased || id.Database != database)
                    throw new ArgumentException("BrokenMoveLinks");
                Autodesk.AutoCAD.DatabaseServices.Entity entity = transaction.GetObject(
                    id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead)
                    as Autodesk.AutoCAD.DatabaseServices.Entity;
                // The leader and each listed block must carry the same record, with points equal
                // within 1e-8; because version 2 points come from each entity's own xdata, moving
                // one member by itself makes its copy differ.
                var other = entity == null ? null : ReadRecord(entity, transaction);
                if (other == null
                    || !record.Blocks.SequenceEqual(other.Blocks)
                    || other.Leader != record.Leader
                    || other.Anchor.DistanceTo(record.Anchor) > 0.00000001
                    || !record.HomePositions.Zip(other.HomePositions,
                        (a, b) => a.DistanceTo(b) <= 0.00000001).All(same => same)
                    || !record.HomeSides.AsSpan().SequenceEqual(other.HomeSides))
                    throw new ArgumentException("BrokenMoveLinks");
            }
            Validate(record, database, transaction);
            return record;
        }

        /// <summary>
        /// Builds an in-memory assembly from one or two blocks, with second null for a single
        /// block; nothing is written and no leader is set, so the current positions and name sides
        /// become the homes and Validate passes through its at-home case.
        /// </summary>
        internal static DeviationAssembly Create(
            Autodesk.AutoCAD.DatabaseServices.ObjectId first,
            Autodesk.AutoCAD.DatabaseServices.ObjectId second,
            Point3d anchor,
            Autodesk.AutoCAD.DatabaseServices.Database database,
            Autodesk.AutoCAD.DatabaseServices.Transaction transaction)
        {
            var record = new DeviationAssembly
            {
                Blocks = second.IsNull ? new[] { first } : new[] { first, second },
                Anchor = anchor
            };
            foreach (var id in record.Blocks)
            {
                if (id.IsNull || !id.IsValid || id.IsErased || id.Database != database)
                    throw new ArgumentException("InvalidMoveMember");
                var entity = transaction.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead)
                    as Autodesk.AutoCAD.DatabaseServices.Entity;
                // A member that already carries a link record belongs to another assembly and
                // cannot be linked twice.
                if (entity == null || ReadRecord(entity, transaction) != null)
                    throw new ArgumentException("MoveMemberAlreadyLinked");
            }
            record.HomePositions = record.Blocks.Select(id => ReadBlock(id, database, transaction).Position).ToArray();
            record.HomeSides = record.Blocks.Select(id => Side(ReadBlock(id, database, transaction).Name)).ToArray();
            Validate(record, database, transaction);
            return record;
        }

        /// <summary>
        /// Throws unless the assembly has one or two distinct members sharing an owner and they are
        /// either at their homes or coincident without a leader, or attached to a leader whose
        /// start is on the anchor.
        /// </summary>
        private static void Validate(DeviationAssembly record, Autodesk.AutoCAD.DatabaseServices.Database database,
            Autodesk.AutoCAD.DatabaseServices.Transaction transaction)
        {
            if (record.Blocks.Length < 1 || record.Blocks.Length > 2
                || record.Blocks.Distinct().Count() != record.Blocks.Length)
                throw new ArgumentException("InvalidMoveMembers");
            var blocks = record.Blocks.Select(id => ReadBlock(id, database, transaction)).ToArray();
            var first = blocks[0];
            if (record.HomePositions.Length != blocks.Length || record.HomeSides.Length != blocks.Length)
                throw new ArgumentException("BrokenMoveLinks");
            if (blocks.Any(block => block.OwnerId != first.OwnerId))
                throw new ArgumentException("InvalidMoveOwner");

            // A block whose name now gives a different side from its stored one is compared with
            // its mirrored home from HomePosition.
            bool atHomes = blocks.Select((block, i) => block.Position.DistanceTo(HomePosition(record, i, block, block.Name)) <= PositionTolerance).All(v => v);
            // With one block this is always true, so a single block without a leader always
            // passes.
            bool coincident = blocks.All(block => block.Position.DistanceTo(first.Position) <= PositionTolerance);
            if (record.Leader.IsNull)
            {
                // Without a leader the members must be either all at their homes or stacked on one
                // point.
                if (!atHomes && !coincident) throw new ArgumentException("DetachedMoveMembers");
                return;
            }

            var leader = transaction.GetObject(record.Leader, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead)
                as Autodesk.AutoCAD.DatabaseServices.Line;
            if (leader == null || leader.OwnerId != first.OwnerId)
                throw new ArgumentException("InvalidMoveLeader");
            // Coincident members count as attached when their shared insertion point is the
            // leader's end point.
            bool linked = coincident && first.Position.DistanceTo(leader.EndPoint) <= PositionTolerance;
            // For two vertical variants, each block is instead expected at the point
            // VerticalArrowRows computes from the leader end, both block transforms and the other
            // block's side; blocks[1 - i] is the partner, which works because IsVerticalPair
            // guarantees exactly two.
            if (!linked && IsVerticalPair(blocks))
                linked = blocks.Select((block, i) =>
                {
                    var other = blocks[1 - i];
                    var rows = VerticalArrowRows.Read(
                        (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)transaction.GetObject(
                            block.BlockTableRecord, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead), transaction);
                    var expected = rows.InsertionAt(leader.EndPoint, block.BlockTransform,
                        other.BlockTransform, Side(other.Name));
                    return block.Position.DistanceTo(expected) <= PositionTolerance;
                }).All(v => v);
            // With a leader present, being at home or coincident only avoids the member error; the
            // next check still demands attached blocks and a leader starting at the anchor.
            if (!linked && !atHomes && !coincident)
                throw new ArgumentException("DetachedMoveMembers");
            if (!linked || leader.StartPoint.DistanceTo(record.Anchor) > PositionTolerance)
                throw new ArgumentException("DetachedMoveLeader");
        }

        internal static bool IsVerticalPair(Autodesk.AutoCAD.DatabaseServices.BlockReference[] blocks)
        {
            return blocks.Length == 2 && blocks.All(block => DeviationBlockNames.IsVerticalVariant(block.Name));
        }

        /// <summary>
        /// Maps a supported name to -1 for a left variant and 1 otherwise, the same values stored
        /// as sides in version 2 records.
        /// </summary>
        internal static int Side(string name)
        {
            if (!SupportedName(name)) throw new ArgumentException("UnsupportedBlockReference");
            // Returns -1 only when "_LEFT_" starts right after the prefix (index 10 for
            // "NORSAVAN_V_" names, 8 otherwise), and 1 for every other name.
            return name.IndexOf("_LEFT_", StringComparison.OrdinalIgnoreCase)
                != (name.StartsWith("NORSAVAN_V_", StringComparison.OrdinalIgnoreCase) ? "NORSAVAN_V".Length : "NORSAVAN".Length) ? 1 : -1;
        }

        /// <summary>
        /// Returns the stored home when the block still has its home side, otherwise mirrors the
        /// home across the plane through the anchor normal to the block's X axis. Example: anchor
        /// (0,0,0), home (5,3,0), X axis (1,0,0): offset·x is 5, so the result is (5,3,0) −
        /// 10·(1,0,0) = (−5,3,0).
        /// </summary>
        internal static Point3d HomePosition(DeviationAssembly assembly, int index,
            Autodesk.AutoCAD.DatabaseServices.BlockReference block, string sideName)
        {
            var home = assembly.HomePositions[index];
            if (Side(sideName) == assembly.HomeSides[index]) return home;
            var xAxis = block.BlockTransform.CoordinateSystem3d.Xaxis.GetNormal();
            var offset = home - assembly.Anchor;
            return home - 2 * offset.DotProduct(xAxis) * xAxis;
        }

        /// <summary>
        /// Parses one entity's link Xrecord, returning null when there is none and throwing on any
        /// malformed layout: version, member count and leader flag (code 90), anchor (10), then per
        /// member an ObjectId (330), a home (10) and, in version 2 only, a side (90), then the
        /// leader id (330) when flagged.
        /// </summary>
        private static DeviationAssembly ReadRecord(Autodesk.AutoCAD.DatabaseServices.Entity entity,
            Autodesk.AutoCAD.DatabaseServices.Transaction transaction)
        {
            if (entity.ExtensionDictionary.IsNull) return null;
            var dictionary = (Autodesk.AutoCAD.DatabaseServices.DBDictionary)transaction.GetObject(
                entity.ExtensionDictionary, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
            if (!dictionary.Contains(LinkKey)) return null;
            using (var buffer = (transaction.GetObject(dictionary.GetAt(LinkKey),
                Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.Xrecord)?.Data)
            {
                var values = buffer?.AsArray();
                // Expected length is 4 plus 2 or 3 values per member plus one for a leader;
                // version 2 with two members and a leader gives 4 + 6 + 1 = 11.
                if (values == null || values.Length < 6 || values[0].TypeCode != 90
                    || !(values[0].Value is int version) || (version != 1 && version != 2)
                    || values[1].TypeCode != 90 || values[2].TypeCode != 90
                    || !(values[1].Value is int memberCount) || !(values[2].Value is int hasLeader)
                    || memberCount < 1 || memberCount > 2 || hasLeader < 0 || hasLeader > 1
                    || values.Length != 4 + (version == 1 ? 2 : 3) * memberCount + hasLeader
                    || values[3].TypeCode != 10 || !(values[3].Value is Point3d))
                    throw new ArgumentException("BrokenMoveLinks");
                var record = new DeviationAssembly
                {
                    Blocks = new Autodesk.AutoCAD.DatabaseServices.ObjectId[memberCount],
                    HomePositions = new Point3d[memberCount],
                    HomeSides = new int[memberCount],
                    Anchor = (Point3d)values[3].Value
                };
                for (int i = 0; i < memberCount; i++)
                {
                    int offset = 4 + (version == 1 ? 2 : 3) * i;
                    if (values[offset].TypeCode != 330 || !(values[offset].Value
                        is Autodesk.AutoCAD.DatabaseServices.ObjectId id)
                        || values[offset + 1].TypeCode != 10
                        || !(values[offset + 1].Value is Point3d point))
                        throw new ArgumentException("BrokenMoveLinks");
                    record.Blocks[i] = id;
                    record.HomePositions[i] = point;
                    // Version 1 stores no side, so it is taken from the member's current name;
                    // reading then also fails if that member is no longer a usable block.
                    if (version == 1)
                        record.HomeSides[i] = Side(ReadBlock(id, entity.Database, transaction).Name);
                    else
                    {
                        if (values[offset + 2].TypeCode != 90
                            || !(values[offset + 2].Value is int side) || Math.Abs(side) != 1)
                            throw new ArgumentException("BrokenMoveLinks");
                        record.HomeSides[i] = side;
                    }
                }
                if (hasLeader == 1)
                {
                    var extra = values[values.Length - 1];
                    if (extra.TypeCode != 330 || !(extra.Value is Autodesk.AutoCAD.DatabaseServices.ObjectId leader))
                        throw new ArgumentException("BrokenMoveLinks");
                    record.Leader = leader;
                }
                // Version 2 replaces the Xrecord's anchor and homes with the entity's own xdata,
                // whose 1011 world positions AutoCAD transforms along with the entity; the layout
                // is app name, anchor, then one home per member, hence memberCount + 2 values.
                if (version == 2)
                    using (var geometry = entity.GetXDataForApplication(GeometryApp))
                    {
                        var data = geometry?.AsArray();
                        if (data == null || data.Length != memberCount + 2
                            || data.Skip(1).Any(value => value.TypeCode != 1011 || !(value.Value is Point3d)))
                            throw new ArgumentException("BrokenMoveGeometry");
                        record.Anchor = (Point3d)data[1].Value;
                        for (int i = 0; i < memberCount; i++) record.HomePositions[i] = (Point3d)data[i + 2].Value;
                    }
                return record;
            }
        }

        /// <summary>
        /// Stores the assembly on each block and on the leader, always in the version 2 layout,
        /// overwriting any existing link Xrecord and GeometryApp xdata.
        /// </summary>
        internal static void WriteLinks(DeviationAssembly assembly,
            Autodesk.AutoCAD.DatabaseServices.Transaction transaction)
        {
            var ids = assembly.Blocks.Concat(assembly.Leader.IsNull
                ? Array.Empty<Autodesk.AutoCAD.DatabaseServices.ObjectId>()
                : new[] { assembly.Leader });
            var data = new List<Autodesk.AutoCAD.DatabaseServices.TypedValue>
            {
                new Autodesk.AutoCAD.DatabaseServices.TypedValue(90, 2),
                new Autodesk.AutoCAD.DatabaseServices.TypedValue(90, assembly.Blocks.Length),
                new Autodesk.AutoCAD.DatabaseServices.TypedValue(90, assembly.Leader.IsNull ? 0 : 1),
                new Autodesk.AutoCAD.DatabaseServices.TypedValue(10, assembly.Anchor)
            };
            for (int i = 0; i < assembly.Blocks.Length; i++)
            {
                data.Add(new Autodesk.AutoCAD.DatabaseServices.TypedValue(330, assembly.Blocks[i]));
                data.Add(new Autodesk.AutoCAD.DatabaseServices.TypedValue(10, assembly.HomePositions[i]));
                data.Add(new Autodesk.AutoCAD.DatabaseServices.TypedValue(90, assembly.HomeSides[i]));
            }
            if (!assembly.Leader.IsNull)
                data.Add(new Autodesk.AutoCAD.DatabaseServices.TypedValue(330, assembly.Leader));
            var regApps = (Autodesk.AutoCAD.DatabaseServices.RegAppTable)transaction.GetObject(
                assembly.Blocks[0].Database.RegAppTableId,
                Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
            if (!regApps.Has(GeometryApp))
            {
                regApps.UpgradeOpen();
                var app = new Autodesk.AutoCAD.DatabaseServices.RegAppTableRecord { Name = GeometryApp };
                regApps.Add(app);
                transaction.AddNewlyCreatedDBObject(app, true);
            }
            // The anchor and homes are written twice: as code 10 points in the Xrecord and here as
            // 1011 points, which ReadRecord prefers for version 2.
            var geometry = new[] { new Autodesk.AutoCAD.DatabaseServices.TypedValue(1001, GeometryApp), new Autodesk.AutoCAD.DatabaseServices.TypedValue(1011, assembly.Anchor) }
                .Concat(assembly.HomePositions.Select(point => new Autodesk.AutoCAD.DatabaseServices.TypedValue(1011, point))).ToArray();
            foreach (var id in ids)
            {
                var entity = (Autodesk.AutoCAD.DatabaseServices.Entity)transaction.GetObject(
                    id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForWrite);
                if (entity.ExtensionDictionary.IsNull) entity.CreateExtensionDictionary();
                var dictionary = (Autodesk.AutoCAD.DatabaseServices.DBDictionary)transaction.GetObject(
                    entity.ExtensionDictionary, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForWrite);
                Autodesk.AutoCAD.DatabaseServices.Xrecord record;
                if (dictionary.Contains(LinkKey))
                    record = (Autodesk.AutoCAD.DatabaseServices.Xrecord)transaction.GetObject(
                        dictionary.GetAt(LinkKey), Autodesk.AutoCAD.DatabaseServices.OpenMode.ForWrite);
                else
                {
                    // XlateReferences makes AutoCAD translate the 330 ObjectIds when the Xrecord
                    // is deep-cloned, so a copied assembly refers to the copied members.
                    record = new Autodesk.AutoCAD.DatabaseServices.Xrecord { XlateReferences = true };
                    dictionary.SetAt(LinkKey, record);
                    transaction.AddNewlyCreatedDBObject(record, true);
                }
                using (var buffer = new Autodesk.AutoCAD.DatabaseServices.ResultBuffer(data.ToArray()))
                    record.Data = buffer;
                using (var buffer = new Autodesk.AutoCAD.DatabaseServices.ResultBuffer(geometry.ToArray()))
                    entity.XData = buffer;
            }
        }
    }
}
