/*
 * Holds the data of a label placement pass: a request names a label, a base point and an offset,
 * and a result carries the chosen center, scores and flags, which only this library can set.
 */
#nullable disable
using System.Collections.Generic;
using Teigha.Geometry; using Teigha.DatabaseServices;
namespace NORSAVAN.Library.CadUtils
{
    public sealed class LabelPlacementRequest { public ObjectId LabelId{get;} public Point3d BasePoint{get;} public double Offset{get;} public LabelPlacementRequest(ObjectId labelId,Point3d basePoint,double offset){LabelId=labelId;BasePoint=basePoint;Offset=offset;} }
    public sealed class LabelPlacementResult { public ObjectId LabelId{get;internal set;} public Point3d Center{get;internal set;} public double OverlapScore{get;internal set;} public int Conflicts{get;internal set;} public int Candidates{get;internal set;} public bool Applied{get;internal set;} public Point3d OriginalCenter{get;internal set;} public double Offset{get;internal set;} public bool Preserved{get;internal set;} }
    /// <summary>
    /// Results starts as an empty list, so a new batch has no null results.
    /// </summary>
    public sealed class LabelPlacementBatch { public IReadOnlyList<LabelPlacementResult> Results{get;internal set;}=System.Array.Empty<LabelPlacementResult>(); public int ApproximateObstacles{get;internal set;} }
}
