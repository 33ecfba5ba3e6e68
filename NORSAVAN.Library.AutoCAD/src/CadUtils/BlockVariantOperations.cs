/*
 * Holds block-variant data and computes where an insertion point lands relative to base-arrow rows
 * inside a block definition. VerticalArrowRows.Read collects the lowest and highest Y offsets of
 * nested base-arrow references. InsertionAt then uses one of these offsets to shift a point along
 * the block's transformed Y axis, depending on which way a peer block faces.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace NORSAVAN.Library.CadUtils
{
    /// <summary>
    /// Plain data holder. Its strings start empty and Frame starts as an empty array rather than
    /// null.
    /// </summary>
    internal sealed class BlockVariantOperation
    {
        internal string Kind = string.Empty;
        internal string Tag = string.Empty;
        internal Point3d Position;
        internal double Rotation;
        internal AttachmentPoint Alignment;
        internal Point2d[] Frame = Array.Empty<Point2d>();
    }

    internal struct VerticalArrowRows
    {
        private readonly double lowest;
        private readonly double highest;
        private VerticalArrowRows(double lowest, double highest)
        {
            this.lowest = lowest;
            this.highest = highest;
        }

        /// <summary>
        /// Offsets are measured from the definition origin. With no base-arrow references it
        /// returns default, whose rows are both 0, so InsertionAt then returns end unchanged.
        /// </summary>
        internal static VerticalArrowRows Read(BlockTableRecord definition, Transaction transaction)
        {
            double lowest = double.PositiveInfinity;
            double highest = double.NegativeInfinity;
            foreach (ObjectId id in definition)
            {
                BlockReference reference = transaction.GetObject(id, OpenMode.ForRead) as BlockReference;
                if (reference is not null && DeviationBlockNames.IsBaseArrow(reference.Name))
                {
                    double row = reference.Position.Y - definition.Origin.Y;
                    lowest = Math.Min(lowest, row);
                    highest = Math.Max(highest, row);
                }
            }
            return double.IsPositiveInfinity(lowest) ? default : new VerticalArrowRows(lowest, highest);
        }

        /// <summary>
        /// Uses the highest row when the transformed Y axis points along the peer's side direction
        /// and the lowest when it points the opposite way. It returns end when the two are
        /// perpendicular within a relative tolerance, or when peerSide is 0. Example: an identity
        /// transform and a peer rotated 90° with peerSide 1 give alignment 1, so with highest 5 the
        /// result is end moved 5 units down. The shift scales with transform because
        /// permanentDirection is not normalized.
        /// </summary>
        internal Point3d InsertionAt(Point3d end, Matrix3d transform, Matrix3d peerTransform,
            int peerSide)
        {
            Vector3d permanentDirection = new Vector3d(0, 1, 0).TransformBy(transform);
            Vector3d peerDirection = new Vector3d(peerSide, 0, 0).TransformBy(peerTransform);
            double alignment = permanentDirection.DotProduct(peerDirection);
            if (Math.Abs(alignment) <= 1.0e-10 * permanentDirection.Length * peerDirection.Length)
                return end;
            double row = alignment > 0 ? highest : lowest;
            return end + -row * permanentDirection;
        }
    }
}
