/*
 * Builds and swaps block definitions for deviation-marker variants in a drawing, and moves their
 * attributes to fit. Recover creates a missing variant by cloning the arrow, frame and attribute
 * definitions of an existing source definition and placing them as a list of layout operations
 * directs. EnsureDefinition and Rebind each run this in their own transaction and commit it, and
 * Rebind also points a reference at the variant and writes attribute edits. For moves,
 * CaptureForMove records the attribute layout of each annotation scale into a snapshot, and
 * RebindForMove later swaps the definition and shifts each attribute by how far its definition
 * anchor moved, so manual offsets are kept. InMoveContexts visits scales by making each one
 * current and then restores the previous scale.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace NORSAVAN.Library.CadUtils;

internal static class BlockVariantService
{
    /// <summary>
    /// Returns at once when the target already exists; otherwise the source must be an ordinary
    /// block, neither a layout nor an external reference. If Recover throws, the transaction is
    /// disposed without Commit, so no partial definition is kept.
    /// </summary>
    internal static void EnsureDefinition(Database database, string sourceName, string targetName, List<BlockVariantOperation> operations)
    {
        if (!DeviationBlockNames.IsVariant(sourceName) || !DeviationBlockNames.IsVariant(targetName)) throw new ArgumentException("UnsupportedBlockName");
        using var transaction = database.TransactionManager.StartTransaction();
        var blocks = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
        if (blocks.Has(targetName)) return;
        if (!blocks.Has(sourceName)) throw new ArgumentException("MissingSourceDefinition");
        var source = (BlockTableRecord)transaction.GetObject(blocks[sourceName], OpenMode.ForRead);
        if (source.IsLayout || source.IsFromExternalReference) throw new ArgumentException("UnsupportedSourceDefinition");
        Recover(blocks, source, targetName, operations, database, transaction);
        transaction.Commit();
    }

    /// <summary>
    /// Edits map a tag to new text and a colour index, and a negative index leaves the colour as it
    /// is. An existing definition with the given name is reused; otherwise one is recovered from
    /// the reference's current definition.
    /// </summary>
    internal static void Rebind(Database database, ObjectId referenceId, string name, List<BlockVariantOperation> operations,
        Dictionary<string, Tuple<string, short>> edits)
    {
        if (!DeviationBlockNames.IsVariant(name)) throw new ArgumentException("UnsupportedBlockName");
        if (referenceId.IsNull || referenceId.Database != database) throw new ArgumentException("InvalidBlockReference");
        using var transaction = database.TransactionManager.StartTransaction();
        var reference = transaction.GetObject(referenceId, OpenMode.ForWrite) as BlockReference;
        if (reference == null || reference.IsDynamicBlock || !DeviationBlockNames.IsVariant(reference.Name))
            throw new ArgumentException("UnsupportedBlockReference");
        var current = (BlockTableRecord)transaction.GetObject(reference.BlockTableRecord, OpenMode.ForRead);
        var blocks = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
        var replacement = blocks.Has(name)
            ? (BlockTableRecord)transaction.GetObject(blocks[name], OpenMode.ForRead)
            : Recover(blocks, current, name, operations, database, transaction);
        // The swap is refused unless the annotative state and insertion units of both definitions
        // match.
        if (current.Annotative != replacement.Annotative || current.Units != replacement.Units)
            throw new ArgumentException("IncompatibleBlockDefinition");
        var definitions = BlockAttributeSynchronizer.ReadDefinitions(replacement, transaction);
        var attributes = new Dictionary<string, AttributeReference>(StringComparer.OrdinalIgnoreCase);
        // Heights are keyed by attribute ObjectId and read before the swap, then handed to
        // Synchronize afterwards.
        var heights = new Dictionary<ObjectId, double>();
        foreach (ObjectId id in reference.AttributeCollection)
        {
            var item = (AttributeReference)transaction.GetObject(id, OpenMode.ForRead);
            // Dictionary.Add throws when two attributes share a tag, ignoring case, so duplicate
            // tags end the call here.
            attributes.Add(item.Tag, item);
            heights.Add(id, item.Height);
        }
        // The reference must carry exactly the replacement's tags, and every edit key must name
        // one of them; for example, definitions A and B with edits for C throw.
        if (definitions.Count != attributes.Count || !attributes.Keys.All(definitions.ContainsKey) ||
            !edits.Keys.All(attributes.ContainsKey))
            throw new ArgumentException("IncompatibleAttributes");
        // The definition is swapped before the edits and the synchronization, so both work against
        // the replacement.
        reference.BlockTableRecord = replacement.ObjectId;
        foreach (var edit in edits)
        {
            var attribute = attributes[edit.Key];
            // Attributes were opened for read above, so each edited one is upgraded before
            // writing.
            if (!attribute.IsWriteEnabled) attribute.UpgradeOpen();
            attribute.TextString = edit.Value.Item1;
            if (edit.Value.Item2 >= 0) attribute.ColorIndex = edit.Value.Item2;
            // MText attributes have their multiline text rebuilt after the text string changes.
            if (attribute.IsMTextAttribute) attribute.UpdateMTextAttribute();
        }
        BlockAttributeSynchronizer.Synchronize(reference, definitions, database, transaction, heights);
        transaction.Commit();
    }

    /// <summary>
    /// Contexts is keyed by annotation scale name, compared ordinally, and a non-annotative block
    /// has a single entry under the empty string. Rebound stays false until a rebind has applied
    /// the layout once.
    /// </summary>
    internal sealed class MoveLayoutSnapshot
    {
        internal readonly ObjectId ReferenceId;
        internal readonly bool Annotated;
        internal bool Rebound;
        internal readonly Dictionary<string, MoveContextLayout> Contexts = new(StringComparer.Ordinal);

        internal MoveLayoutSnapshot(ObjectId referenceId, bool annotated)
        {
            ReferenceId = referenceId;
            Annotated = annotated;
        }
    }

    /// <summary>
    /// Holds the reference's BlockTransform as it was in one context at capture time, together with
    /// that context's attribute layouts.
    /// </summary>
    internal sealed class MoveContextLayout
    {
        internal readonly Matrix3d Transform;
        internal readonly List<MoveAttributeLayout> Attributes = new();

        internal MoveContextLayout(Matrix3d transform)
        {
            Transform = transform;
        }
    }

    /// <summary>
    /// Position, Anchor and MTextLocation are the attribute reference's points at capture.
    /// DefinitionAnchor is in block coordinates and is set only when HasDefinition is true. For
    /// MText, Justify holds the MText attachment.
    /// </summary>
    internal sealed class MoveAttributeLayout
    {
        internal ObjectId Id;
        internal string Tag = string.Empty;
        internal Point3d Position;
        internal Point3d Anchor;
        internal Point3d DefinitionAnchor;
        internal AttachmentPoint Justify;
        internal AttachmentPoint DefinitionJustify;
        internal bool IsMText;
        internal bool HasDefinition;
        internal Point3d MTextLocation;
    }

    /// <summary>
    /// Records one layout per visited context. An attribute whose tag has no definition is skipped
    /// unless includeUnmatched is set and the block is annotative; in that case it is kept with
    /// HasDefinition false.
    /// </summary>
    internal static MoveLayoutSnapshot CaptureForMove(BlockReference reference, Database database, Transaction transaction, bool includeUnmatched = false)
    {
        if (!DeviationBlockNames.IsVariant(reference.Name)) throw new ArgumentException("UnsupportedBlockName");
        var current = (BlockTableRecord)transaction.GetObject(reference.BlockTableRecord, OpenMode.ForRead);
        var definitions = BlockAttributeSynchronizer.ReadDefinitions(current, transaction);
        var snapshot = new MoveLayoutSnapshot(reference.ObjectId, current.Annotative == AnnotativeStates.True);
        InMoveContexts(reference, snapshot.Annotated, database, (name, transform) =>
        {
            var layout = new MoveContextLayout(transform);
            foreach (ObjectId id in reference.AttributeCollection)
            {
                var attribute = (AttributeReference)transaction.GetObject(id, OpenMode.ForRead);
                // TryGetValue leaves definition null when the tag is not defined.
                definitions.TryGetValue(attribute.Tag, out var definition);
                if (definition == null && (!includeUnmatched || !snapshot.Annotated)) continue;
                var item = new MoveAttributeLayout
                {
                    Id = id,
                    Tag = attribute.Tag,
                    HasDefinition = definition != null,
                    Position = attribute.Position,
                    Anchor = attribute.IsDefaultAlignment ? attribute.Position : attribute.AlignmentPoint,
                    Justify = attribute.Justify,
                    IsMText = attribute.IsMTextAttribute,
                };
                if (definition != null)
                {
                    item.DefinitionAnchor = definition.IsDefaultAlignment ? definition.Position : definition.AlignmentPoint;
                    item.DefinitionJustify = definition.Justify;
                }
                if (item.IsMText)
                {
                    // The MText returned here is disposed after its location and attachment have
                    // been copied.
                    using var text = attribute.MTextAttribute;
                    item.MTextLocation = text.Location;
                    item.Justify = text.Attachment;
                }
                layout.Attributes.Add(item);
            }
            snapshot.Contexts.Add(name, layout);
        });
        return snapshot;
    }

    /// <summary>
    /// Translates the reference to position, or to placement's result for the empty context when a
    /// placement is given. Placement is passed on only for annotative blocks, so other blocks
    /// ignore it during the rebind.
    /// </summary>
    internal static void MoveForPreview(BlockReference reference, string name, Point3d position,
        MoveLayoutSnapshot snapshot, Database database, Transaction transaction,
        Func<string, Matrix3d, Point3d>? placement = null)
    {
        var target = placement == null ? position : placement(string.Empty, reference.BlockTransform);
        reference.TransformBy(Matrix3d.Displacement(target - reference.Position));
        RebindForMove(reference, name, snapshot, database, transaction, snapshot.Annotated ? placement : null);
        reference.RecordGraphicsModified(true);
    }

    /// <summary>
    /// Moves only the grip lying within 1e-9 of the insertion point, and does not transform the
    /// whole reference; callers use this with each annotation scale made current in turn. It throws
    /// when no such grip exists.
    /// </summary>
    private static void MoveInsertionGrip(BlockReference reference, Vector3d offset)
    {
        using var points = new Point3dCollection();
        reference.GetGripPoints(points, new IntegerCollection(), new IntegerCollection());
        for (var i = 0; i < points.Count; i++)
            if (points[i].DistanceTo(reference.Position) <= 1e-9)
            {
                reference.MoveGripPointsAt(new IntegerCollection { i }, offset);
                return;
            }
        throw new ArgumentException("MissingInsertionGrip");
    }

    /// <summary>
    /// Captures a fresh snapshot and rebinds at once. With the same name and no placement, this
    /// returns early because the snapshot has not been rebound yet.
    /// </summary>
    internal static void RebindForMove(BlockReference reference, string name, Database database, Transaction transaction)
    {
        RebindForMove(reference, name, CaptureForMove(reference, database, transaction), database, transaction);
    }

    /// <summary>
    /// Names are compared without case. The replacement must be a plain, non-dynamic block matching
    /// the current one in annotative state, units and origin.
    /// </summary>
    private static void RebindForMove(BlockReference reference, string name, MoveLayoutSnapshot snapshot, Database database, Transaction transaction,
        Func<string, Matrix3d, Point3d>? placement = null)
    {
        if (!DeviationBlockNames.IsVariant(reference.Name) || !DeviationBlockNames.IsVariant(name)) throw new ArgumentException("UnsupportedBlockName");
        if (snapshot.ReferenceId != reference.ObjectId) throw new ArgumentException("InvalidBlockReference");
        var current = (BlockTableRecord)transaction.GetObject(reference.BlockTableRecord, OpenMode.ForRead);
        var changed = !string.Equals(current.Name, name, StringComparison.OrdinalIgnoreCase);
        // Nothing is needed when the name is unchanged, no layout was applied before and there is
        // no placement. After an earlier rebind to another name, returning to the original still
        // reapplies the captured layout.
        if (!changed && !snapshot.Rebound && placement == null) return;
        var replacement = current;
        if (changed)
        {
            var blocks = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
            if (!blocks.Has(name)) throw new ArgumentException("MissingBlockDefinition");
            replacement = (BlockTableRecord)transaction.GetObject(blocks[name], OpenMode.ForRead);
            if (replacement.IsLayout || replacement.IsFromExternalReference || replacement.IsDynamicBlock ||
                current.Annotative != replacement.Annotative || current.Units != replacement.Units ||
                current.Origin != replacement.Origin)
                throw new ArgumentException("IncompatibleBlockDefinition");
            reference.BlockTableRecord = replacement.ObjectId;
        }
        var adjustedContexts = false;
        // Shifts the insertion grip in each scale that placement puts elsewhere, and records
        // whether any scale moved.
        if (placement != null)
            InMoveContexts(reference, true, database, (context, transform) =>
            {
                var displacement = placement(context, transform) - reference.Position;
                if (displacement.Length <= 1e-9) return;
                MoveInsertionGrip(reference, displacement);
                adjustedContexts = true;
            });
        // Returns again when a placement was given but every scale was already within tolerance.
        if (!changed && !snapshot.Rebound && !adjustedContexts) return;
        var definitions = BlockAttributeSynchronizer.ReadDefinitions(replacement, transaction);
        InMoveContexts(reference, snapshot.Annotated, database, (nameOfContext, transform) =>
        {
            // Every scale the reference has now must have been captured, so a scale added after
            // capture throws.
            if (!snapshot.Contexts.TryGetValue(nameOfContext, out var layout)) throw new ArgumentException("MissingAnnotationContext");
            if (placement != null)
            {
                var inserted = reference.Position;
                // Checks that the grip move put the insertion point within 1e-8 of the requested
                // place in this scale.
                if (inserted.DistanceTo(placement(nameOfContext, transform)) > 1e-8)
                    throw new ArgumentException("AnnotationPlacementFailed");
            }
            foreach (var layoutAttribute in layout.Attributes)
            {
                var alignment = layoutAttribute.Justify;
                Vector3d displacement;
                // The offset is the new definition anchor under the current transform minus the
                // old one under the captured transform. For example, an old anchor (0,2,0), a new
                // one (3,2,0) and identity transforms give (3,0,0), so a hand-moved attribute
                // keeps its own offset. The definition's justification is adopted only when the
                // captured one was still the definition's.
                if (layoutAttribute.HasDefinition && definitions.TryGetValue(layoutAttribute.Tag, out var definition))
                {
                    var transformedAnchor = (definition.IsDefaultAlignment ? definition.Position : definition.AlignmentPoint).TransformBy(transform);
                    displacement = transformedAnchor - layoutAttribute.DefinitionAnchor.TransformBy(layout.Transform);
                    if (layoutAttribute.Justify == layoutAttribute.DefinitionJustify) alignment = definition.Justify;
                }
                else if (placement != null)
                {
                    // Attributes without a definition follow the block origin, by how far it moved
                    // between the captured transform and the current one.
                    var source = new Point3d(0, 0, 0);
                    displacement = source.TransformBy(transform) - source.TransformBy(layout.Transform);
                }
                else continue;
                var attribute = (AttributeReference)transaction.GetObject(layoutAttribute.Id, OpenMode.ForWrite);
                if (!layoutAttribute.IsMText)
                {
                    ApplyMoveGeometry(attribute, layoutAttribute, displacement, alignment, database);
                    continue;
                }
                string contents;
                // Contents are read before the geometry change and written back afterwards if they
                // differ.
                using (var original = attribute.MTextAttribute) contents = original.Contents;
                ApplyMoveGeometry(attribute, layoutAttribute, displacement, alignment, database);
                using var text = attribute.MTextAttribute;
                if (text.Contents != contents) text.Contents = contents;
                text.Attachment = alignment;
                // The MText box is shifted by the same displacement from its captured location,
                // and the edited MText is assigned back to the attribute.
                text.Location = layoutAttribute.MTextLocation + displacement;
                attribute.MTextAttribute = text;
            }
        });
        // Marks the snapshot so that later calls with an unchanged name still reapply the layout.
        snapshot.Rebound = true;
        reference.RecordGraphicsModified(true);
    }

    /// <summary>
    /// Justification is set first because IsDefaultAlignment depends on it, so the alignment point
    /// is written only for non-default alignment. AdjustAlignment then recomputes the text
    /// geometry.
    /// </summary>
    private static void ApplyMoveGeometry(AttributeReference attribute, MoveAttributeLayout layout,
        Vector3d displacement, AttachmentPoint justify, Database database)
    {
        attribute.Justify = justify;
        attribute.Position = layout.Position + displacement;
        if (!attribute.IsDefaultAlignment) attribute.AlignmentPoint = layout.Anchor + displacement;
        attribute.AdjustAlignment(database);
    }

    /// <summary>
    /// For an annotative block, the action runs once for each annotation scale the reference has,
    /// with that scale current and its name passed in. Otherwise it runs once with the current
    /// scale and an empty name.
    /// </summary>
    private static void InMoveContexts(BlockReference reference, bool annotated, Database database, Action<string, Matrix3d> action)
    {
        var contexts = database.ObjectContextManager.GetContextCollection("ACDB_ANNOTATIONSCALES");
        var current = contexts.CurrentContext;
        var all = annotated
            ? contexts.OfType<AnnotationScale>().Where(reference.HasContext).ToArray()
            : new[] { current };
        try
        {
            // The throw sits inside the try so that the finally blocks still restore the scale and
            // dispose the objects.
            if (all.Length == 0) throw new ArgumentException("MissingAnnotationContext");
            foreach (var context in all)
            {
                if (annotated) contexts.CurrentContext = context;
                action(annotated ? context.Name : string.Empty, reference.BlockTransform);
            }
        }
        finally
        {
            try
            {
                if (annotated) contexts.CurrentContext = current;
            }
            finally
            {
                // The nested finally disposes the scale objects even if restoring the current
                // scale fails.
                if (annotated) foreach (var context in all) context.Dispose();
                current?.Dispose();
            }
        }
    }

    /// <summary>
    /// The attribute tags named by "Attribute" operations must equal the source's tags, ignoring
    /// case. The source may hold only references to a single arrow definition whose name passes
    /// IsBaseArrow, closed four-vertex polylines and non-constant attribute definitions.
    /// </summary>
    private static BlockTableRecord Recover(BlockTable blocks, BlockTableRecord source, string name,
        List<BlockVariantOperation> operations, Database database, Transaction transaction)
    {
        if (operations.Count == 0) throw new ArgumentException("MissingBlockLayout");
        var definitions = BlockAttributeSynchronizer.ReadDefinitions(source, transaction);
        if (!new HashSet<string>(operations.Where(operation => operation.Kind == "Attribute").Select(operation => operation.Tag),
                StringComparer.OrdinalIgnoreCase).SetEquals(definitions.Keys))
            throw new ArgumentException("UnsupportedSourceDefinition");
        var arrowId = ObjectId.Null;
        var arrowDef = ObjectId.Null;
        var frameId = ObjectId.Null;
        foreach (ObjectId id in source)
            switch (transaction.GetObject(id, OpenMode.ForRead))
            {
                // A reference to a different block than the first arrow's fails this guard and
                // reaches the default case, which throws.
                case BlockReference arrow when arrowDef.IsNull || arrowDef == arrow.BlockTableRecord:
                    if (!IsBaseArrow(((BlockTableRecord)transaction.GetObject(arrow.BlockTableRecord, OpenMode.ForRead)).Name))
                        throw new ArgumentException("UnsupportedSourceArrow");
                    arrowId = id;
                    arrowDef = arrow.BlockTableRecord;
                    break;
                // When several frames match, the last one found is used as the template.
                case Polyline frame when frame.Closed && frame.NumberOfVertices == 4:
                    frameId = id;
                    break;
                case AttributeDefinition attribute when !attribute.Constant:
                    break;
                default:
                    throw new ArgumentException("UnsupportedSourceDefinition");
            }
        if (arrowId.IsNull) throw new ArgumentException("MissingSourceArrow");
        var sourceArrow = (BlockReference)transaction.GetObject(arrowId, OpenMode.ForRead);
        // The block table was opened for read, so it is upgraded before the new record is added.
        blocks.UpgradeOpen();
        var block = new BlockTableRecord { Name = name, Origin = source.Origin, Units = source.Units, BlockScaling = source.BlockScaling, Explodable = source.Explodable };
        blocks.Add(block);
        transaction.AddNewlyCreatedDBObject(block, true);
        // "Arrow" clones the arrow reference found in the source at the given position and
        // rotation. "Frame" clones the frame and overwrites its vertices in order. Any other kind
        // is treated as an attribute and needs a Tag from the source.
        foreach (var operation in operations)
        {
            Entity entity;
            switch (operation.Kind)
            {
                case "Arrow":
                    var arrowCopy = (BlockReference)sourceArrow.Clone();
                    arrowCopy.Position = operation.Position;
                    arrowCopy.Rotation = operation.Rotation;
                    entity = arrowCopy;
                    break;
                case "Frame":
                    if (frameId.IsNull) throw new ArgumentException("MissingSourceFrame");
                    var polyline = (Polyline)((Polyline)transaction.GetObject(frameId, OpenMode.ForRead)).Clone();
                    for (var i = 0; i < operation.Frame!.Length; i++) polyline.SetPointAt(i, operation.Frame[i]);
                    entity = polyline;
                    break;
                default:
                    var attributeCopy = (AttributeDefinition)definitions[operation.Tag!].Clone();
                    attributeCopy.Justify = operation.Alignment;
                    attributeCopy.Position = operation.Position;
                    // The position and alignment point both get the operation's point, and
                    // AdjustAlignment below recomputes the text geometry for the chosen
                    // justification.
                    attributeCopy.AlignmentPoint = operation.Position;
                    entity = attributeCopy;
                    break;
            }
            block.AppendEntity(entity);
            transaction.AddNewlyCreatedDBObject(entity, true);
            // Alignment is adjusted only after the definition has been appended and registered
            // with the transaction.
            if (entity is AttributeDefinition definition) definition.AdjustAlignment(database);
        }
        // The annotative state is copied from the source after all entities are appended.
        block.Annotative = source.Annotative;
        return block;
    }

    /// <summary>
    /// Delegates the arrow check on the source's nested block name to
    /// DeviationBlockNames.IsBaseArrow.
    /// </summary>
    private static bool IsBaseArrow(string name)
    {
        return DeviationBlockNames.IsBaseArrow(name);
    }
}
