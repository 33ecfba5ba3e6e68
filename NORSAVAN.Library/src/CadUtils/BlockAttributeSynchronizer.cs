/*
 * Keeps the attribute references of inserted blocks in step with their block's attribute
 * definitions, and works out insertion points from arrow rows in a definition. ReadDefinitions
 * builds the case-insensitive tag map that Synchronize then uses for each reference in the same
 * transaction. Each matched attribute is rebuilt from a template made at identity, then carried
 * into the reference's transform, and captured heights can override the result. VerticalArrowRows
 * reads the lowest and highest arrow offsets once, then derives insertion points from them for a
 * chosen peer side. BlockVariantOperation only holds per-variant placement values.
 */
using System.Collections.Generic;
using System.Linq;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace NORSAVAN.Library.CadUtils
{
    internal static class BlockAttributeSynchronizer
    {
        /// <summary>
        /// Empty map used by the four-argument overload, so no attribute keeps a captured height
        /// there.
        /// </summary>
        private static readonly IReadOnlyDictionary<ObjectId, double> NoPreservedHeights =
            new Dictionary<ObjectId, double>();

        internal static Dictionary<string, AttributeDefinition> ReadDefinitions(
            BlockTableRecord definition,
            Transaction transaction)
        {
            // Tags are compared ignoring case, so "Name" and "NAME" in one block count as
            // duplicates and cause the exception below.
            var definitions = new Dictionary<string, AttributeDefinition>(System.StringComparer.OrdinalIgnoreCase);
            foreach (ObjectId definitionId in definition)
            {
                if (definitionId.IsErased)
                {
                    continue;
                }

                var attributeDefinition = transaction.GetObject(definitionId, OpenMode.ForRead)
                    as AttributeDefinition;
                // Constant definitions are left out, so they are never matched against attribute
                // references.
                if (attributeDefinition?.Constant == true)
                {
                    continue;
                }

                if (attributeDefinition is null)
                {
                    continue;
                }

                if (definitions.ContainsKey(attributeDefinition.Tag))
                {
                    // The message has the form "AmbiguousAttributeTag:<block name>:<tag>", so
                    // callers can see which block and tag clashed.
                    throw new System.ArgumentException(
                        "AmbiguousAttributeTag:" + definition.Name + ":" + attributeDefinition.Tag);
                }

                definitions.Add(attributeDefinition.Tag, attributeDefinition);
            }

            return definitions;
        }

        internal static void Synchronize(
            BlockReference reference,
            Dictionary<string, AttributeDefinition> definitions,
            Database database,
            Transaction transaction)
        {
            Synchronize(reference, definitions, database, transaction, NoPreservedHeights);
        }

        // Synchronizes persisted attributes against the live definition, but preserves the effective rendered
        // height of rows listed in preservedHeights. Preserving the captured height makes repeated updates
        // an idempotent fixed point.
        internal static void Synchronize(
            BlockReference reference,
            Dictionary<string, AttributeDefinition> definitions,
            Database database,
            Transaction transaction,
            IReadOnlyDictionary<ObjectId, double> preservedHeights)
        {
            var transform = reference.BlockTransform;
            var changed = false;
            foreach (ObjectId attributeId in reference.AttributeCollection)
            {
                if (attributeId.IsErased)
                {
                    continue;
                }

                var attribute = (AttributeReference)transaction.GetObject(attributeId, OpenMode.ForRead);
                // References whose tag has no definition are left unchanged and do not set the
                // changed flag.
                if (!definitions.TryGetValue(attribute.Tag, out var definition))
                {
                    continue;
                }

                // For a "[T]" row showing a per-mille sign the factor is 0.8; every other row gets
                // 1.0.
                var indexHeightFactor = IndexHeightFactor(attribute);
                // MText contents are captured before the reset below, so the existing formatting
                // codes can be put back afterwards.
                var oldText = string.Empty;
                if (attribute.IsMTextAttribute)
                {
                    using var existingMText = attribute.MTextAttribute;
                    oldText = existingMText.Contents;
                }

                // The template is built at identity, so it holds definition-local geometry.
                // ResetLocalGeometry copies those values, and SetAttributeFromBlock then applies
                // the reference transform once on top of them.
                using var template = new AttributeReference();
                template.SetAttributeFromBlock(definition, Matrix3d.Identity);
                template.TextString = attribute.TextString;
                // Scales the definition height, e.g. 2.5 becomes 2.0 for a factor of 0.8.
                template.Height *= indexHeightFactor;
                if (!attribute.IsWriteEnabled)
                {
                    attribute.UpgradeOpen();
                }

                // Set for every matched attribute, whether or not any value actually differs.
                changed = true;
                ResetLocalGeometry(attribute, template);
                attribute.SetAttributeFromBlock(transform);
                // Restore the pre-existing rendered height when known (the captured value wins
                // over the template value above). AdjustAlignment then runs the alignment math
                // at the restored height so the text stays visually anchored.
                if (preservedHeights.TryGetValue(attributeId, out var preservedHeight))
                {
                    attribute.Height = preservedHeight;
                }

                attribute.AdjustAlignment(database);
                if (!attribute.IsMTextAttribute)
                {
                    continue;
                }

                attribute.UpdateMTextAttribute();
                // A single-line template has no MText width to copy, so the attribute keeps what
                // UpdateMTextAttribute produced.
                if (!template.IsMTextAttribute)
                {
                    continue;
                }

                using var newMText = template.MTextAttribute;
                using var attributeMText = attribute.MTextAttribute;
                // The width is carried into reference space by the X-axis scale and shrunk with
                // the height. Example: template width 40, X scale 2, factor 0.8 gives 64.
                attributeMText.Width = newMText.Width
                                       * transform.CoordinateSystem3d.Xaxis.Length
                                       * indexHeightFactor;
                // Puts back the contents captured earlier, and the assignment below writes the
                // edited MText into the attribute.
                attributeMText.Contents = oldText;
                attribute.MTextAttribute = attributeMText;
            }

            // Write access and the graphics flag are taken only when at least one attribute was
            // matched, and only once per reference.
            if (!changed)
            {
                return;
            }

            if (!reference.IsWriteEnabled)
            {
                reference.UpgradeOpen();
            }

            reference.RecordGraphicsModified(true);
        }

        private static double IndexHeightFactor(AttributeReference attribute)
        {
            // Only the "[T]" and "[M]" tags can be shrunk; any other tag returns 1.0.
            if (!System.StringComparer.OrdinalIgnoreCase.Equals(attribute.Tag, "[T]") &&
                !System.StringComparer.OrdinalIgnoreCase.Equals(attribute.Tag, "[M]"))
            {
                return 1.0;
            }

            var text = attribute.TextString;
            if (attribute.IsMTextAttribute)
            {
                using var mtext = attribute.MTextAttribute;
                text = mtext.Text;
            }

            // Matches either the literal per-mille character or its MText escape "\U+2030",
            // because MText may store the sign in either form.
            if (text.IndexOf('‰') < 0 &&
                text.IndexOf("\\U+2030", System.StringComparison.OrdinalIgnoreCase) < 0)
            {
                return 1.0;
            }

            return 0.8;
        }

        private static void ResetLocalGeometry(AttributeReference attribute, AttributeReference template)
        {
            attribute.Normal = template.Normal;
            attribute.Justify = template.Justify;
            attribute.Position = template.Position;
            // The alignment point is copied only for non-default justification, where it, not
            // Position, anchors the text.
            if (!template.IsDefaultAlignment)
            {
                attribute.AlignmentPoint = template.AlignmentPoint;
            }

            attribute.Height = template.Height;
            attribute.Rotation = template.Rotation;
            // Only stamp template width factor / oblique values when they actually diverge, so unchanged
            // attributes skip the write.
            if (System.Math.Abs(attribute.WidthFactor - template.WidthFactor) > 1e-12)
            {
                attribute.WidthFactor = template.WidthFactor;
            }

            if (System.Math.Abs(attribute.Oblique - template.Oblique) > 1e-12)
            {
                attribute.Oblique = template.Oblique;
            }

            // Thickness and the mirror flags are always stamped, whatever their current values.
            attribute.Thickness = template.Thickness;
            attribute.IsMirroredInX = template.IsMirroredInX;
            attribute.IsMirroredInY = template.IsMirroredInY;
        }
    }

    internal sealed class BlockVariantOperation
    {
        internal string Kind = string.Empty;
        internal string Tag = string.Empty;
        internal Point3d Position;
        internal double Rotation;
        internal AttachmentPoint Alignment;
        /// <summary>
        /// Defaults to an empty array, like the empty strings above, so new instances hold no null
        /// fields.
        /// </summary>
        internal Point2d[] Frame = System.Array.Empty<Point2d>();
    }

    // Converts arrow anchors in a block definition into insertion points for a selected side.
    internal struct VerticalArrowRows
    {
        private readonly double lowest;
        private readonly double highest;

        private VerticalArrowRows(double lowest, double highest)
        {
            this.lowest = lowest;
            this.highest = highest;
        }

        internal static VerticalArrowRows Read(
            BlockTableRecord definition,
            Transaction transaction)
        {
            // Infinite starting values mark "no arrow found yet", so the first arrow sets both
            // bounds.
            var lowest = double.PositiveInfinity;
            var highest = double.NegativeInfinity;
            foreach (ObjectId id in definition)
            {
                var reference = transaction.GetObject(id, OpenMode.ForRead) as BlockReference;
                // Only nested block references whose name passes the base-arrow check count toward
                // the rows.
                if (reference is null || !DeviationBlockNames.IsBaseArrow(reference.Name))
                {
                    continue;
                }

                // The offset is measured from the definition origin, so it matches the block's
                // local Y axis.
                var local = reference.Position.Y - definition.Origin.Y;
                lowest = System.Math.Min(lowest, local);
                highest = System.Math.Max(highest, local);
            }

            // With no arrows both rows stay 0 in the default value, and InsertionAt then returns
            // end unchanged.
            return double.IsPositiveInfinity(lowest)
                ? default(VerticalArrowRows)
                : new VerticalArrowRows(lowest, highest);
        }

        internal Point3d InsertionAt(
            Point3d end,
            Matrix3d transform,
            Matrix3d peerTransform,
            int peerSide)
        {
            // The block's local up direction carries the reference's rotation and scale, so one
            // unit of row offset maps to its length in the drawing.
            var upward = new Vector3d(0, 1, 0).TransformBy(transform);
            var peerHorizontal = new Vector3d(peerSide, 0, 0).TransformBy(peerTransform);
            // The sign of this dot product tells whether the peer's chosen side points along or
            // against this block's up direction.
            var cross = upward.DotProduct(peerHorizontal);
            // The tolerance scales with both vector lengths, so near-perpendicular directions are
            // treated the same at any drawing scale.
            if (System.Math.Abs(cross) <= 1e-10 * upward.Length * peerHorizontal.Length)
            {
                return end;
            }

            // Example: highest 5, upward (0,2,0) and end (10,20,0) give an insertion point of
            // (10,10,0), which puts the top arrow row on end.
            var local = cross > 0 ? highest : lowest;
            return end - local * upward;
        }
    }
}
