/*
 * Creates and switches block definitions for deviation-arrow variants inside one drawing database.
 * EnsureDefinition and Rebind build a missing variant through Recover, which copies the source's
 * arrow reference, frame polyline and attribute definitions into a new record as a list of
 * operations directs; Rebind then points a reference at the variant and writes attribute edits.
 * The move path has two steps: CaptureForMove records where each attribute sits relative to the
 * current definition, and RebindForMove later switches the definition and shifts each attribute by
 * how far its definition anchor moved. The snapshot must therefore be taken before the reference
 * is moved or rebound. Annotative blocks are rejected on every path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace NORSAVAN.Library.CadUtils
{
    internal static class BlockVariantService
    {
        /// <summary>
        /// Makes sure a definition named targetName exists, building it from sourceName when it is
        /// absent. If the target already exists the method returns without committing, so nothing
        /// changes. Any exception from Recover leaves the transaction uncommitted, so the partly
        /// built record is discarded when the transaction is disposed.
        /// </summary>
        internal static void EnsureDefinition(
            Database database,
            string sourceName,
            string targetName,
            List<BlockVariantOperation> operations)
        {
            // Both names must start with one of the variant prefixes; a null or empty name fails
            // here.
            if (!DeviationBlockNames.IsVariant(sourceName) || !DeviationBlockNames.IsVariant(targetName))
                throw new ArgumentException("UnsupportedBlockName");

            using (Transaction transaction = database.TransactionManager.StartTransaction())
            {
                BlockTable blocks = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
                if (blocks.Has(targetName))
                    return;
                if (!blocks.Has(sourceName))
                    throw new ArgumentException("MissingSourceDefinition");

                BlockTableRecord source = (BlockTableRecord)transaction.GetObject(blocks[sourceName], OpenMode.ForRead);
                // Layout records and external references cannot be copied into an ordinary block.
                if (source.IsLayout || source.IsFromExternalReference)
                    throw new ArgumentException("UnsupportedSourceDefinition");

                Recover(blocks, source, targetName, operations, database, transaction);
                transaction.Commit();
            }
        }

        /// <summary>
        /// Switches an existing reference to the variant name, creating that definition from the
        /// reference's current one when needed, then applies edits keyed by attribute tag. In each
        /// edit, Item1 is the new text and Item2 a colour index; a negative index leaves the colour
        /// unchanged. Everything runs in one transaction, so a failure at any check leaves the
        /// reference as it was.
        /// </summary>
        internal static void Rebind(
            Database database,
            ObjectId referenceId,
            string name,
            List<BlockVariantOperation> operations,
            Dictionary<string, Tuple<string, short>> edits)
        {
            if (!DeviationBlockNames.IsVariant(name))
                throw new ArgumentException("UnsupportedBlockName");
            // A reference from another database cannot be opened through this database's
            // transaction.
            if (referenceId.IsNull || referenceId.Database != database)
                throw new ArgumentException("InvalidBlockReference");

            using (Transaction transaction = database.TransactionManager.StartTransaction())
            {
                var reference = transaction.GetObject(referenceId, OpenMode.ForWrite) as BlockReference;
                // Dynamic blocks are refused, and so is a reference whose current definition is
                // not itself a variant.
                if (reference == null || reference.IsDynamicBlock || !DeviationBlockNames.IsVariant(reference.Name))
                    throw new ArgumentException("UnsupportedBlockReference");

                var current = (BlockTableRecord)transaction.GetObject(reference.BlockTableRecord, OpenMode.ForRead);
                var blocks = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
                BlockTableRecord replacement = blocks.Has(name)
                    ? (BlockTableRecord)transaction.GetObject(blocks[name], OpenMode.ForRead)
                    : Recover(blocks, current, name, operations, database, transaction);
                // Pairs that differ in annotative state or insert units are refused, because
                // switching between them would change how the reference scales.
                if (current.Annotative != replacement.Annotative || current.Units != replacement.Units)
                {
                    throw new ArgumentException("IncompatibleBlockDefinition");
                }

                var definitions = BlockAttributeSynchronizer.ReadDefinitions(replacement, transaction);
                Dictionary<string, AttributeReference> existing = new Dictionary<string, AttributeReference>(
                    StringComparer.OrdinalIgnoreCase);
                // Heights are captured before the switch and passed to the synchronizer, keyed by
                // attribute id.
                Dictionary<ObjectId, double> referenceHeights = new Dictionary<ObjectId, double>();
                foreach (ObjectId attributeId in reference.AttributeCollection)
                {
                    AttributeReference attribute = (AttributeReference)transaction.GetObject(
                        attributeId, OpenMode.ForRead);
                    // Dictionary.Add throws on a second attribute with the same tag, compared
                    // without case, so a reference with duplicate tags is rejected here.
                    existing.Add(attribute.Tag, attribute);
                    referenceHeights.Add(attributeId, attribute.Height);
                }
                // The reference's tags must match the new definition's one to one, and every edit
                // must name a tag the reference has. For example, tags A and B against definitions
                // A, B and C fail the count check.
                if (definitions.Count != existing.Count
                    || !existing.Keys.All(definitions.ContainsKey)
                    || !edits.Keys.All(existing.ContainsKey))
                {
                    throw new ArgumentException("IncompatibleAttributes");
                }

                // The record id is switched before the text edits, and Synchronize below then
                // aligns the existing attributes with the replacement's definitions.
                reference.BlockTableRecord = replacement.ObjectId;
                foreach (KeyValuePair<string, Tuple<string, short>> edit in edits)
                {
                    var attribute = existing[edit.Key];
                    // The attributes were opened for read above, so each edited one is upgraded on
                    // its first write.
                    if (!attribute.IsWriteEnabled)
                        attribute.UpgradeOpen();
                    attribute.TextString = edit.Value.Item1;
                    if (edit.Value.Item2 >= 0)
                        attribute.ColorIndex = edit.Value.Item2;
                    // For multiline attributes, the MText form is refreshed from the new text.
                    if (attribute.IsMTextAttribute)
                        attribute.UpdateMTextAttribute();
                }
                BlockAttributeSynchronizer.Synchronize(
                    reference, definitions, database, transaction, referenceHeights);
                transaction.Commit();
            }
        }

        /// <summary>
        /// Records where each attribute of the reference sits now, together with the anchor and
        /// justification of its current definition, for one context per annotation scale. For the
        /// non-annotative blocks this path accepts, that means a single context keyed by the empty
        /// string and using the reference's block transform. An attribute whose tag has no
        /// definition is skipped unless includeUnmatched is set and the block is annotative.
        /// </summary>
        internal static MoveLayoutSnapshot CaptureForMove(
            BlockReference reference,
            Database database,
            Transaction transaction,
            bool includeUnmatched = false)
        {
            if (!DeviationBlockNames.IsVariant(reference.Name))
                throw new ArgumentException("UnsupportedBlockName");

            var current = (BlockTableRecord)transaction.GetObject(
                reference.BlockTableRecord, OpenMode.ForRead);
            var definitions = BlockAttributeSynchronizer.ReadDefinitions(current, transaction);
            var snapshot = new MoveLayoutSnapshot(reference.ObjectId, current.Annotative == AnnotativeStates.True);
            ReadMoveContexts(reference, snapshot.Annotated, database, (name, transform) =>
            {
                var context = new MoveContextLayout(transform);
                foreach (ObjectId attributeId in reference.AttributeCollection)
                {
                    var attribute = (AttributeReference)transaction.GetObject(attributeId, OpenMode.ForRead);
                    AttributeDefinition definition;
                    definitions.TryGetValue(attribute.Tag, out definition);
                    if (definition == null && (!includeUnmatched || !snapshot.Annotated))
                        continue;
                    var layout = new MoveAttributeLayout
                    {
                        Id = attributeId,
                        Tag = attribute.Tag,
                        HasDefinition = definition != null,
                        Position = attribute.Position,
                        Anchor = attribute.IsDefaultAlignment ? attribute.Position : attribute.AlignmentPoint,
                        Justify = attribute.Justify,
                        IsMText = attribute.IsMTextAttribute
                    };
                    if (definition != null)
                    {
                        layout.DefinitionAnchor = definition.IsDefaultAlignment
                            ? definition.Position
                            : definition.AlignmentPoint;
                        layout.DefinitionJustify = definition.Justify;
                    }
                    // For multiline attributes the MText location is kept, and the MText
                    // attachment replaces Justify, so the later comparison with DefinitionJustify
                    // uses the MText's own value.
                    if (layout.IsMText)
                    {
                        // Disposed as soon as its location and attachment have been read.
                        using (MText text = attribute.MTextAttribute)
                        {
                            layout.MTextLocation = text.Location;
                            layout.Justify = text.Attachment;
                        }
                    }
                    context.Attributes.Add(layout);
                }
                snapshot.Contexts.Add(name, context);
            });
            return snapshot;
        }

        /// <summary>
        /// Moves the reference to position, or to the point that placement returns for the empty
        /// context name, then rebinds it to name using a snapshot taken before the move. placement
        /// is passed on to the rebind only when the snapshot is annotative.
        /// </summary>
        internal static void MoveForPreview(
            BlockReference reference,
            string name,
            Point3d position,
            MoveLayoutSnapshot snapshot,
            Database database,
            Transaction transaction,
            Func<string, Matrix3d, Point3d> placement = null)
        {
            var target = placement == null ? position : placement(string.Empty, reference.BlockTransform);
            // Displacing by the target minus the current position puts the insertion point exactly
            // on the target and leaves rotation and scale unchanged.
            reference.TransformBy(Matrix3d.Displacement(target - reference.Position));
            RebindForMove(reference, name, snapshot, database, transaction, snapshot.Annotated ? placement : null);
            // Flags the graphics as modified so the preview redraws.
            reference.RecordGraphicsModified(true);
        }

        /// <summary>
        /// Captures a snapshot of the reference as it stands and rebinds at once, for callers that
        /// do not move the reference in between.
        /// </summary>
        internal static void RebindForMove(
            BlockReference reference,
            string name,
            Database database,
            Transaction transaction)
        {
            RebindForMove(reference, name, CaptureForMove(reference, database, transaction), database, transaction);
        }

        /// <summary>
        /// Switches the reference to definition name, then shifts each snapshot attribute by the
        /// difference between where its new definition anchor lands now and where the old anchor
        /// landed at capture. The snapshot must belong to this same reference.
        /// </summary>
        private static void RebindForMove(
            BlockReference reference,
            string name,
            MoveLayoutSnapshot snapshot,
            Database database,
            Transaction transaction,
            Func<string, Matrix3d, Point3d> placement = null)
        {
            if (!DeviationBlockNames.IsVariant(reference.Name) || !DeviationBlockNames.IsVariant(name))
                throw new ArgumentException("UnsupportedBlockName");
            if (snapshot.ReferenceId != reference.ObjectId)
                throw new ArgumentException("InvalidBlockReference");

            var current = (BlockTableRecord)transaction.GetObject(reference.BlockTableRecord, OpenMode.ForRead);
            bool sameDefinition = string.Equals(current.Name, name, StringComparison.OrdinalIgnoreCase);
            // Nothing has changed since capture when the definition is the same, no earlier call
            // has rewritten the attributes and no placement needs checking.
            if (sameDefinition && !snapshot.Rebound && placement == null)
                return;

            BlockTableRecord replacement = current;
            if (!sameDefinition)
            {
                var blocks = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
                if (!blocks.Has(name))
                    throw new ArgumentException("MissingBlockDefinition");
                replacement = (BlockTableRecord)transaction.GetObject(blocks[name], OpenMode.ForRead);
                // Besides the checks Rebind makes, the replacement must share the current origin,
                // so the block transform maps both definitions from the same base point.
                if (replacement.IsLayout || replacement.IsFromExternalReference || replacement.IsDynamicBlock
                    || current.Annotative != replacement.Annotative
                    || current.Units != replacement.Units || current.Origin != replacement.Origin)
                {
                    throw new ArgumentException("IncompatibleBlockDefinition");
                }
                reference.BlockTableRecord = replacement.ObjectId;
            }

            bool layoutChanged = !sameDefinition;
            if (sameDefinition && !snapshot.Rebound && !layoutChanged)
                return;

            var newDefinitions = BlockAttributeSynchronizer.ReadDefinitions(replacement, transaction);
            // Runs once for each current context; a context that is not in the snapshot aborts the
            // rebind.
            ReadMoveContexts(reference, snapshot.Annotated, database, (nameOfContext, transform) =>
            {
                MoveContextLayout context;
                if (!snapshot.Contexts.TryGetValue(nameOfContext, out context))
                    throw new ArgumentException("MissingAnnotationContext");
                // When placement is given, the reference must already sit where placement puts it
                // for each context, within 1e-8 drawing units.
                if (placement != null)
                {
                    Point3d before = reference.Position;
                    if (before.DistanceTo(placement(nameOfContext, transform)) > 1e-8)
                        throw new ArgumentException("AnnotationPlacementFailed");
                }
                foreach (var layout in context.Attributes)
                {
                    AttachmentPoint justify = layout.Justify;
                    Vector3d displacement;
                    AttributeDefinition definition;
                    // A matched attribute moves by the change in its definition anchor in world
                    // space. For example, if the old anchor (0,0) was captured under a transform
                    // placing the block at (100,100), and the new anchor (5,0) now lies under a
                    // transform at (110,100), the displacement is (115,100) minus (100,100), which
                    // is (15,0), so a position of (102,103) becomes (117,103).
                    if (layout.HasDefinition && newDefinitions.TryGetValue(layout.Tag, out definition))
                    {
                        Point3d transformed = (definition.IsDefaultAlignment ? definition.Position : definition.AlignmentPoint)
                            .TransformBy(transform);
                        displacement = transformed - layout.DefinitionAnchor.TransformBy(context.Transform);
                        // Justification follows the new definition only if the attribute still had
                        // its old definition's justification; one the user changed is kept.
                        if (layout.Justify == layout.DefinitionJustify)
                            justify = definition.Justify;
                    }
                    else if (placement != null)
                    {
                        // An attribute without a matching definition moves only as far as the
                        // block origin moved between the two transforms.
                        var origin = Point3d.Origin;
                        displacement = origin.TransformBy(transform) - origin.TransformBy(context.Transform);
                    }
                    else
                    {
                        // Unmatched attributes stay where they are when no placement is given.
                        continue;
                    }

                    var attribute = (AttributeReference)transaction.GetObject(layout.Id, OpenMode.ForWrite);
                    if (layout.IsMText)
                    {
                        string contents;
                        using (MText original = attribute.MTextAttribute)
                            contents = original.Contents;

                        ApplyMoveGeometry(attribute, layout, displacement, justify, database);
                        using (MText text = attribute.MTextAttribute)
                        {
                            if (text.Contents != contents)
                                text.Contents = contents;
                            text.Attachment = justify;
                            text.Location = layout.MTextLocation + displacement;
                            attribute.MTextAttribute = text;
                        }
                    }
                    else
                    {
                        ApplyMoveGeometry(attribute, layout, displacement, justify, database);
                    }
                }
            });
            // Marks that the attributes now differ from the snapshot, so a later call with the
            // same definition reapplies it instead of returning early.
            snapshot.Rebound = true;
            reference.RecordGraphicsModified(true);
        }

        /// <summary>
        /// Writes justify first, because it decides whether the attribute is default-aligned and so
        /// whether the alignment point is set at all. Both points are offset from the captured
        /// values, not the current ones, so repeated calls do not add up their displacements.
        /// AdjustAlignment then recomputes the dependent point.
        /// </summary>
        private static void ApplyMoveGeometry(
            AttributeReference attribute,
            MoveAttributeLayout layout,
            Vector3d displacement,
            AttachmentPoint justify,
            Database database)
        {
            attribute.Justify = justify;
            attribute.Position = layout.Position + displacement;
            if (!attribute.IsDefaultAlignment)
                attribute.AlignmentPoint = layout.Anchor + displacement;
            attribute.AdjustAlignment(database);
        }

        /// <summary>
        /// Calls action once per annotation context. Annotative references are refused, so the only
        /// call is for the empty name with the reference's own block transform.
        /// </summary>
        private static void ReadMoveContexts(
            BlockReference reference,
            bool annotated,
            Database database,
            Action<string, Matrix3d> action)
        {
            if (annotated)
                throw new ArgumentException("AnnotativeBlocksNotSupportedInNanoCAD");
            action(string.Empty, reference.BlockTransform);
        }

        /// <summary>
        /// Placement data captured by CaptureForMove for one reference, with contexts keyed by name
        /// under ordinal comparison.
        /// </summary>
        internal sealed class MoveLayoutSnapshot
        {
            internal readonly ObjectId ReferenceId;
            internal readonly bool Annotated;
            /// <summary>
            /// Set once a rebind has written the attributes.
            /// </summary>
            internal bool Rebound;
            internal readonly Dictionary<string, MoveContextLayout> Contexts =
                new Dictionary<string, MoveContextLayout>(StringComparer.Ordinal);

            internal MoveLayoutSnapshot(ObjectId referenceId, bool annotated)
            {
                ReferenceId = referenceId;
                Annotated = annotated;
            }
        }

        internal sealed class MoveContextLayout
        {
            /// <summary>
            /// The reference's block transform at capture time, used to place the old definition
            /// anchors in world space.
            /// </summary>
            internal readonly Matrix3d Transform;
            internal readonly List<MoveAttributeLayout> Attributes = new List<MoveAttributeLayout>();

            internal MoveContextLayout(Matrix3d transform) { Transform = transform; }
        }

        internal sealed class MoveAttributeLayout
        {
            internal ObjectId Id;
            internal string Tag = string.Empty;
            /// <summary>
            /// Position and Anchor are world coordinates from capture time; displacements are
            /// always added to these values.
            /// </summary>
            internal Point3d Position;
            internal Point3d Anchor;
            /// <summary>
            /// The old definition's anchor in block coordinates, set only when HasDefinition is
            /// true.
            /// </summary>
            internal Point3d DefinitionAnchor;
            internal AttachmentPoint Justify;
            internal AttachmentPoint DefinitionJustify;
            internal bool IsMText;
            internal bool HasDefinition;
            /// <summary>
            /// Set only for multiline attributes.
            /// </summary>
            internal Point3d MTextLocation;
        }

        /// <summary>
        /// Builds a new block record called name from source and adds it to the table, appending
        /// one entity per operation in list order. An Arrow operation copies the source's nested
        /// arrow reference at the given position and rotation. A Frame operation copies its closed
        /// four-vertex polyline with the vertices replaced. Any other kind copies the source
        /// attribute definition for the operation's tag. It runs inside the caller's transaction,
        /// which either commits or discards the new record.
        /// </summary>
        private static BlockTableRecord Recover(
            BlockTable blocks,
            BlockTableRecord source,
            string name,
            List<BlockVariantOperation> operations,
            Database database,
            Transaction transaction)
        {
            if (operations.Count == 0)
                throw new ArgumentException("MissingBlockLayout");
            var definitions = BlockAttributeSynchronizer.ReadDefinitions(source, transaction);
            // The tags of the Attribute operations must equal the source's attribute definition
            // tags exactly, ignoring case, so every definition is placed and no unknown tag is
            // requested.
            var sourceTags = new HashSet<string>(operations
                .Where(operation => operation.Kind == "Attribute")
                .Select(operation => operation.Tag), StringComparer.OrdinalIgnoreCase);
            if (!sourceTags.SetEquals(definitions.Keys))
                throw new ArgumentException("UnsupportedSourceDefinition");

            ObjectId sourceArrowId = ObjectId.Null;
            ObjectId blockId = ObjectId.Null;
            ObjectId frameId = ObjectId.Null;
            // Every source entity must be the arrow reference, a closed four-vertex frame or a
            // non-constant attribute definition. The first block reference fixes the arrow
            // definition, and a later reference to that same definition replaces the chosen one. A
            // reference to any other definition falls through and is rejected. The last matching
            // frame is the one kept.
            foreach (ObjectId id in source)
            {
                var entity = transaction.GetObject(id, OpenMode.ForRead);
                var block = entity as BlockReference;
                if (block != null && (blockId.IsNull || blockId == block.BlockTableRecord))
                {
                    var candidate = (BlockTableRecord)transaction.GetObject(block.BlockTableRecord, OpenMode.ForRead);
                    if (!IsBaseArrow(candidate.Name))
                        throw new ArgumentException("UnsupportedSourceArrow");
                    sourceArrowId = id;
                    blockId = block.BlockTableRecord;
                    continue;
                }
                var polyline = entity as Polyline;
                if (polyline != null && polyline.Closed && polyline.NumberOfVertices == 4)
                {
                    frameId = id;
                    continue;
                }
                var attribute = entity as AttributeDefinition;
                if (attribute == null || attribute.Constant)
                    throw new ArgumentException("UnsupportedSourceDefinition");
            }
            if (sourceArrowId.IsNull)
                throw new ArgumentException("MissingSourceArrow");
            var source_arrow = (BlockReference)transaction.GetObject(sourceArrowId, OpenMode.ForRead);

            // The table is opened for write only after all source checks have passed.
            blocks.UpgradeOpen();
            // The origin, units, scaling and explode setting are copied from the source, so the
            // new record shares its base point and behaviour.
            var replacement = new BlockTableRecord { Name = name, Origin = source.Origin,
                Units = source.Units, BlockScaling = source.BlockScaling, Explodable = source.Explodable };
            blocks.Add(replacement);
            transaction.AddNewlyCreatedDBObject(replacement, true);
            foreach (var operation in operations)
            {
                Entity entity;
                if (operation.Kind == "Arrow")
                {
                    var arrow = (BlockReference)source_arrow.Clone();
                    arrow.Position = operation.Position;
                    arrow.Rotation = operation.Rotation;
                    entity = arrow;
                }
                else if (operation.Kind == "Frame")
                {
                    if (frameId.IsNull)
                        throw new ArgumentException("MissingSourceFrame");
                    var frame = (Polyline)((Polyline)transaction.GetObject(frameId, OpenMode.ForRead)).Clone();
                    // Vertices are overwritten starting at index 0, for as many points as the
                    // operation supplies.
                    for (int i = 0; i < operation.Frame.Length; i++)
                        frame.SetPointAt(i, operation.Frame[i]);
                    entity = frame;
                }
                else
                {
                    var attribute = (AttributeDefinition)definitions[operation.Tag].Clone();
                    attribute.Justify = operation.Alignment;
                    attribute.Position = operation.Position;
                    // Both points are set to the operation position, and AdjustAlignment below
                    // recomputes them for the chosen justification.
                    attribute.AlignmentPoint = operation.Position;
                    entity = attribute;
                }
                replacement.AppendEntity(entity);
                transaction.AddNewlyCreatedDBObject(entity, true);
                // Alignment is adjusted only after the definition has been added to the database,
                // because AdjustAlignment takes the database.
                var dependent = entity as AttributeDefinition;
                if (dependent != null)
                    dependent.AdjustAlignment(database);
            }
            // This check runs after the record is built; throwing here leaves the record in the
            // caller's uncommitted transaction.
            if (source.Annotative == AnnotativeStates.True)
                throw new ArgumentException("AnnotativeBlocksNotSupportedInNanoCAD");
            replacement.Annotative = AnnotativeStates.False;
            return replacement;
        }

        private static bool IsBaseArrow(string name)
        {
            return DeviationBlockNames.IsBaseArrow(name);
        }
    }
}
