/*
 * Re-applies block definition attribute settings to the attributes of an existing block reference
 * while keeping each attribute's text. ReadDefinitions builds a case-insensitive tag map from a
 * block definition. Synchronize walks the reference's attributes and matches them by tag. For each
 * match it builds a throwaway attribute from the matching definition as a template, copies its
 * local geometry onto the real attribute, then re-applies the reference's block transform.
 * Caller-supplied heights can override the result, tags [T] and [M] get a reduced height when they
 * hold a per-mille sign, and all work happens in the caller's transaction.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using System.Collections.Generic;
using System;
using System.Windows.Controls;
using System.Windows.Media.TextFormatting;

namespace NORSAVAN.Library.CadUtils
{
    internal static class BlockAttributeSynchronizer
    {
        /// <summary>
        /// Skips erased ids, entities that are not attribute definitions and constant definitions,
        /// so only definitions that produce attribute references are mapped. Tags are compared
        /// ignoring case, so "Level" and "LEVEL" in one block count as duplicates and throw an
        /// ArgumentException naming the block and the tag.
        /// </summary>
        internal static Dictionary<string, AttributeDefinition> ReadDefinitions(
            BlockTableRecord definition,
            Transaction transaction)
        {
            var result = new Dictionary<string, AttributeDefinition>(StringComparer.OrdinalIgnoreCase);
            foreach (ObjectId id in definition)
            {
                if (id.IsErased || !(transaction.GetObject(id, OpenMode.ForRead)
                    is AttributeDefinition item) || item.Constant)
                    continue;
                if (result.ContainsKey(item.Tag))
                    throw new ArgumentException("AmbiguousAttributeTag:" +
                        definition.Name + ":" + item.Tag);
                result.Add(item.Tag, item);
            }
            return result;
        }

        internal static void Synchronize(
            BlockReference reference,
            Dictionary<string, AttributeDefinition> definitions,
            Database database,
            Transaction transaction)
        {
            Synchronize(reference, definitions, database, transaction,
                NoPreservedHeights);
        }

        /// <summary>
        /// Only attributes whose tag is in definitions are touched; others keep their current
        /// state. Each match is reset to the definition's untransformed geometry, and
        /// SetAttributeFromBlock(transform) then places it in the reference's space. Multiline
        /// contents are captured before the reset and written back afterwards.
        /// </summary>
        internal static void Synchronize(
            BlockReference reference,
            Dictionary<string, AttributeDefinition> definitions,
            Database database,
            Transaction transaction,
            IReadOnlyDictionary<ObjectId, Double> preservedHeights)
        {
            Matrix3d transform = reference.BlockTransform;
            Boolean changed = false;
            foreach (ObjectId id in reference.AttributeCollection)
            {
                if (id.IsErased)
                    continue;
                AttributeReference attribute = (AttributeReference)transaction.GetObject(
                    id, OpenMode.ForRead);
                if (!definitions.TryGetValue(attribute.Tag, out AttributeDefinition definition))
                    continue;
                Double heightFactor = IndexHeightFactor(attribute);
                String expectedMText = String.Empty;
                if (attribute.IsMTextAttribute)
                    using (MText current = attribute.MTextAttribute)
                        expectedMText = current.Contents;
                using (AttributeReference current = new AttributeReference())
                {
                    current.SetAttributeFromBlock(definition, Matrix3d.Identity);
                    current.TextString = attribute.TextString;
                    // Example: a definition height of 2.5 with factor 0.8 gives a template height
                    // of 2.0, which ResetLocalGeometry then copies to the attribute.
                    current.Height *= heightFactor;
                    if (!attribute.IsWriteEnabled)
                        attribute.UpgradeOpen();
                    // Set for every matched attribute, so any match marks the reference's graphics
                    // as modified below.
                    changed = true;
                    ResetLocalGeometry(attribute, current);
                    attribute.SetAttributeFromBlock(transform);
                    // A height supplied for this attribute's ObjectId replaces the transformed
                    // height, before alignment is recomputed from it.
                    if (preservedHeights.TryGetValue(id, out Double preservedHeight))
                        attribute.Height = preservedHeight;
                    attribute.AdjustAlignment(database);
                    if (attribute.IsMTextAttribute)
                    {
                        attribute.UpdateMTextAttribute();
                        if (current.IsMTextAttribute)
                            using (MText template = current.MTextAttribute)
                            using (MText owner = attribute.MTextAttribute)
                            {
                                // Width follows the template width scaled by the block's X-axis
                                // length and the height factor; e.g. width 10, X-axis length 2 and
                                // factor 0.8 give 16.
                                owner.Width = template.Width * transform
                                    .CoordinateSystem3d.Xaxis.Length * heightFactor;
                                // Writes back the contents read before the reset, then reassigns
                                // the MText so the attribute stores the edited copy.
                                owner.Contents = expectedMText;
                                attribute.MTextAttribute = owner;
                            }
                    }
                }
            }
            if (changed)
            {
                if (!reference.IsWriteEnabled)
                    reference.UpgradeOpen();
                reference.RecordGraphicsModified(true);
            }
        }

        /// <summary>
        /// Returns 0.8 only for tags [T] or [M] (any case) whose text contains the per-mille
        /// character or its "\U+2030" escape; every other attribute gets 1.0. For multiline
        /// attributes the plain Text of the MText is searched instead of TextString.
        /// </summary>
        private static Double IndexHeightFactor(AttributeReference attribute)
        {
            if (!String.Equals(attribute.Tag, "[T]", StringComparison.OrdinalIgnoreCase) &&
                !String.Equals(attribute.Tag, "[M]", StringComparison.OrdinalIgnoreCase))
                return 1.0;
            String content = attribute.TextString;
            if (attribute.IsMTextAttribute)
                using (MText text = attribute.MTextAttribute)
                    content = text.Text;
            const Char permilleSign = '\u2030';
            return content.IndexOf(permilleSign) >= 0
                || content.IndexOf("\\U+2030", StringComparison.OrdinalIgnoreCase) >= 0
                    ? 0.8 : 1.0;
        }

        /// <summary>
        /// Copies position, justification, height, rotation, thickness and mirroring from the
        /// template. The alignment point is copied only when the template is not default-aligned,
        /// and width factor and oblique are assigned only when they differ by more than 1e-12.
        /// </summary>
        private static void ResetLocalGeometry(
            AttributeReference attribute,
            AttributeReference template)
        {
            attribute.Normal = template.Normal;
            attribute.Justify = template.Justify;
            attribute.Position = template.Position;
            if (!template.IsDefaultAlignment)
                attribute.AlignmentPoint = template.AlignmentPoint;
            attribute.Height = template.Height;
            attribute.Rotation = template.Rotation;
            if (Math.Abs(attribute.WidthFactor - template.WidthFactor) > 1e-12)
                attribute.WidthFactor = template.WidthFactor;
            if (Math.Abs(attribute.Oblique - template.Oblique) > 1e-12)
                attribute.Oblique = template.Oblique;
            attribute.Thickness = template.Thickness;
            attribute.IsMirroredInX = template.IsMirroredInX;
            attribute.IsMirroredInY = template.IsMirroredInY;
        }

        /// <summary>
        /// Shared empty map used by the four-argument Synchronize overload, so no height is
        /// overridden there.
        /// </summary>
        private static readonly IReadOnlyDictionary<ObjectId, Double> NoPreservedHeights =
            new Dictionary<ObjectId, Double>();
    }
}
