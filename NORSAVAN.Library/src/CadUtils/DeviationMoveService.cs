/*
 * Links one or two deviation block references, and optionally a leader line, into a group whose
 * description is stored on every member, so that any member can later lead back to the whole
 * group. Create builds a new group from unlinked blocks and records their current positions and
 * sides as home. WriteLinks stores that group on each member as an extension-dictionary Xrecord
 * plus XData points. ReadLinks starts from one selected block, requires every member to hold an
 * identical copy, and then Validate checks that the layout still fits the record. All objects are
 * opened through the caller's Transaction, and any failure throws ArgumentException whose message
 * is a short code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace NORSAVAN.Library.CadUtils
{
    /// <summary>
    /// In-memory form of one link record; Blocks, HomePositions and HomeSides are parallel arrays
    /// indexed alike, and the empty defaults are replaced by Create or ReadRecord.
    /// </summary>
    sealed class DeviationAssembly
    {
        /// <summary>
        /// Point where the leader must start, and the centre about which HomePosition mirrors a
        /// block whose side has changed.
        /// </summary>
        internal Point3d Anchor;
        internal ObjectId[] Blocks = Array.Empty<ObjectId>();
        /// <summary>
        /// Null when the group has no leader; otherwise Validate requires a Line owned by the same
        /// layout as the blocks.
        /// </summary>
        internal ObjectId Leader = ObjectId.Null;
        internal Point3d[] HomePositions = Array.Empty<Point3d>();
        /// <summary>
        /// Each entry is -1 or 1, as returned by Side for the block's name when its home was
        /// recorded.
        /// </summary>
        internal int[] HomeSides = Array.Empty<int>();
    }

    static class DeviationMoveService
    {
        /// <summary>
        /// Key of the link Xrecord in each member's extension dictionary.
        /// </summary>
        internal const string LinkKey = "NorsaVan_Move";
        /// <summary>
        /// Registered application name under which the anchor and home points are also kept as
        /// XData.
        /// </summary>
        internal const string GeometryApp = "NORSAVAN_MOVE_GEOMETRY";
        /// <summary>
        /// Distance in drawing units within which two positions count as equal in Validate.
        /// </summary>
        internal const double PositionTolerance = 0.001;

        internal static bool SupportedName(string name) => DeviationBlockNames.IsVariant(name);

        /// <summary>
        /// Refuses blocks from another database, dynamic blocks, unsupported names, and references
        /// inside a block definition rather than a layout.
        /// </summary>
        internal static BlockReference ReadBlock(ObjectId id, Database database, Transaction transaction)
        {
            if(id.IsNull || !id.IsValid || id.IsErased || id.Database != database) throw new ArgumentException("InvalidBlockReference");
            var block = transaction.GetObject(id, OpenMode.ForRead) as BlockReference;
            if(block == null || block.IsDynamicBlock || !SupportedName(block.Name)) throw new ArgumentException("UnsupportedBlockReference");
            var owner = (BlockTableRecord)transaction.GetObject(block.OwnerId, OpenMode.ForRead);
            if(!owner.IsLayout) throw new ArgumentException("NestedBlockReference");
            return block;
        }

        /// <summary>
        /// Returns null when the selected block carries no link entry. Otherwise each member,
        /// including the leader, must hold a record equal to the selected one: the same block
        /// order, leader and sides, and an anchor and home points within 1e-8.
        /// </summary>
        internal static DeviationAssembly ReadLinks(ObjectId selected, Database database, Transaction transaction)
        {
            var record = ReadRecord(ReadBlock(selected, database, transaction), transaction);
            if(record == null) return null;
            if(!record.Blocks.Contains(selected)) throw new ArgumentException("BrokenMoveLinks");
            // The leader is added so its own copy of the record is checked as well, and a repeated
            // id makes the record broken.
            var members = record.Blocks.Concat(record.Leader.IsNull
                ? Array.Empty<ObjectId>()
                : new[] { record.Leader }).ToArray();
            if(members.Distinct().Count() != members.Length) throw new ArgumentException("BrokenMoveLinks");
            foreach(var id in members)
            {
                if(id.IsNull || !id.IsValid || id.IsErased || id.Database != database) throw new ArgumentException("BrokenMoveLinks");
                var entity = transaction.GetObject(id, OpenMode.ForRead) as Entity;
                var other = entity == null ? null : ReadRecord(entity, transaction);
                if(other == null || !record.Blocks.SequenceEqual(other.Blocks) || other.Leader != record.Leader ||
                   other.Anchor.DistanceTo(record.Anchor) > 1e-8 ||
                   !record.HomePositions.Zip(other.HomePositions, (a, b) => a.DistanceTo(b) <= 1e-8).All(same => same) ||
                   !record.HomeSides.SequenceEqual(other.HomeSides)) throw new ArgumentException("BrokenMoveLinks");
            }
            Validate(record, database, transaction);
            return record;
        }

        /// <summary>
        /// Pass ObjectId.Null as second for a single-block group; the leader stays Null and nothing
        /// is written until the result reaches WriteLinks.
        /// </summary>
        internal static DeviationAssembly Create(ObjectId first, ObjectId second, Point3d anchor, Database database, Transaction transaction)
        {
            var record = new DeviationAssembly
            {
                Blocks = second.IsNull ? new[] { first } : new[] { first, second },
                Anchor = anchor
            };
            foreach(var id in record.Blocks)
            {
                if(id.IsNull || !id.IsValid || id.IsErased || id.Database != database) throw new ArgumentException("InvalidMoveMember");
                // A block that already has a link entry is refused, so a block belongs to at most
                // one group.
                if(transaction.GetObject(id, OpenMode.ForRead) is not Entity entity || ReadRecord(entity, transaction) != null)
                    throw new ArgumentException("MoveMemberAlreadyLinked");
            }
            // Homes are the current positions, so right after creation every block is at its home
            // and Validate passes.
            record.HomePositions = record.Blocks.Select(id => ReadBlock(id, database, transaction).Position).ToArray();
            record.HomeSides = record.Blocks.Select(id => Side(ReadBlock(id, database, transaction).Name)).ToArray();
            Validate(record, database, transaction);
            return record;
        }

        static void Validate(DeviationAssembly record, Database database, Transaction transaction)
        {
            // A group holds one or two distinct blocks; the count guard runs before blocks[0] is
            // read.
            if(record.Blocks.Length<1 || record.Blocks.Length>2 || record.Blocks.Distinct().Count()!=record.Blocks.Length)
                throw new ArgumentException("InvalidMoveMembers");
            var blocks = record.Blocks.Select(id => ReadBlock(id, database, transaction)).ToArray();
            var first = blocks[0];
            if(record.HomePositions.Length!=blocks.Length || record.HomeSides.Length!=blocks.Length)
                throw new ArgumentException("BrokenMoveLinks");
            if(blocks.Any(block => block.OwnerId != first.OwnerId)) throw new ArgumentException("InvalidMoveOwner");
            // True when every block sits at its home, using the mirrored home if the block's
            // current name has the other side.
            bool sideHomes = blocks.Select((block,i) => block.Position.DistanceTo(HomePosition(record,i,block,block.Name)) <= PositionTolerance).All(value => value);
            bool together = blocks.All(block => block.Position.DistanceTo(first.Position) <= PositionTolerance);
            if(record.Leader.IsNull)
            {
                // Without a leader the blocks must either be at their homes or all share one
                // position.
                if(!sideHomes && !together) throw new ArgumentException("DetachedMoveMembers");
            }
            else
            {
                var leader = transaction.GetObject(record.Leader, OpenMode.ForRead) as Line;
                if(leader == null || leader.OwnerId != first.OwnerId) throw new ArgumentException("InvalidMoveLeader");
                // Blocks stacked on one point are attached when that point is the leader's end.
                bool attached = together && first.Position.DistanceTo(leader.EndPoint) <= PositionTolerance;
                // A vertical pair counts as attached when each block sits where VerticalArrowRows
                // places it for the leader end, given both transforms and the other block's side.
                if(!attached && IsVerticalPair(blocks))
                    attached = blocks.Select((block,i) =>
                    {
                        // IsVerticalPair guarantees exactly two blocks, so 1-i picks the other
                        // one.
                        var other = blocks[1-i];
                        var rows = VerticalArrowRows.Read((BlockTableRecord)transaction.GetObject(block.BlockTableRecord, OpenMode.ForRead), transaction);
                        var expected = rows.InsertionAt(leader.EndPoint, block.BlockTransform, other.BlockTransform, Side(other.Name));
                        return block.Position.DistanceTo(expected) <= PositionTolerance;
                    }).All(value => value);
                if(!attached && !sideHomes && !together) throw new ArgumentException("DetachedMoveMembers");
                // With a leader, attachment is required, and the leader must start at the anchor.
                if(!attached || leader.StartPoint.DistanceTo(record.Anchor) > PositionTolerance)
                    throw new ArgumentException("DetachedMoveLeader");
            }
        }

        internal static bool IsVerticalPair(BlockReference[] blocks) =>
            blocks.Length==2 && blocks.All(block => DeviationBlockNames.IsVerticalVariant(block.Name));

        /// <summary>
        /// The side is read from a fixed place in the name. For example, "NORSAVAN_V_LEFT_..." has
        /// "_LEFT_" at index 10 and gives -1. "NORSAVAN_LEFT_..." has it at index 8, also -1, and
        /// any other name gives 1.
        /// </summary>
        internal static int Side(string name)
        {
            if(!SupportedName(name)) throw new ArgumentException("UnsupportedBlockReference");
            int prefix = name.StartsWith("NORSAVAN_V_", StringComparison.OrdinalIgnoreCase) ? 10 : 8;
            return name.IndexOf("_LEFT_", StringComparison.OrdinalIgnoreCase) == prefix ? -1 : 1;
        }

        /// <summary>
        /// If the side has changed, the stored home is mirrored through the anchor along the
        /// block's normalized X axis. With anchor (0,0,0), stored (5,2,0) and X axis (1,0,0), the
        /// dot product is 5 and the result is (-5,2,0).
        /// </summary>
        internal static Point3d HomePosition(DeviationAssembly assembly, int index, BlockReference block, string sideName)
        {
            var stored = assembly.HomePositions[index];
            if(Side(sideName) == assembly.HomeSides[index]) return stored;
            var direction = block.BlockTransform.CoordinateSystem3d.Xaxis.GetNormal();
            var offset = stored - assembly.Anchor;
            return stored - 2d * offset.DotProduct(direction) * direction;
        }

        /// <summary>
        /// Returns null when there is no extension dictionary or no LinkKey entry, and throws on
        /// any malformed entry.
        /// </summary>
        static DeviationAssembly ReadRecord(Entity entity, Transaction transaction)
        {
            if(entity.ExtensionDictionary.IsNull) return null;
            var dictionary = (DBDictionary)transaction.GetObject(entity.ExtensionDictionary, OpenMode.ForRead);
            if(!dictionary.Contains(LinkKey)) return null;
            using var buffer = (transaction.GetObject(dictionary.GetAt(LinkKey), OpenMode.ForRead) as Xrecord)?.Data;
            var values = buffer?.AsArray();
            // Layout: version, count, leader flag and anchor, then per block its id and home, plus
            // the side in version 2, then the leader id. Version 2 with two blocks and a leader
            // needs 4+3*2+1 = 11 values.
            if(values == null || values.Length < 6 || values[0].TypeCode != 90 || values[0].Value is not int version ||
               (version != 1 && version != 2) ||
               values[1].TypeCode != 90 || values[2].TypeCode != 90 || values[1].Value is not int count ||
               values[2].Value is not int leaderPresent || count < 1 || count > 2 || leaderPresent < 0 || leaderPresent > 1 ||
               values.Length != 4 + (version == 1 ? 2 : 3) * count + leaderPresent ||
               values[3].TypeCode != 10 || values[3].Value is not Point3d anchor)
                throw new ArgumentException("BrokenMoveLinks");
            var record = new DeviationAssembly
            {
                Blocks = new ObjectId[count], HomePositions = new Point3d[count], HomeSides = new int[count], Anchor = anchor
            };
            var database = entity.Database;
            for(int i=0;i<count;i++)
            {
                int fieldCount = version == 1 ? 2 : 3;
                // Start of block i's fields; in version 2, i=1 starts at index 7.
                int block = 4+fieldCount*i;
                if(values[block].TypeCode != 330 || values[block].Value is not ObjectId id ||
                   values[block+1].TypeCode != 10 || values[block+1].Value is not Point3d position)
                    throw new ArgumentException("BrokenMoveLinks");
                record.Blocks[i] = id;
                record.HomePositions[i] = position;
                // Version 1 stores no side, so the block's current name supplies it, and the block
                // must pass ReadBlock.
                if(version == 1) record.HomeSides[i] = Side(ReadBlock(id, database, transaction).Name);
                else
                {
                    if(values[block+2].TypeCode != 90 || values[block+2].Value is not int side || Math.Abs(side) != 1)
                        throw new ArgumentException("BrokenMoveLinks");
                    record.HomeSides[i] = side;
                }
            }
            if(leaderPresent == 1)
            {
                // The leader id is always the last value.
                var value = values[^1];
                if(value.TypeCode != 330 || value.Value is not ObjectId leader) throw new ArgumentException("BrokenMoveLinks");
                record.Leader = leader;
            }
            // In version 2 the XData points replace the Xrecord anchor and homes. DXF code 1011
            // points are transformed along with their entity, so these values follow moves of the
            // member that holds them.
            if(version == 2)
            {
                using var data = entity.GetXDataForApplication(GeometryApp);
                var geometry = data?.AsArray();
                // Entry 0 is the application name; then come the anchor and one point per block,
                // giving count+2 entries.
                if(geometry == null || geometry.Length != count+2 || geometry.Skip(1).Any(value => value.TypeCode != 1011 || value.Value is not Point3d))
                    throw new ArgumentException("BrokenMoveGeometry");
                record.Anchor = (Point3d)geometry[1].Value;
                for(int i=0;i<count;i++) record.HomePositions[i] = (Point3d)geometry[i+2].Value;
            }
            return record;
        }
        /// <summary>
        /// Always writes version 2 and puts the same data on every block and on the leader.
        /// Blocks[0] supplies the database, so at least one block is needed.
        /// </summary>
        internal static void WriteLinks(DeviationAssembly assembly, Transaction transaction)
        {
            var active = assembly.Blocks.Concat(assembly.Leader.IsNull ? Array.Empty<ObjectId>() : new[] { assembly.Leader });
            var tags = new List<TypedValue> {
                new TypedValue(90,2), new TypedValue(90,assembly.Blocks.Length),
                new TypedValue(90,assembly.Leader.IsNull ? 0 : 1), new TypedValue(10, assembly.Anchor) };
            for(int i=0;i<assembly.Blocks.Length;i++)
            {
                tags.Add(new TypedValue(330,assembly.Blocks[i]));
                tags.Add(new TypedValue(10,assembly.HomePositions[i]));
                tags.Add(new TypedValue(90,assembly.HomeSides[i]));
            }
            if(!assembly.Leader.IsNull) tags.Add(new TypedValue(330,assembly.Leader));
            var regApps = (RegAppTable)transaction.GetObject(assembly.Blocks[0].Database.RegAppTableId, OpenMode.ForRead);
            // XData can only be attached under a registered application name, so the name is added
            // once per drawing.
            if(!regApps.Has(GeometryApp))
            {
                regApps.UpgradeOpen();
                var record = new RegAppTableRecord { Name = GeometryApp };
                regApps.Add(record);
                transaction.AddNewlyCreatedDBObject(record, true);
            }
            foreach(var id in active)
            {
                var entity = (Entity)transaction.GetObject(id, OpenMode.ForWrite);
                if(entity.ExtensionDictionary.IsNull) entity.CreateExtensionDictionary();
                var dictionary = (DBDictionary)transaction.GetObject(entity.ExtensionDictionary, OpenMode.ForWrite);
                Xrecord record;
                if(dictionary.Contains(LinkKey)) record = (Xrecord)transaction.GetObject(dictionary.GetAt(LinkKey), OpenMode.ForWrite);
                else
                {
                    // XlateReferences lets the stored ids be remapped when the entity is
                    // deep-cloned.
                    record = new Xrecord { XlateReferences = true };
                    dictionary.SetAt(LinkKey, record);
                    transaction.AddNewlyCreatedDBObject(record, true);
                }
                // Assigning Data replaces the whole previous list, so an older version-1 record on
                // a member is upgraded here.
                using(var data = new ResultBuffer(tags.ToArray())) record.Data = data;
                // These points feed the version-2 override in ReadRecord.
                using(var data = new ResultBuffer((new[]{
                    new TypedValue(1001,GeometryApp), new TypedValue(1011,assembly.Anchor)
                }).Concat(assembly.HomePositions.Select(point => new TypedValue(1011,point))).ToArray()))
                    entity.XData = data;
            }
        }
    }

    /// <summary>
    /// Abstract contract for a disposable move session with Preview, Commit and Dispose; it holds
    /// no state of its own.
    /// </summary>
    abstract class MoveSession : IDisposable
    {
        internal abstract void Preview(Point3d point, string firstName, string secondName, bool needsLeader);
        internal abstract void Commit();
        public abstract void Dispose();
    }
}
