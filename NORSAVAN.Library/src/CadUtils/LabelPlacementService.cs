/*
 * Moves existing text and text-content multileader labels, and creates new annotative level
 * labels, so they avoid nearby drawing geometry. It also supports later interactive moves of point
 * callouts. Both entry points read each label's footprint, then Plan builds a spatial obstacle
 * index from the current space through ObstacleReader, asks the placement search for a centre per
 * label in a fixed order, and adds each chosen shape as an obstacle for the labels after it. Every
 * move is followed by a re-read that checks the centre and, for leaders, that the arrowheads
 * stayed put, and any mismatch throws. Edits are committed only when the caller asks to apply and
 * every check passed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using NORSAVAN.Library.CadUtils.Placement;
using NORSAVAN.Library.Nano25;
using HostMgd.ApplicationServices;
using Teigha.Colors;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace NORSAVAN.Library.CadUtils
{
    /// <summary>
    /// Static entry points Place and CreateLevel, plus the helpers they share; no state is kept
    /// between calls.
    /// </summary>
    public static class LabelPlacementService
    {
    /// <summary>
    /// Working copy of one label: its request and entity, plus the world-space footprint rectangle,
    /// centre and effective text height as read by ReadLabel, plus leader data. MoveAndVerify does
    /// not refresh Center or Footprint, so callers read the label again after a move.
    /// </summary>
    private sealed class Label
    {
        public LabelPlacementRequest Request;
        public Entity Entity;
        public Shape2 Footprint;
        public Point3d Center;
        public double Height;
        /// <summary>
        /// Background mask scale written back to created labels; CreateLevel replaces the 1.2
        /// default with the spec's value.
        /// </summary>
        public double MaskScale = 1.2;
        public MLeader Leader;
        /// <summary>
        /// Pivot for the radial arrowhead of a point callout; when set, a move swings the arrowhead
        /// around it instead of keeping it fixed.
        /// </summary>
        public Point3d? ProjectBase;
        /// <summary>
        /// Vertices of each leader line that has at least one vertex, in cluster then line order;
        /// index 0 of each array is the arrowhead, and VerifyArrowheads compares against these.
        /// </summary>
        public readonly List<Point3d[]> Lines = new List<Point3d[]>();
    }
    /// <summary>
    /// One planned result: the label, the placement the search chose, and the offset the search
    /// used.
    /// </summary>
    private sealed class PlannedLabel
    {
        public Label Label;
        public PlacementChoice Choice;
        public double Offset;
    }
    /// <summary>
    /// The planned labels in placement order, plus how many obstacles ObstacleReader could only
    /// approximate.
    /// </summary>
    private sealed class PlanBatch : List<PlannedLabel>
    {
        public int ApproximateCount;
    }

    /// <summary>
    /// Describes an entity for matching against ignored samples: its DXF class name, its layer, its
    /// colour, and the block definition name for block references. Non-blocks get an empty name.
    /// For a dynamic block the name comes from the dynamic definition record, so all of its
    /// variants produce one name.
    /// </summary>
    internal static PlacementSample ReadSample(Entity entity, Transaction transaction)
        {
            string colour;
            // True colours are written as "RGB:" plus two hex digits per channel; every other
            // colour method, such as by layer or by block, is written as "ACI:" plus the colour
            // index.
            using (Color color = entity.Color)
                colour = color.ColorMethod == ColorMethod.ByColor
                    ? string.Format(CultureInfo.InvariantCulture, "RGB:{0:X2}{1:X2}{2:X2}", color.Red, color.Green, color.Blue)
                    : "ACI:" + entity.ColorIndex.ToString(CultureInfo.InvariantCulture);
            string block = "";
            BlockReference reference = entity as BlockReference;
            if (reference != null)
            {
                ObjectId id = reference.IsDynamicBlock ? reference.DynamicBlockTableRecord : reference.BlockTableRecord;
                block = ((BlockTableRecord)transaction.GetObject(id, OpenMode.ForRead)).Name;
            }
            return new PlacementSample { Type = entity.GetRXClass().DxfName, Layer = entity.Layer, Color = colour, Block = block };
        }

    // A failure leaves the open transaction uncommitted, so no label is modified.
    public static LabelPlacementBatch Place(Database database,
            IReadOnlyList<LabelPlacementRequest> requests, bool apply)
        {
            // Any bad input rejects the whole batch before anything moves; an empty request list
            // returns an empty batch without opening a transaction.
            if (database == null || requests == null)
                throw new ArgumentException("InvalidArguments");
            if (requests.Count == 0)
                return new LabelPlacementBatch();
            using (Transaction tr = database.TransactionManager.StartTransaction())
            {
                List<Label> labels = new List<Label>();
                var excluded = new HashSet<ObjectId>();
                foreach (var r in requests)
                {
                    // Each offset must be finite and strictly positive, and the base point must be
                    // finite on all three axes.
                    if (r == null || !Finite(r.Offset) || r.Offset <= 0 || !Finite(r.BasePoint.X) || !Finite(r.BasePoint.Y) || !Finite(r.BasePoint.Z))
                        throw new ArgumentException("InvalidPlacementRequest");
                    // excluded serves both as the duplicate check and, later, as the set of
                    // entities skipped when reading obstacles, so a label never counts as an
                    // obstacle at its own old position.
                    if (r.LabelId.IsNull || !r.LabelId.IsValid || r.LabelId.IsErased ||
                            r.LabelId.Database != database || !excluded.Add(r.LabelId))
                        throw new ArgumentException("InvalidOrDuplicateLabel");
                    Entity entity = tr.GetObject(r.LabelId, OpenMode.ForRead) as Entity;
                    // Only labels owned directly by the current space are accepted; text inside a
                    // block or in another layout throws.
                    if (entity == null || entity.OwnerId != database.CurrentSpaceId)
                        throw new ArgumentException("LabelNotInCurrentSpace");
                    LayerTableRecord layer = (LayerTableRecord)tr.GetObject(entity.LayerId, OpenMode.ForRead);
                    if (layer.IsLocked)
                        throw new ArgumentException("LockedLabelLayer");
                    labels.Add(ReadLabel(entity, r, database));
                }
                // Planning follows entity handle order, not request order, so one set of labels
                // gives the same result however the caller orders it; labels with earlier handles
                // get first pick of free space.
                Label[] ordered = labels.OrderBy(l => l.Entity.Handle.Value).ToArray();
                PlanBatch plan = Plan(database, tr, ordered, excluded);
                // Without apply, no label is moved. With apply, each label goes to its chosen
                // centre and is verified, and any failure throws before Commit.
                foreach (PlannedLabel item in plan)
                    if (apply)
                        MoveAndVerify(item.Label, item.Choice.Center, true, database, "ExistingPlacement");
                // When apply is false the transaction is disposed without Commit, which aborts it,
                // so the call only previews.
                if (apply)
                    tr.Commit();
                // Results are keyed by ObjectId, which is unique because duplicates were rejected,
                // then returned in the caller's request order.
                Dictionary<ObjectId, LabelPlacementResult> results =
                    plan.ToDictionary(p => p.Label.Entity.ObjectId, p => Result(p, apply));
                return new LabelPlacementBatch { Results = requests.Select(r => results[r.LabelId]).ToArray(),
                    ApproximateObstacles = plan.ApproximateCount };
            }
        }

        /// <summary>
        /// Plans every label in the given order against one shared obstacle index. A work box sized
        /// from all labels and their leader vertices bounds the area of interest for obstacle
        /// reading. Every current-space entity not in excluded is then read as obstacles. Each
        /// label's chosen shapes and leader segments are added to the index before the next label
        /// is searched.
        /// </summary>
        private static PlanBatch Plan(Database database, Transaction transaction,
            IReadOnlyList<Label> labels, HashSet<ObjectId> excluded,
            IReadOnlyList<PlacementSample> ignoredSamples = null)
        {
            // The smallest label height and the smallest offset set the index cell size; for
            // example, a minimum height of 2.5 and a minimum offset of 1 give max(20, 2) = 20.
            double height = labels.Min(l => l.Height);
            PlacementIndex obstacles = new PlacementIndex(Math.Max(height * 8, labels.Min(l => l.Request.Offset) * 2));
            List<P2> workPoints = new List<P2>();
            foreach (Label label in labels)
            {
                // reach covers how far the search may move the label: the larger of the requested
                // offset and the current distance, times 1.5, plus the footprint's farthest corner
                // from the centre. For example, offset 5, distance 3 and corner distance 4 give
                // 5*1.5+4 = 11.5, so the box spans the base point ±11.5 on both axes.
                double reach = Math.Max(label.Request.Offset, (XY(label.Center) - XY(label.Request.BasePoint)).Length) * 1.5 +
                    label.Footprint.Points.Max(p => (p - XY(label.Center)).Length);
                workPoints.Add(XY(label.Request.BasePoint) + new P2(reach, reach));
                workPoints.Add(XY(label.Request.BasePoint) - new P2(reach, reach));
                // Leader vertices are added so the work box also encloses arrowheads and bends.
                foreach (Point3d[] line in label.Lines)
                    foreach (Point3d point in line)
                        workPoints.Add(XY(point));
            }
            ObstacleReader reader = new ObstacleReader(database, transaction, obstacles, height,
                Box2.Of(workPoints), ignoredSamples);
            BlockTableRecord space = (BlockTableRecord)transaction.GetObject(database.CurrentSpaceId, OpenMode.ForRead);
            // In CreateLevel excluded is empty, because the new labels are not in the database
            // yet.
            foreach (ObjectId id in space)
                if (!excluded.Contains(id))
                    reader.Read((Entity)transaction.GetObject(id, OpenMode.ForRead), Matrix3d.Identity, 0, true);
            PlanBatch planned = new PlanBatch { ApproximateCount = reader.ApproximateCount };
            // Ordered by handle: an earlier proposed collision shape is an obstacle.
            foreach (Label label in labels)
            {
                P2 basePoint = XY(label.Request.BasePoint), centre = XY(label.Center);
                // The search starts from the label's current direction from the base point. The
                // footprint is made relative to the centre and grown by a tenth of the height on
                // each side as clearance.
                double direction = Math.Atan2(centre.Y - basePoint.Y, centre.X - basePoint.X);
                Shape2 footprint = label.Footprint.Translate(new P2(-centre.X, -centre.Y)).ExpandRectangle(label.Height * 0.1);
                // A label already farther away than the requested offset keeps its current
                // distance; for example, offset 5 with the label 8 away searches at 8.
                double offset = Math.Max(label.Request.Offset, (centre - basePoint).Length);
                PlacementChoice choice = LabelPlacementSearch.Find(basePoint, offset, direction,
                    label.Height, footprint, obstacles, centre);
                // The chosen shapes become obstacles at once, so later labels in this loop avoid
                // them.
                foreach (Shape2 shape in choice.Shapes)
                    obstacles.Add(shape);
                // For leaders, the segments of the moved leader are obstacles too; LeaderAt works
                // on a clone, so the real leader is not touched during planning.
                if (label.Leader != null)
                {
                    foreach (Shape2 shape in LeaderAt(label, choice.Center - centre))
                        obstacles.Add(shape);
                }
                planned.Add(new PlannedLabel { Label = label, Choice = choice, Offset = offset });
            }
            return planned;
        }

        /// <summary>
        /// Moves every part of a multileader except its arrowheads by delta. It then checks that
        /// the leader still has the same clusters, lines and vertex counts, and writes each line's
        /// original first vertex back so the arrowheads end exactly where they were. Lines with no
        /// vertices have no recorded head and are skipped. Any change in topology throws.
        /// </summary>
        private static void MoveLeaderPreservingArrowheads(MLeader leader, Vector3d delta)
        {
            int[] clusters = leader.GetLeaderIndexes().Cast<int>().ToArray();
            int[] lines = clusters.SelectMany(cluster => leader.GetLeaderLineIndexes(cluster).Cast<int>()).ToArray();
            int[] counts = lines.Select(line => leader.VerticesCount(line)).ToArray();
            Point3d?[] heads = lines.Select((line, index) => counts[index] <= 0 ? null : new Point3d?(leader.GetFirstVertex(line))).ToArray();
            leader.MoveMLeader(delta, MoveType.MoveAllExceptArrowHeaderPoints);
            int[] movedClusters = leader.GetLeaderIndexes().Cast<int>().ToArray();
            int[] movedLines = movedClusters.SelectMany(cluster => leader.GetLeaderLineIndexes(cluster).Cast<int>()).ToArray();
            if (!clusters.SequenceEqual(movedClusters) || !lines.SequenceEqual(movedLines))
                throw new InvalidOperationException("LeaderTopologyChanged");
            for (int index = 0; index < lines.Length; index++)
                if (leader.VerticesCount(lines[index]) != counts[index])
                    throw new InvalidOperationException("LeaderTopologyChanged");
            // Writing the heads back explicitly removes any drift the move left in the arrowhead
            // points.
            for (int index = 0; index < lines.Length; index++)
                if (heads[index] != null)
                    leader.SetFirstVertex(lines[index], heads[index].Value);
        }

    /// <summary>
    /// Moves a label so its centre lands on the given XY, keeping Z, then reads the label again to
    /// check the result. resident marks a database entity that must be opened for write and
    /// redrawn; templates outside the database pass false, which also marks the re-read as
    /// transient. stage names the calling step in error messages.
    /// </summary>
    private static void MoveAndVerify(Label label, P2 center, bool resident, Database database, string stage)
        {
            Vector3d delta = new Vector3d(center.X - label.Center.X, center.Y - label.Center.Y, 0);
            // A move shorter than 1e-10 of the text height counts as no move; for height 2.5 that
            // is anything under 2.5e-10.
            if (delta.Length <= label.Height * 1e-10)
                return;
            if (resident && !label.Entity.IsWriteEnabled)
                label.Entity.UpgradeOpen();
            if (label.Leader != null)
            {
                MoveLeaderPreservingArrowheads(label.Leader, delta);
                // For point callouts, the arrowhead is swung around the pivot after the move, and
                // the new head is stored in Lines so later arrowhead checks expect it.
                Point3d? radialHead = RotatePointHead(label, label.Leader);
                VerifyArrowheads(label, stage, label.Leader, radialHead);
                if (radialHead.HasValue)
                    label.Lines[0][0] = radialHead.Value;
            }
            else
                label.Entity.TransformBy(Matrix3d.Displacement(delta));
            Label placed = ReadLabel(label.Entity, label.Request, database, !resident);
            // The re-read centre must equal the old centre plus delta within 1e-6 of the height.
            // The error message includes the angle of the footprint's first edge in degrees.
            Point3d expected = label.Center + delta;
            double distance = placed.Center.DistanceTo(expected);
            double tolerance = label.Height * 1e-6;
            if (distance > tolerance)
            {
                Vector3d error = placed.Center - expected;
                P2 top = placed.Footprint.Points[1] - placed.Footprint.Points[0];
                double angle = Math.Atan2(top.Y, top.X) * 180.0 / Math.PI;
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture,
                    "PlacementCenterMismatch:stage={0};type={1};angleDeg={2:G17};expected=({3:G17},{4:G17},{5:G17});actual=({6:G17},{7:G17},{8:G17});delta=({9:G17},{10:G17},{11:G17});distance={12:G17};tolerance={13:G17}",
                    stage, label.Leader == null ? "MText" : "MLeader", angle, expected.X, expected.Y, expected.Z, placed.Center.X, placed.Center.Y, placed.Center.Z, error.X, error.Y, error.Z, distance, tolerance));
            }
            if (resident)
                label.Entity.RecordGraphicsModified(true);
        }

        /// <summary>
        /// Builds the public result from the plan: the planned centre with the label's original Z,
        /// the original centre, the search offset and the search's scoring fields. Applied only
        /// echoes the caller's flag.
        /// </summary>
        private static LabelPlacementResult Result(PlannedLabel item, bool applied)
        {
            return new LabelPlacementResult { LabelId = item.Label.Entity.ObjectId,
                Center = new Point3d(item.Choice.Center.X, item.Choice.Center.Y, item.Label.Center.Z),
                OriginalCenter = item.Label.Center, Offset = item.Offset,
                Preserved = item.Choice.Preserved, OverlapScore = item.Choice.Score,
                Conflicts = item.Choice.Conflicts, Candidates = item.Choice.Candidates,
                Applied = applied };
        }

    // Identify the supported leader shape before reading its text or geometry.
        private static Label ReadLabel(Entity entity, LabelPlacementRequest request, Database database,
            bool transient = false)
        {
            // Accepts an MText, or an MLeader with MText content, and throws for anything else.
            // For a leader, the text comes from leader.MText and the vertices of each line are
            // recorded. transient skips the annotative-state check.
            Label label = new Label { Request = request, Entity = entity };
            MText text = entity as MText;
            MLeader leader = entity as MLeader;
            if (leader != null)
            {
                if (leader.ContentType != ContentType.MTextContent)
                    throw new ArgumentException("NonTextMLeader");
                label.Leader = leader;
                text = leader.MText;
                foreach (int cluster in leader.GetLeaderIndexes())
                    foreach (int line in leader.GetLeaderLineIndexes(cluster))
                    {
                        // Lines with zero vertices are left out of Lines, matching
                        // VerifyArrowheads, which skips them too.
                        Point3d[] vertices = new Point3d[leader.VerticesCount(line)];
                        for (int index = 0; index < vertices.Length; index++)
                            vertices[index] = leader.GetVertex(line, index);
                        if (vertices.Length >= 1)
                            label.Lines.Add(vertices);
                    }
            }
            if (text == null)
                throw new ArgumentException("ExpectedMTextOrMLeader");
            try
            {
                // Only labels whose normal lies along the world Z axis, pointing up or down,
                // within 1e-9 are accepted.
                if (Math.Abs(Math.Abs(text.Normal.Z) - 1) > 1e-9)
                    throw new ArgumentException("NonPlanarLabel");
                if (!transient && entity.Annotative == AnnotativeStates.NotApplicable)
                    throw new ArgumentException("AnnotativeLabelsNotSupportedInNanoCAD");
                label.Footprint = TextFootprint(text, Matrix3d.Identity, out label.Center, out label.Height);
                return label;
            }
            finally
            {
                // The MText taken from a leader is disposed here after use, while a plain MText is
                // the entity itself and stays open.
                if (label.Leader != null)
                    text.Dispose();
            }
        }

        /// <summary>
        /// Applies only to point callouts that have a pivot, and returns null otherwise. Single
        /// requires exactly one cluster and one line. The search computes a radial head from the
        /// pivot, the old head and the old connection point, and the result is set as the line's
        /// first vertex.
        /// </summary>
        private static Point3d? RotatePointHead(Label label, MLeader leader)
        {
            if (label.ProjectBase == null)
                return null;
            Point3d sourceAnchor = label.ProjectBase.Value;
            int cluster = leader.GetLeaderIndexes().Cast<int>().Single();
            int line = leader.GetLeaderLineIndexes(cluster).Cast<int>().Single();
            Point3d oldSource = leader.ConnectionPoint(-leader.GetDogleg(cluster));
            // Lines[0][0] holds the head recorded before this move, so the rotation always starts
            // from the recorded head, not from the leader's current one.
            Point3d oldHead = label.Lines[0][0];
            P2 rotated = LabelPlacementSearch.RadialHead(XY(sourceAnchor), XY(oldHead), XY(oldSource));
            Point3d head = new Point3d(rotated.X, rotated.Y, oldHead.Z);
            leader.SetFirstVertex(line, head);
            return head;
        }

        /// <summary>
        /// Checks each line that has vertices, in the same order as Lines: it must keep its vertex
        /// count, and its first vertex must lie within 1e-8 of the height of the expected
        /// arrowhead. The expected point is radialHead when given, otherwise the recorded head.
        /// Extra or missing lines throw LeaderTopologyChanged.
        /// </summary>
        private static void VerifyArrowheads(Label label, string stage, MLeader moved = null, Point3d? radialHead = null)
        {
            MLeader leader = moved ?? label.Leader;
            int configured = 0;
            foreach (int cluster in leader.GetLeaderIndexes())
                foreach (int line in leader.GetLeaderLineIndexes(cluster))
                {
                    if (leader.VerticesCount(line) < 1)
                        continue;
                    if (configured >= label.Lines.Count || leader.VerticesCount(line) != label.Lines[configured].Length)
                        throw new InvalidOperationException("LeaderTopologyChanged");
                    Point3d expected = radialHead ?? label.Lines[configured][0], actual = leader.GetFirstVertex(line);
                    double distance = actual.DistanceTo(expected), tolerance = label.Height * 1e-8;
                    if (distance > tolerance)
                    {
                        Vector3d delta = actual - expected;
                        throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture,
                            "LeaderArrowheadMoved:stage={0};line={1};vertices={2};radial={3};expected=({4:G17},{5:G17},{6:G17});actual=({7:G17},{8:G17},{9:G17});delta=({10:G17},{11:G17},{12:G17});distance={13:G17};tolerance={14:G17}",
                            stage, line, label.Lines[configured].Length, radialHead != null, expected.X, expected.Y, expected.Z, actual.X, actual.Y, actual.Z, delta.X, delta.Y, delta.Z, distance, tolerance));
                    }
                    configured++;
                }
            if (configured != label.Lines.Count)
                throw new InvalidOperationException("LeaderTopologyChanged");
        }

        /// <summary>
        /// Yields the obstacle shapes of the leader as it would sit after moving by delta: each
        /// leader segment, the segment from the last vertex to the landing point, and the dogleg
        /// from the landing point to the connection point. The shapes come lazily from a clone,
        /// which is disposed when enumeration ends.
        /// </summary>
        private static IEnumerable<Shape2> LeaderAt(Label label, P2 delta)
        {
            using (MLeader copy = (MLeader)label.Leader.Clone())
            {
                MoveLeaderPreservingArrowheads(copy, new Vector3d(delta.X, delta.Y, 0));
                // Radial rotation is skipped for a zero move, so planning a callout that stays put
                // keeps its existing arrowhead.
                VerifyArrowheads(label, "PlanLeaderCopy", copy, delta.Length <= label.Height * 1e-10 ? (Point3d?)null : RotatePointHead(label, copy));
                foreach (int cluster in copy.GetLeaderIndexes())
                {
                    Vector3d dogleg = copy.GetDogleg(cluster); double length = copy.GetDoglegLength(cluster);
                    foreach (int line in copy.GetLeaderLineIndexes(cluster))
                    {
                        // The first segment of each line carries the arrowhead point as its last
                        // argument. The root segment does so only when the line has a single
                        // vertex, since that vertex is both root and arrowhead.
                        for (int index = 1; index < copy.VerticesCount(line); index++)
                            yield return new Shape2(new[] { XY(copy.GetVertex(line, index - 1)), XY(copy.GetVertex(line, index)) }, false, null,
                                index == 1 ? XY(copy.GetFirstVertex(line)) : (P2?)null);
                        if (copy.VerticesCount(line) > 0)
                        {
                            Point3d connection = copy.ConnectionPoint(-dogleg), landing = connection - dogleg * length, rootVertex = copy.GetLastVertex(line);
                            // The root-to-landing segment is omitted when both points coincide
                            // within 1e-10 of the height.
                            if (rootVertex.DistanceTo(landing) > label.Height * 1e-10)
                                yield return new Shape2(new[] { XY(rootVertex), XY(landing) }, false, null,
                                    copy.VerticesCount(line) == 1 ? XY(rootVertex) : (P2?)null);
                            if (length > 0)
                                yield return new Shape2(new[] { XY(landing), XY(connection) }, false);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds the footprint rectangle from the text's four bounding points. The centre is their
        /// average, two edges give the width and height directions, and each half-extent grows by
        /// the background mask margin. Corners are transformed by matrix before projection to XY,
        /// so text inside blocks lands in world space.
        /// </summary>
        private static Shape2 TextFootprint(MText text, Matrix3d matrix, out Point3d center, out double height)
        {
            Point3dCollection collection = text.GetBoundingPoints();
            // Text without exactly four bounding points throws, as does a zero-size box or a text
            // height that is not finite or not positive.
            if (collection.Count != 4)
                throw new InvalidOperationException("MissingTextBounds");
            center = Point3d.Origin + (collection[0] - Point3d.Origin + (collection[1] - Point3d.Origin) +
                (collection[2] - Point3d.Origin) + (collection[3] - Point3d.Origin)) * 0.25;
            Vector3d right = collection[1] - collection[0], down = collection[0] - collection[2];
            if (right.Length < 1e-12 || down.Length < 1e-12 || !Finite(text.TextHeight) || text.TextHeight <= 0)
                throw new ArgumentException("EmptyOrDegenerateText");
            // The effective height scales the nominal text height by the measured width over
            // ActualWidth; for example, bounds 20 wide with ActualWidth 10 give scale 2, so
            // TextHeight 2.5 becomes 5.
            double annotationScale = text.ActualWidth > 1e-12 ? right.Length / text.ActualWidth : 1;
            height = text.TextHeight * annotationScale;
            // With a background mask, each side extends by (scale factor - 1) times the height;
            // for example, factor 1.5 with height 2 adds 1 to each half-width and half-height. A
            // factor below 1 adds nothing.
            double extension = text.BackgroundFill ? Math.Max(0, text.BackgroundScaleFactor - 1) * height : 0;
            right = right.GetNormal() * (right.Length * 0.5 + extension);
            down = down.GetNormal() * (down.Length * 0.5 + extension);
            Shape2 footprint = new Shape2(new[] { center - right - down, center + right - down,
                center + right + down, center - right + down }.Select(p => XY(p.TransformBy(matrix))), true);
            // A footprint whose projected area is under 1e-12 of the height squared throws, as
            // happens for text seen edge-on through a block transform.
            if (Math.Abs(Shape2.SignedArea(footprint.Points)) < height * height * 1e-12)
                throw new ArgumentException("DegenerateProjectedText");
            // center is transformed last, because the corner math above needs it in untransformed
            // coordinates.
            center = center.TransformBy(matrix);
            return footprint;
        }

        private static P2 XY(Point3d p) { return new P2(p.X, p.Y); }
        private static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }

        /// <summary>
        /// Builds one new annotative MText or callout multileader per spec, places them all as one
        /// batch and, when apply is true, appends them to the current space. The options and every
        /// spec are checked before placement, and a single failure throws for the whole batch.
        /// </summary>
        public static LabelPlacementBatch CreateLevel(Database database,
            LevelLabelOptions options, IReadOnlyList<LevelLabelSpec> specs, bool apply)
        {
            // Frame only needs to be finite. The layer and style names must not be blank and are
            // looked up below.
            if (database == null || options == null || specs == null || specs.Count == 0 ||
                    !Finite(options.Height) || options.Height <= 0 || !Finite(options.NominalOffset) ||
                    options.NominalOffset <= 0 || !Finite(options.Frame) ||
                    string.IsNullOrWhiteSpace(options.Layer) || string.IsNullOrWhiteSpace(options.Style))
                throw new ArgumentException("InvalidLevelLabelOptions");
            // Parse before transaction so invalid samples abort without insertion.
            IReadOnlyList<PlacementSample> ignoredSamples = PlacementExclusions.Parse(options.IgnoredSamples);
            using (Transaction tr = database.TransactionManager.StartTransaction())
            {
                // The target layer must exist and be unlocked. For callouts the style comes from
                // the multileader style dictionary; otherwise it comes from the text style table.
                LayerTable layers = (LayerTable)tr.GetObject(database.LayerTableId, OpenMode.ForRead);
                if (!layers.Has(options.Layer))
                    throw new ArgumentException("UnknownTargetLayer");
                LayerTableRecord layer = (LayerTableRecord)tr.GetObject(layers[options.Layer], OpenMode.ForRead);
                if (layer.IsLocked)
                    throw new ArgumentException("LockedLabelLayer");
                ObjectId styleId;
                if (options.Callout)
                {
                    DBDictionary styles = (DBDictionary)tr.GetObject(database.MLeaderStyleDictionaryId, OpenMode.ForRead);
                    if (!styles.Contains(options.Style))
                        throw new ArgumentException("UnknownLeaderStyle");
                    styleId = styles.GetAt(options.Style);
                }
                else
                {
                    TextStyleTable styles = (TextStyleTable)tr.GetObject(database.TextStyleTableId, OpenMode.ForRead);
                    if (!styles.Has(options.Style))
                        throw new ArgumentException("UnknownTextStyle");
                    styleId = styles[options.Style];
                }
                // Every built template is tracked here so the finally block can dispose those
                // never added to the database.
                List<Entity> templates = new List<Entity>();
                try
                {
                    List<Label> labels = new List<Label>();
                    foreach (LevelLabelSpec spec in specs)
                    {
                        // A spec's Frame and NominalOffset fall back to the options values; the
                        // colour index must lie in 0..256 and the mask scale in 1..5.
                        if (spec == null || !Finite(spec.BasePoint.X) || !Finite(spec.BasePoint.Y) || !Finite(spec.BasePoint.Z) ||
                                !Finite(spec.Direction) || string.IsNullOrWhiteSpace(spec.Contents) ||
                                !Finite(spec.Frame ?? options.Frame) || !Finite(spec.NominalOffset ?? options.NominalOffset) ||
                                (spec.NominalOffset ?? options.NominalOffset) <= 0 || spec.ColorIndex < 0 || spec.ColorIndex > 256 ||
                                !Finite(spec.MaskScale) || spec.MaskScale < 1 || spec.MaskScale > 5)
                            throw new ArgumentException("InvalidLevelLabelSpec");
                        if (spec.ProjectBase is Point3d anchor && (!Finite(anchor.X) || !Finite(anchor.Y) || !Finite(anchor.Z)))
                            throw new ArgumentException("InvalidPointLabelSpec");
                        Entity template = BuildLevelTemplate(database, tr, options, spec, styleId);
                        templates.Add(template);
                        // Templates are forced annotative, put on the target layer and given the
                        // spec's colour before their footprint is measured.
                        if (template.Annotative != AnnotativeStates.True)
                            template.Annotative = AnnotativeStates.True;
                        template.LayerId = layer.ObjectId;
                        template.ColorIndex = (int)spec.ColorIndex;
                        double offset = spec.NominalOffset ?? options.NominalOffset;
                        // The request uses a null ObjectId, since the template has none yet.
                        LabelPlacementRequest request = new LabelPlacementRequest(ObjectId.Null, spec.BasePoint, offset);
                        Label label = ReadLabel(template, request, database, transient: true);
                        P2 direction = new P2(Math.Cos(spec.Direction), Math.Sin(spec.Direction));
                        // With mask clearance, the initial offset adds the footprint's farthest
                        // reach along the direction, so the nominal offset is measured from the
                        // mask edge instead of the centre. For example, a rectangle reaching 6
                        // along the direction with offset 2 puts the centre 8 from the base point
                        // and its near edge 2 away.
                        double initialOffset = spec.UseMaskClearance ? label.Footprint.Points.Max(p =>
                            P2.Dot(p - XY(label.Center), direction)) : 0;
                        P2 initialCenter = XY(spec.BasePoint) + direction * (initialOffset + offset);
                        // MoveAndVerify does not update label, so the template is read again to
                        // get its new centre and footprint.
                        MoveAndVerify(label, initialCenter, false, database, "InitialCenter");
                        label = ReadLabel(template, request, database, transient: true);
                        P2 measured = XY(label.Center) - XY(spec.BasePoint);
                        double measuredOffset = measured.Length;
                        // A measured offset at or below 1e-8 of the option height falls back to
                        // the plain nominal offset along the direction.
                        if (measuredOffset <= options.Height * 1e-8)
                        {
                            // Partial abutment leaves only floating-point drift in the first
                            // centre correction, where the requested direction is indeterminate.
                            P2 fallbackCenter = XY(spec.BasePoint) + direction * offset;
                            MoveAndVerify(label, fallbackCenter, false, database, "FallbackCenter");
                            label = ReadLabel(template, request, database, transient: true);
                            measured = XY(label.Center) - XY(spec.BasePoint);
                            measuredOffset = measured.Length;
                        }
                        // Preserve authored callout distance; otherwise keep mask clearance.
                        if (options.Callout && spec.ProjectBase is Point3d projectBase)
                        {
                            // A callout with a pivot is planned by its distance from the pivot and
                            // keeps its current distance. If it sits on the pivot, the request
                            // keeps the spec base point and nominal offset instead.
                            label.ProjectBase = projectBase;
                            measured = XY(label.Center) - XY(projectBase);
                            double sourceOffset = measured.Length;
                            if (sourceOffset > options.Height * 1e-8)
                                label.Request = new LabelPlacementRequest(ObjectId.Null, projectBase, sourceOffset);
                        }
                        else
                            label.Request = new LabelPlacementRequest(ObjectId.Null, spec.BasePoint, measuredOffset);
                        label.MaskScale = spec.MaskScale;
                        labels.Add(label);
                    }
                    // Obstacles come from the whole current space, since the templates are not in
                    // it; entities matching ignoredSamples are skipped.
                    PlanBatch plan = Plan(database, tr, labels, new HashSet<ObjectId>(), ignoredSamples);
                    // Templates are moved to their planned centres even in a preview, which leaves
                    // them in place for appending.
                    foreach (PlannedLabel item in plan)
                        MoveAndVerify(item.Label, item.Choice.Center, false, database, "ApplyPlacement");
                    if (apply)
                    {
                        // Labels are appended only with apply. Afterwards, the text height,
                        // attachment and mask are written again on the stored entity, and the
                        // label is measured as stored.
                        BlockTableRecord space = (BlockTableRecord)tr.GetObject(database.CurrentSpaceId, OpenMode.ForWrite);
                        foreach (PlannedLabel item in plan)
                        {
                            Entity entity = item.Label.Entity;
                            space.AppendEntity(entity);
                            tr.AddNewlyCreatedDBObject(entity, true);
                            entity.Annotative = AnnotativeStates.True;
                            MText text = entity as MText;
                            if (text != null)
                            {
                                // For a leader, its MText is a copy, so the copy is changed and
                                // then assigned back.
                                text.TextHeight = options.Height;
                                text.Attachment = AttachmentPoint.MiddleCenter;
                                text.BackgroundFill = true;
                                NanoLabelBackground.UseDrawingBackground(text);
                                text.BackgroundScaleFactor = item.Label.MaskScale;
                            }
                            else
                            {
                                MLeader leader = (MLeader)entity;
                                leader.TextAlignmentType = TextAlignmentType.CenterAlignment;
                                using (MText leaderText = leader.MText)
                                {
                                    leaderText.TextHeight = options.Height;
                                    leaderText.Attachment = AttachmentPoint.MiddleCenter;
                                    leaderText.BackgroundFill = true;
                                    NanoLabelBackground.UseDrawingBackground(leaderText);
                                    leaderText.BackgroundScaleFactor = item.Label.MaskScale;
                                    leader.MText = leaderText;
                                }
                            }
                            // Measure committed state: closures can change annotation representation.
                            Label committed = ReadLabel(entity, item.Label.Request, database);
                            // The stored centre must match the plan within 1e-6 of the height. One
                            // corrective move is tried, and a remaining mismatch throws with the
                            // offset.
                            Point3d committedCenter = new Point3d(item.Choice.Center.X, item.Choice.Center.Y, item.Label.Center.Z);
                            if (committed.Center.DistanceTo(committedCenter) > item.Label.Height * 1e-6)
                            {
                                MoveAndVerify(committed, item.Choice.Center, true, database, "ResidentCenterCorrection");
                                committed = ReadLabel(entity, item.Label.Request, database);
                            }
                            if (committed.Center.DistanceTo(committedCenter) > item.Label.Height * 1e-6)
                                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture,
                                    "AnnotationCenterChanged:delta=({0:G9},{1:G9},{2:G9})",
                                    committed.Center.X - committedCenter.X,
                                    committed.Center.Y - committedCenter.Y,
                                    committed.Center.Z - committedCenter.Z));
                            // Each footprint corner must also match the planned footprint, shifted
                            // by the planned move, within 1e-5 of the height, so a change of size
                            // or rotation after appending throws.
                            Shape2 plannedFootprint = item.Label.Footprint.Translate(item.Choice.Center - XY(item.Label.Center));
                            for (int index = 0; index < committed.Footprint.Points.Length; index++)
                                if ((committed.Footprint.Points[index] - plannedFootprint.Points[index]).Length > item.Label.Height * 1e-5)
                                    throw new InvalidOperationException("AnnotationGeometryChanged");
                            // Assert on committed object before leaving MLeader code.
                            if (item.Label.Leader != null)
                            {
                                // Arrowheads are checked against the heads recorded during the
                                // planning moves. A callout with a pivot then stores it as
                                // extended data for PointCalloutMove.
                                VerifyArrowheads(item.Label, "ResidentFinal", null, null);
                                if (item.Label.ProjectBase is Point3d sameAnchor)
                                    PointCalloutMove.StoreOrigin(item.Label.Leader, sameAnchor, tr);
                            }
                        }
                    }
                    // Results follow the plan's order, which is the spec order.
                    LabelPlacementBatch batch = new LabelPlacementBatch();
                    batch.Results = plan.Select(p => Result(p, apply)).ToArray();
                    batch.ApproximateObstacles = plan.ApproximateCount;
                    if (apply)
                        tr.Commit();
                    return batch;
                }
                finally
                {
                    // Appended templates have a non-null ObjectId and belong to the database. The
                    // rest, which in a preview is every template, are disposed here.
                    foreach (Entity template in templates)
                        if (template.ObjectId.IsNull)
                            template.Dispose();
                }
            }
        }

        /// <summary>
        /// Builds an unappended MText or callout multileader for a spec, where frame is the
        /// rotation of the label's frame and direction is the spec direction relative to it. The
        /// MText is rotated by frame and offset along the world direction. The leader is built
        /// unrotated, with its arrowhead on the base point, then rotated by frame about the base
        /// point, which lands it on the same world direction. On any failure the new entity is
        /// disposed and the exception rethrown.
        /// </summary>
        private static Entity BuildLevelTemplate(Database database, Transaction transaction,
            LevelLabelOptions options, LevelLabelSpec spec, ObjectId styleId)
        {
            double frame = spec.Frame ?? options.Frame, offset = spec.NominalOffset ?? options.NominalOffset;
            double direction = spec.Direction - frame;
            // The dogleg points along +X when the relative direction has a non-negative X
            // component and along -X otherwise; for example, a relative direction of 120 degrees
            // gives -X.
            bool leftReading = Math.Cos(direction) >= 0;
            if (!options.Callout)
            {
                MText text = new MText();
                try
                {
                    text.SetDatabaseDefaults(database);
                    text.TextStyleId = styleId;
                    text.Contents = spec.Contents;
                    // Colour is set here only when there is no mask clearance; CreateLevel sets
                    // the entity colour for every label afterwards.
                    if (!spec.UseMaskClearance)
                        text.ColorIndex = (int)spec.ColorIndex;
                    text.TextHeight = options.Height;
                    text.Width = 0;
                    text.Normal = Vector3d.ZAxis;
                    text.Rotation = frame;
                    text.Attachment = AttachmentPoint.MiddleCenter;
                    text.Location = spec.BasePoint + new Vector3d(Math.Cos(spec.Direction), Math.Sin(spec.Direction), 0) * offset;
                    text.BackgroundFill = true;
                    NanoLabelBackground.UseDrawingBackground(text);
                    text.BackgroundScaleFactor = spec.MaskScale;
                    return text;
                }
                catch { text.Dispose(); throw; }
            }
            MLeader leader = new MLeader();
            try
            {
                leader.SetDatabaseDefaults(database);
                leader.MLeaderStyle = styleId;
                if (leader.Annotative != AnnotativeStates.True)
                    leader.Annotative = AnnotativeStates.True;
                leader.ContentType = ContentType.MTextContent;
                using (Plane sketchPlane = new Plane(spec.BasePoint, Vector3d.ZAxis))
                    leader.SetPlane(sketchPlane);
                // Callout text uses the text style named by the multileader style.
                MLeaderStyle leaderStyle = (MLeaderStyle)transaction.GetObject(styleId, OpenMode.ForRead);
                Point3d textLocation = spec.BasePoint + new Vector3d(Math.Cos(direction), Math.Sin(direction), 0) * offset;
                using (MText text = new MText())
                {
                    text.SetDatabaseDefaults(database);
                    text.TextStyleId = leaderStyle.TextStyleId;
                    text.TextHeight = options.Height;
                    text.Width = 0;
                    text.Contents = spec.Contents;
                    if (!spec.UseMaskClearance)
                        text.ColorIndex = (int)spec.ColorIndex;
                    text.Attachment = AttachmentPoint.MiddleCenter;
                    text.Location = textLocation;
                    text.BackgroundFill = true;
                    NanoLabelBackground.UseDrawingBackground(text);
                    text.BackgroundScaleFactor = spec.MaskScale;
                    leader.MText = text;
                }
                leader.TextHeight = options.Height;
                // The arrow size is half the text height. Dogleg length and landing gap are zero,
                // so the text meets the leader root directly.
                leader.ArrowSize = options.Height * 0.5;
                leader.EnableDogleg = true;
                leader.DoglegLength = 0;
                leader.LandingGap = 0;
                leader.TextAlignmentType = TextAlignmentType.CenterAlignment;
                int cluster = leader.AddLeader();
                int line = leader.AddLeaderLine(cluster);
                leader.SetDogleg(cluster, leftReading ? Vector3d.XAxis : -Vector3d.XAxis);
                leader.SetDoglegLength(cluster, 0);
                leader.AddFirstVertex(line, spec.BasePoint);
                leader.TextLocation = textLocation;
                Vector3d doglegVector = leader.GetDogleg(cluster);
                // The leader is shifted so its connection point lands on the intended text
                // location while the arrowhead stays on the base point.
                Point3d root = leader.ConnectionPoint(-doglegVector);
                MoveLeaderPreservingArrowheads(leader, textLocation - root);
                leader.SetFirstVertex(line, spec.BasePoint);
                // Rotating about the base point keeps the arrowhead on it; the check below throws
                // if the arrowhead moved more than 1e-8 of the height.
                if (Math.Abs(frame) > 1e-12)
                    leader.TransformBy(Matrix3d.Rotation(frame, Vector3d.ZAxis, spec.BasePoint));
                Point3d head = leader.GetFirstVertex(line);
                double headError = head.DistanceTo(spec.BasePoint), tolerance = options.Height * 1e-8;
                if (headError > tolerance)
                {
                    Vector3d delta = head - spec.BasePoint;
                    throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture,
                        "LeaderArrowheadMoved:stage=TemplateBasePoint;line={0};vertices={1};expected=({2:G17},{3:G17},{4:G17});actual=({5:G17},{6:G17},{7:G17});delta=({8:G17},{9:G17},{10:G17});distance={11:G17};tolerance={12:G17}",
                        line, leader.VerticesCount(line), spec.BasePoint.X, spec.BasePoint.Y, spec.BasePoint.Z, head.X, head.Y, head.Z, delta.X, delta.Y, delta.Z, headError, tolerance));
                }
                return leader;
            }
            catch { leader.Dispose(); throw; }
        }

        /// <summary>
        /// Turns drawing entities into obstacle shapes in a PlacementIndex. Text becomes its
        /// footprint, points become 16-sided polygons, lines and curves become segments or strips,
        /// and unbounded lines are cut to a span across the work box. Blocks and containers are
        /// read through their contents. Anything else falls back to its extents box; these
        /// fallbacks, points and curves are counted in ApproximateCount.
        /// </summary>
        private sealed class ObstacleReader
        {
            private readonly Database db;
            private readonly Transaction tr;
            private readonly PlacementIndex index;
            private readonly double height, tolerance, pointRadius;
            private readonly Box2 work;
            private readonly IReadOnlyList<PlacementSample> ignoredSamples;
            /// <summary>
            /// Block definitions on the current recursion path, used to stop cyclic block nesting.
            /// </summary>
            private readonly HashSet<ObjectId> path = new HashSet<ObjectId>();
            public int ApproximateCount { get; private set; }

            public ObstacleReader(Database database, Transaction transaction, PlacementIndex target,
                double nominalHeight, Box2 workBounds, IReadOnlyList<PlacementSample> samples = null)
            {
                ignoredSamples = samples ?? Array.Empty<PlacementSample>();
                db = database;
                tr = transaction;
                index = target;
                height = nominalHeight;
                // The curve sampling tolerance is 2% of the label height, for example 0.05 for
                // height 2.5.
                tolerance = height * 0.02;
                work = workBounds;
                // Point size follows the drawing's point-size variable. A positive value is an
                // absolute size, zero means 5% of the current view height, and a negative value is
                // that percentage of the view height. Without a matching active document, a
                // non-positive size becomes 0.2 of the label height.
                double displaySize = db.Pdsize;
                if (displaySize <= 0 && Application.DocumentManager.MdiActiveDocument is Document document &&
                        document.Database == db)
                    using (ViewTableRecord view = document.Editor.GetCurrentView())
                        displaySize = view.Height * (displaySize < 0 ? -displaySize / 100 : 0.05);
                else if (displaySize <= 0) // OpenAsync may have no active document.
                    displaySize = height * 0.2;
                // Point modes 0 and 1 use a tenth of the height instead. The radius is half the
                // size, but never below 5% of the height.
                if (db.Pdmode == 0 || db.Pdmode == 1)
                    displaySize = height * 0.1;
                pointRadius = Math.Max(height * 0.05, displaySize * 0.5);
            }

            /// <summary>
            /// Reads one entity, transformed by matrix, at nesting depth depth. Entities matching
            /// an ignored sample are skipped, as are hatches, solids, traces and non-constant
            /// attribute definitions. Beyond depth 32 only the extents box is used. Unsupported
            /// entities, and those whose reading throws, fall back to their extents.
            /// </summary>
            public void Read(Entity entity, Matrix3d matrix, int depth, bool matchSamples = true)
            {
                if (matchSamples && ignoredSamples.Count > 0)
                {
                    PlacementSample candidate = LabelPlacementService.ReadSample(entity, tr);
                    if (ignoredSamples.Any(sample => sample.Matches(candidate)))
                        return;
                }
                if (entity is Hatch || entity is Solid || entity is Trace)
                    return;
                AttributeDefinition definition = entity as AttributeDefinition;
                if (definition != null && !definition.Constant)
                    return;
                if (depth > 32)
                {
                    Fallback(entity, matrix);
                    return;
                }
                // Multi-inserted blocks are read through their exploded copies, falling back to
                // extents if explosion fails.
                if (entity is MInsertBlock)
                {
                    try { Explode(entity, matrix, depth); }
                    catch (Teigha.Runtime.Exception) { Fallback(entity, matrix); }
                    return;
                }
                BlockReference block = entity as BlockReference;
                if (block != null)
                {
                    // A block already on the path is a cycle, so its extents box is used instead
                    // of recursing.
                    if (!path.Add(block.BlockTableRecord))
                    {
                        Fallback(entity, matrix);
                        return;
                    }
                    try
                    {
                        BlockTableRecord record = (BlockTableRecord)tr.GetObject(block.BlockTableRecord, OpenMode.ForRead);
                        // Block contents are read through the block transform, while attribute
                        // references are read with the outer matrix only.
                        foreach (ObjectId id in record)
                            if (!id.IsErased)
                                Read((Entity)tr.GetObject(id, OpenMode.ForRead), matrix * block.BlockTransform, depth + 1, matchSamples);
                        foreach (ObjectId id in block.AttributeCollection)
                            Read((Entity)tr.GetObject(id, OpenMode.ForRead), matrix, depth + 1, matchSamples);
                    }
                    catch (Teigha.Runtime.Exception) { Fallback(entity, matrix); }
                    finally { path.Remove(block.BlockTableRecord); }
                    return;
                }
                try
                {
                    MText text = entity as MText;
                    if (text != null)
                    {
                        Point3d center; double h;
                        index.Add(TextFootprint(text, matrix, out center, out h));
                        return;
                    }
                    MLeader leader = entity as MLeader;
                    // Text multileaders are read through their exploded parts, so text and leader
                    // lines become separate obstacles; other multileaders take the extents
                    // fallback.
                    if (leader != null && leader.ContentType == ContentType.MTextContent)
                    {
                        Explode(entity, matrix, depth);
                        return;
                    }
                    DBPoint point = entity as DBPoint;
                    if (point != null)
                    {
                        ApproximateCount++;
                        Point3d local = point.Position, c = local.TransformBy(matrix);
                        CoordinateSystem3d axes = matrix.CoordinateSystem3d;
                        // The radius is divided by cos(pi/16) so the 16-sided polygon's edges lie
                        // outside the true circle instead of cutting inside it. It also scales
                        // with the larger of the matrix's X and Y axis lengths.
                        double radius = pointRadius * Math.Max(axes.Xaxis.Length, axes.Yaxis.Length) / Math.Cos(Math.PI / 16);
                        index.Add(new Shape2(Enumerable.Range(0, 16).Select(i => new P2(c.X + radius * Math.Cos(i * Math.PI / 8), c.Y + radius * Math.Sin(i * Math.PI / 8))), true, XY(c)));
                        return;
                    }
                    Line line = entity as Line;
                    if (line != null)
                    {
                        Segment(line.StartPoint, line.EndPoint, matrix, 0);
                        return;
                    }
                    Xline construction = entity as Xline;
                    if (construction != null)
                    {
                        InfiniteLine(construction.BasePoint, construction.UnitDir, false, matrix);
                        return;
                    }
                    Ray halfLine = entity as Ray;
                    if (halfLine != null)
                    {
                        InfiniteLine(halfLine.BasePoint, halfLine.UnitDir, true, matrix);
                        return;
                    }
                    Teigha.DatabaseServices.Curve curve = entity as Teigha.DatabaseServices.Curve;
                    // Xline and Ray are already handled above.
                    if (curve != null && !(entity is Xline) && !(entity is Ray))
                    {
                        ApproximateCount++;
                        double a = curve.StartParam, b = curve.EndParam;
                        Polyline polyline = entity as Polyline;
                        // Polylines start with one span per segment, plus one when closed, so 5
                        // vertices give 4 spans open or 5 closed. Other curves start with 8 equal
                        // parameter spans. More than 100000 spans falls back to the extents box.
                        int segments = polyline != null ? Math.Max(1, polyline.Closed ? polyline.NumberOfVertices : polyline.NumberOfVertices - 1) : 8;
                        if (segments > 100000)
                        {
                            Fallback(entity, matrix);
                            return;
                        }
                        for (int i = 0; i < segments; i++)
                        {
                            // u and v bound span i of the equal parameter steps; for example,
                            // parameters 0..4 with 4 spans give [1,2] for i = 1.
                            double u = a + (b - a) * i / segments, v = a + (b - a) * (i + 1) / segments, width = 0;
                            Polyline itemPolyline = entity as Polyline;
                            if (itemPolyline != null)
                            {
                                // A polyline's parameter runs one unit per vertex, so the floor of
                                // the span's start, clamped to the last vertex, picks the segment
                                // whose larger width is used.
                                int vertex = Math.Min((int)Math.Floor(u), itemPolyline.NumberOfVertices - 1);
                                width = Math.Max(itemPolyline.GetStartWidthAt(vertex), itemPolyline.GetEndWidthAt(vertex));
                            }
                            Sample(curve, u, v, matrix, width, 0);
                        }
                        return;
                    }
                    // Containers whose model is only their exploded display content.
                    if (entity is Dimension || entity is Leader || entity is Region)
                    {
                        Explode(entity, matrix, depth);
                        return;
                    }
                    Fallback(entity, matrix);
                }
                catch (Teigha.Runtime.Exception) { Fallback(entity, matrix); }
                catch (ArgumentException) { Fallback(entity, matrix); }
            }

            /// <summary>
            /// Explodes entity into temporary children and reads each child entity with sample
            /// matching off, so ignored samples apply only to the original entity. An explosion
            /// with no children falls back to extents. All children and the collection are disposed
            /// afterwards.
            /// </summary>
            private void Explode(Entity entity, Matrix3d matrix, int depth)
            {
                DBObjectCollection children = new DBObjectCollection();
                try
                {
                    entity.Explode(children);
                    if (children.Count == 0)
                    {
                        Fallback(entity, matrix);
                        return;
                    }
                    foreach (DBObject child in children)
                    {
                        Entity exploded = child as Entity;
                        if (exploded != null)
                            Read(exploded, matrix, depth + 1, false);
                    }
                }
                finally
                {
                    foreach (DBObject child in children) child.Dispose();
                    children.Dispose();
                }
            }

            /// <summary>
            /// Stands in for an unbounded line with one finite segment covering the work box. The
            /// segment runs from the projection of the box centre minus radius to plus radius,
            /// where radius is the box diagonal plus the height. A ray keeps only the part from its
            /// base forward and is dropped when that part ends before the box. A direction shorter
            /// than 1e-12 after transformation adds nothing.
            /// </summary>
            private void InfiniteLine(Point3d start, Vector3d direction, bool ray, Matrix3d matrix)
            {
                P2 start2 = XY(start.TransformBy(matrix));
                Vector3d d3 = direction.TransformBy(matrix);
                P2 d = new P2(d3.X, d3.Y);
                if (d.Length < 1e-12)
                    return;
                d *= 1 / d.Length;
                P2 centre = new P2((work.Left + work.Right) * 0.5, (work.Bottom + work.Top) * 0.5);
                double radius = new P2(work.Right - work.Left, work.Top - work.Bottom).Length + height;
                double from = P2.Dot(centre - start2, d) - radius, to = from + 2 * radius;
                if (ray)
                {
                    from = Math.Max(0, from);
                    if (to <= 0)
                        return;
                }
                index.Add(new Shape2(new[] { start2 + d * from, start2 + d * to }, false));
            }

            /// <summary>
            /// Halves the parameter range until the curve stays within tolerance of its chord,
            /// measured at the midpoint and at the quarter point. Recursion stops at depth 12, so
            /// one span yields at most 4096 chords. Each chord becomes a strip whose width is the
            /// polyline width scaled by the largest axis length of matrix, widened by the remaining
            /// deviation on each side.
            /// </summary>
            private void Sample(Teigha.DatabaseServices.Curve curve, double a, double b,
                Matrix3d matrix, double width, int depth)
            {
                Point3d start = curve.GetPointAtParameter(a).TransformBy(matrix);
                Point3d end = curve.GetPointAtParameter(b).TransformBy(matrix);
                double middle = (a + b) * 0.5;
                Point3d midpoint = curve.GetPointAtParameter(middle).TransformBy(matrix);
                Point3d quarter = curve.GetPointAtParameter((a + middle) * 0.5).TransformBy(matrix);
                double deviation = Math.Max((midpoint - (start + (end - start) * 0.5)).Length,
                    (quarter - (start + (end - start) * 0.25)).Length);
                if (deviation > tolerance && depth < 12)
                {
                    Sample(curve, a, middle, matrix, width, depth + 1);
                    Sample(curve, middle, b, matrix, width, depth + 1);
                    return;
                }
                // The margin is zero for straight pieces and otherwise at least the tolerance; for
                // example, deviation 0.03 with tolerance 0.05 adds 0.05 on each side.
                double margin = deviation > height * 1e-12 ? Math.Max(tolerance, deviation) : 0;
                CoordinateSystem3d axes = matrix.CoordinateSystem3d;
                double scale = Math.Max(axes.Xaxis.Length, Math.Max(axes.Yaxis.Length, axes.Zaxis.Length));
                Segment(start, end, Matrix3d.Identity, width * scale + margin * 2);
            }

            /// <summary>
            /// Zero-width segments are kept as open two-point shapes, and wider ones become
            /// rectangles; for example, (0,0) to (10,0) with width 2 gives offset (0,1), a
            /// rectangle from y = -1 to y = 1. Segments shorter than 1e-12 are dropped.
            /// </summary>
            private void Segment(Point3d a, Point3d b, Matrix3d matrix, double width)
            {
                P2 start = XY(a.TransformBy(matrix)), end = XY(b.TransformBy(matrix));
                if ((end - start).Length < 1e-12)
                    return;
                if (width <= 0)
                {
                    index.Add(new Shape2(new[] { start, end }, false));
                    return;
                }
                P2 offset = new P2(-(end - start).Y, (end - start).X) * (width * 0.5 / (end - start).Length);
                index.Add(new Shape2(new[] { start - offset, end - offset, end + offset, start + offset }, true));
            }

            /// <summary>
            /// Uses the axis-aligned box around the entity's eight transformed extents corners,
            /// grown by 1% of the height on each side. An entity without readable extents throws
            /// UnreadableObstacle; Read does not catch it, so the calling placement fails.
            /// </summary>
            private void Fallback(Entity entity, Matrix3d matrix)
            {
                Extents3d extents;
                try { extents = entity.GeometricExtents; }
                catch (Teigha.Runtime.Exception) { throw new InvalidOperationException("UnreadableObstacle:" + entity.GetRXClass().DxfName); }
                List<P2> corners = new List<P2>();
                for (int x = 0; x < 2; x++)
                    for (int y = 0; y < 2; y++)
                        for (int z = 0; z < 2; z++)
                            corners.Add(XY(new Point3d(x == 0 ? extents.MinPoint.X : extents.MaxPoint.X, y == 0 ? extents.MinPoint.Y : extents.MaxPoint.Y, z == 0 ? extents.MinPoint.Z : extents.MaxPoint.Z).TransformBy(matrix)));
                Box2 box = Box2.Of(corners);
                double margin = height * 0.01;
                index.Add(Shape2.Rectangle(box.Left - margin, box.Bottom - margin, box.Right + margin, box.Top + margin));
                ApproximateCount++;
            }
        }

    // Keep MLeaderStyle intact; entity carries workflow metadata.
    internal sealed class PointCalloutMove : MoveSession
    {
        /// <summary>
        /// Registered application name under which the callout's pivot offset is kept in extended
        /// data.
        /// </summary>
        private const string App = "NORSAVAN_PointCallout";
        private readonly Transaction transaction;
        private readonly MLeader leader;
        private readonly int cluster, line;
        /// <summary>
        /// origin is the world pivot. The initial head, text location and optional second vertex
        /// are captured so Preview always works from the same starting values.
        /// </summary>
        private readonly Point3d origin, initialHead, initialText;
        private readonly Point3d? initialTail;

        /// <summary>
        /// Accepts only a multileader with one cluster holding one line of one or two vertices, and
        /// returns that line's index with the cluster through clusterId; any other shape throws.
        /// </summary>
        private static int DirectLine(MLeader entity, out int clusterId)
        {
            int[] leaders = entity.GetLeaderIndexes().Cast<int>().ToArray();
            if (leaders.Length != 1)
                throw new ArgumentException("LeaderTopologyChanged");
            clusterId = leaders[0];
            int[] lines = entity.GetLeaderLineIndexes(clusterId).Cast<int>().ToArray();
            if (lines.Length != 1 || entity.VerticesCount(lines[0]) < 1 || entity.VerticesCount(lines[0]) > 2)
                throw new ArgumentException("LeaderTopologyChanged");
            return lines[0];
        }

        /// <summary>
        /// True when the multileader has any extended data under this application name.
        /// </summary>
        internal static bool HasOrigin(MLeader entity)
        {
            using (ResultBuffer data = entity.GetXDataForApplication(App))
                return data != null;
        }

        /// <summary>
        /// Registers the application name if it is absent, then stores the pivot as its offset from
        /// the arrowhead, encoded as a point in the 1012 world-position group. For example, pivot
        /// (10,5,0) with arrowhead (7,1,0) stores (3,4,0). Because the offset is relative to the
        /// head, it must be stored again whenever the head moves.
        /// </summary>
        internal static void StoreOrigin(MLeader entity, Point3d pivot, Transaction tr)
        {
            RegAppTable apps = (RegAppTable)tr.GetObject(entity.Database.RegAppTableId, OpenMode.ForRead);
            if (!apps.Has(App))
            {
                apps.UpgradeOpen();
                RegAppTableRecord app = new RegAppTableRecord { Name = App };
                apps.Add(app);
                tr.AddNewlyCreatedDBObject(app, true);
            }
            int clusterId;
            Point3d baseHead = entity.GetFirstVertex(DirectLine(entity, out clusterId));
            using (ResultBuffer data = new ResultBuffer(new TypedValue(1001, App),
                    new TypedValue(1012, Point3d.Origin + (pivot - baseHead))))
                entity.XData = data;
        }

        /// <summary>
        /// Opens a transaction that stays open for the whole session, and opens the leader for
        /// write. The stored offset, read as either a point or a vector, is added to the current
        /// arrowhead to recover the pivot. A missing or malformed record throws Unlinked, and any
        /// failure disposes the transaction and rethrows.
        /// </summary>
        internal PointCalloutMove(Database database, ObjectId id)
        {
            transaction = database.TransactionManager.StartTransaction();
            try
            {
                leader = (MLeader)transaction.GetObject(id, OpenMode.ForWrite);
                line = DirectLine(leader, out cluster);
                initialHead = leader.GetFirstVertex(line);
                initialText = leader.TextLocation;
                if (leader.VerticesCount(line) == 2)
                    initialTail = leader.GetLastVertex(line);
                using (ResultBuffer data = leader.GetXDataForApplication(App))
                {
                    TypedValue[] values = data?.AsArray();
                    if (values == null || values.Length != 2 || values[1].TypeCode != 1012)
                        throw new ArgumentException("Unlinked");
                    if (values[1].Value is Point3d point)
                        // Apply the stored offset relative to the arrowhead.
                        origin = initialHead + (point - Point3d.Origin);
                    else if (values[1].Value is Vector3d vector)
                        origin = initialHead + vector;
                    else
                        throw new ArgumentException("Unlinked");
                }
            }
            catch { transaction.Dispose(); throw; }
        }

        /// <summary>
        /// Moves everything but the arrowhead so the text sits at point, keeping its original Z. A
        /// second vertex shifts by the same amount as the text; otherwise the connection point
        /// serves as the tail. The arrowhead is then swung radially around the pivot, except when
        /// the text is back within 1e-10 of its start, where the initial head is restored.
        /// </summary>
        internal override void Preview(Point3d point, string firstName,
            string secondName, bool needsLeader)
        {
            Point3d text = new Point3d(point.X, point.Y, initialText.Z);
            leader.MoveMLeader(text - leader.TextLocation, MoveType.MoveAllExceptArrowHeaderPoints);
            Point3d tail;
            if (initialTail != null)
            {
                tail = initialTail.Value + (text - initialText);
                leader.SetLastVertex(line, tail);
            }
            else
                tail = leader.ConnectionPoint(-leader.GetDogleg(cluster));
            P2 radial = LabelPlacementSearch.RadialHead(XY(origin), XY(initialHead), XY(tail));
            leader.SetFirstVertex(line, text.DistanceTo(initialText) < 1e-10
                ? initialHead : new Point3d(radial.X, radial.Y, initialHead.Z));
            leader.RecordGraphicsModified(true);
        }

        /// <summary>
        /// Stores the offset again for the new arrowhead, so the pivot keeps its world position,
        /// then commits.
        /// </summary>
        internal override void Commit()
        {
            StoreOrigin(leader, origin, transaction);
            transaction.Commit();
        }

        /// <summary>
        /// Disposing without Commit aborts the session's changes.
        /// </summary>
        public override void Dispose() { transaction.Dispose(); }
    }
}
}
