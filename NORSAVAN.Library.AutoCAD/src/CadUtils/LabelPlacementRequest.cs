/*
 * Carries data for label placement. A request holds a label id, a base point and an offset.
 * Results and batches have internal setters, so only this library fills in the center, scores,
 * counts and the applied and preserved flags.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace NORSAVAN.Library.CadUtils
{
    public sealed class LabelPlacementRequest
    {
        public ObjectId LabelId { get; }
        public Point3d BasePoint { get; }
        public double Offset { get; }

        public LabelPlacementRequest(ObjectId labelId, Point3d basePoint, double offset)
        {
            LabelId = labelId;
            BasePoint = basePoint;
            Offset = offset;
        }
    }

    public sealed class LabelPlacementResult
    {
        public ObjectId LabelId { get; internal set; }
        public Point3d Center { get; internal set; }
        public double OverlapScore { get; internal set; }
        public int Conflicts { get; internal set; }
        public int Candidates { get; internal set; }
        public bool Applied { get; internal set; }
        public Point3d OriginalCenter { get; internal set; }
        public double Offset { get; internal set; }
        public bool Preserved { get; internal set; }
    }

    public sealed class LabelPlacementBatch
    {
        /// <summary>
        /// Starts as an empty array, so readers of a batch that was never filled see no results
        /// instead of null.
        /// </summary>
        public IReadOnlyList<LabelPlacementResult> Results { get; internal set; } =
            Array.Empty<LabelPlacementResult>();
        public int ApproximateObstacles { get; internal set; }
    }
}
