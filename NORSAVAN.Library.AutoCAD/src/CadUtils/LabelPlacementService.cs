/*
 * Moves existing MText and text multileader labels, or creates new level labels, in the current
 * space so that they clear the surrounding drawing. Place checks each request, measures each
 * label's footprint, and passes the labels to Plan. Plan uses ObstacleReader to turn the current
 * space's other entities into shapes in a PlacementIndex, then asks LabelPlacementSearch for each
 * label's spot and adds the chosen text and leader shapes before the next label, so labels avoid
 * one another. MoveAndVerify applies a move and re-measures the result, throwing if it drifts.
 * CreateLevel builds entities outside the database, plans them the same way, and with apply
 * appends them and checks that they kept the planned geometry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using NORSAVAN.Library.CadUtils.Placement;

namespace NORSAVAN.Library.CadUtils
{
    public static partial class LabelPlacementService
    {
        /// <summary>
        /// Describes an entity for ignore-list matching: DXF class name, layer, colour as "RGB:"
        /// plus hex (255,0,0 gives "RGB:FF0000") for true colours or "ACI:" plus index otherwise,
        /// and for a block reference the name of its dynamic definition, or of its own record when
        /// it is not dynamic.
        /// </summary>
        internal static PlacementSample ReadSample(Entity entity, Transaction transaction)
        {
            string color;
            using (var c = entity.Color)
                color = c.ColorMethod == Autodesk.AutoCAD.Colors.ColorMethod.ByColor
                    ? string.Format(CultureInfo.InvariantCulture, "RGB:{0:X2}{1:X2}{2:X2}", c.Red, c.Green, c.Blue)
                    : "ACI:" + entity.ColorIndex.ToString(CultureInfo.InvariantCulture);
            // Non-block entities carry an empty block name.
            var block = "";
            if (entity is BlockReference reference)
            {
                var id = reference.IsDynamicBlock ? reference.DynamicBlockTableRecord : reference.BlockTableRecord;
                block = ((BlockTableRecord)transaction.GetObject(id, OpenMode.ForRead)).Name;
            }
            return new PlacementSample { Type = entity.GetRXClass().DxfName, Layer = entity.Layer, Color = color, Block = block };
        }

        public static LabelPlacementBatch Place(Database database, IReadOnlyList<LabelPlacementRequest> requests, bool apply)
        {
            // Argument errors are reported as ArgumentException messages; an empty request list
            // returns an empty batch without opening a transaction.
            if (database == null || requests == null) throw new ArgumentException("InvalidArguments");
            if (requests.Count == 0) return new LabelPlacementBatch();
            using (var tr = database.TransactionManager.StartTransaction())
            {
                var items = new List<Label>();
                var ids = new HashSet<ObjectId>();
                foreach (var request in requests)
                {
                    // Offset must be finite and strictly positive, and the base point must be
                    // finite in all three coordinates.
                    if (request == null || !Finite(request.Offset) || request.Offset <= 0 || !Finite(request.BasePoint.X) ||
                        !Finite(request.BasePoint.Y) || !Finite(request.BasePoint.Z)) throw new ArgumentException("InvalidPlacementRequest");
                    // The id set rejects repeated labels, and Plan later uses the same set to stop
                    // the labels being read as obstacles to themselves.
                    if (request.LabelId.IsNull || !request.LabelId.IsValid || request.LabelId.IsErased ||
                        request.LabelId.Database != database || !ids.Add(request.LabelId))
                        throw new ArgumentException("InvalidOrDuplicateLabel");
                    var entity = tr.GetObject(request.LabelId, OpenMode.ForRead) as Entity;
                    // Only entities owned directly by the current space are accepted; nested or
                    // other-layout entities are rejected.
                    if (entity == null || entity.OwnerId != database.CurrentSpaceId) throw new ArgumentException("LabelNotInCurrentSpace");
                    var layer = (LayerTableRecord)tr.GetObject(entity.LayerId, OpenMode.ForRead);
                    if (layer.IsLocked) throw new ArgumentException("LockedLabelLayer");
                    items.Add(ReadLabel(entity, request, database));
                }
                // Planning in handle order makes the result independent of request order; labels
                // with lower handles claim space first.
                var labels = items.OrderBy(l => l.Entity.Handle.Value).ToArray();
                var plan = Plan(database, tr, labels, ids);
                foreach (var item in plan)
                    if (apply) MoveAndVerify(item.Label, item.Choice.Center, true, database, "ExistingPlacement");
                if (apply) tr.Commit();
                // Results are keyed by id, which is unique here, so they can be returned in the
                // caller's request order.
                var results = plan.ToDictionary(p => p.Label.Entity.ObjectId, p => Result(p, apply));
                return new LabelPlacementBatch
                {
                    Results = requests.Select(r => results[r.LabelId]).ToArray(),
                    ApproximateObstacles = plan.ApproximateCount
                };
            }
        }

        /// <summary>
        /// Callers must pass at least one label, because the Min calls below throw on an empty
        /// list.
        /// </summary>
        private static PlanBatch Plan(Database database, Transaction transaction, IReadOnlyList<Label> labels, HashSet<ObjectId> excluded,
            IReadOnlyList<PlacementSample> ignoredSamples = null)
        {
            var height = labels.Min(l => l.Height);
            // Gets max(8 × smallest height, 2 × smallest offset): heights 2.5 and 3 with offset 5
            // give max(20, 10) = 20.
            var index = new PlacementIndex(Math.Max(height * 8.0, labels.Min(l => l.Request.Offset) * 2.0));
            var points = new List<P2>();
            foreach (var label in labels)
            {
                // Search radius: 1.5 × max(offset, current distance to base) plus the farthest
                // footprint corner. Offset 5, distance 4 and corner distance 3 give 7.5 + 3 =
                // 10.5, so the box spans base ± (10.5, 10.5).
                var radius = Math.Max(label.Request.Offset, (XY(label.Center) - XY(label.Request.BasePoint)).Length) * 1.5
                    + label.Footprint.Points.Max(p => (p - XY(label.Center)).Length);
                points.Add(XY(label.Request.BasePoint) + new P2(radius, radius));
                points.Add(XY(label.Request.BasePoint) - new P2(radius, radius));
                // Leader vertices widen the work box so the arrowheads and lines lie inside it.
                foreach (var leader in label.Lines) foreach (var point in leader) points.Add(XY(point));
            }
            // The work box limits how far infinite lines are added; entities are read in world
            // coordinates at depth 0.
            var reader = new ObstacleReader(database, transaction, index, height, Box2.Of(points), ignoredSamples);
            foreach (var objectId in (BlockTableRecord)transaction.GetObject(database.CurrentSpaceId, OpenMode.ForRead))
                if (!excluded.Contains(objectId)) reader.Read((Entity)transaction.GetObject(objectId, OpenMode.ForRead), Matrix3d.Identity, 0);
            var plan = new PlanBatch { ApproximateCount = reader.ApproximateCount };
            foreach (var label in labels)
            {
                var servedPoint = XY(label.Request.BasePoint);
                var center = XY(label.Center);
                var direction = center - servedPoint;
                // Keeps the label's current bearing from its base point; a label centred exactly
                // on the base gets Atan2(0,0) = 0.
                var rotation = Math.Atan2(direction.Y, direction.X);
                // The footprint is shifted so its centre is at the origin, then widened with
                // ExpandRectangle by 0.1 × height.
                var text = label.Footprint.Translate(new P2(-center.X, -center.Y)).ExpandRectangle(label.Height * 0.1);
                // A label already farther away than requested keeps its present distance as the
                // minimum.
                var offset = Math.Max(label.Request.Offset, direction.Length);
                var choice = LabelPlacementSearch.Find(servedPoint, offset, rotation, label.Height, text, index, center);
                // Chosen shapes go into the index right away, so every later label in the loop
                // treats this one as an obstacle.
                foreach (var shape in choice.Shapes) index.Add(shape);
                // Leader obstacles come from a moved clone, so planning leaves the entity itself
                // untouched.
                if (label.Leader != null) foreach (var shape in LeaderAt(label, choice.Center - center)) index.Add(shape);
                plan.Add(new PlannedLabel { Label = label, Choice = choice, Offset = offset });
            }
            return plan;
        }

        private static void MoveLeaderPreservingArrowheads(MLeader leader, Vector3d delta)
        {
            // Text, lines and landing move by delta while every arrowhead vertex stays where it
            // was.
            leader.MoveMLeader(delta, MoveType.MoveAllExceptArrowHeaderPoints);
        }

        private static void MoveAndVerify(Label label, P2 center, bool resident, Database database, string stage)
        {
            // Only the XY change is applied; the label keeps its elevation.
            var delta = new Vector3d(center.X - label.Center.X, center.Y - label.Center.Y, 0);
            // Moves shorter than 1e-10 × height are skipped, leaving the entity untouched.
            if (delta.Length <= label.Height * 1e-10) return;
            // Resident means the entity is in the database and open in the transaction; templates
            // are never upgraded or flagged.
            if (resident && !label.Entity.IsWriteEnabled) label.Entity.UpgradeOpen();
            if (label.Leader == null)
            {
                label.Entity.TransformBy(Matrix3d.Displacement(delta));
            }
            else
            {
                MoveLeaderPreservingArrowheads(label.Leader, delta);
                // For callouts with a project base, the arrowhead is put on the radial line from
                // that base; other labels return null and keep their arrowheads.
                var radialHead = RotatePointHead(label, label.Leader);
                VerifyArrowheads(label, stage, label.Leader, radialHead);
                // Updating the stored head makes later VerifyArrowheads calls, such as
                // ResidentFinal, expect the rotated position.
                if (radialHead.HasValue) label.Lines[0][0] = radialHead.Value;
            }
            // Label.Center is not updated here; callers that need the new centre re-read the
            // label.
            var actual = ReadLabel(label.Entity, label.Request, database, transient: !resident);
            var expected = label.Center + delta;
            var error = actual.Center.DistanceTo(expected);
            var tolerance = label.Height * 1e-6;
            // Drift above 1e-6 × height throws; the message reports the footprint's first-edge
            // angle, both centres and the drift.
            if (error > tolerance)
            {
                var drift = actual.Center - expected;
                var vector = actual.Footprint.Points[1] - actual.Footprint.Points[0];
                var angle = Math.Atan2(vector.Y, vector.X) * 180.0 / Math.PI;
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture,
                    "PlacementCenterMismatch:stage={0};type={1};angleDeg={2:G17};expected=({3:G17},{4:G17},{5:G17});actual=({6:G17},{7:G17},{8:G17});delta=({9:G17},{10:G17},{11:G17});distance={12:G17};tolerance={13:G17}",
                    stage, label.Leader == null ? "MText" : "MLeader", angle,
                    expected.X, expected.Y, expected.Z,
                    actual.Center.X, actual.Center.Y, actual.Center.Z,
                    drift.X, drift.Y, drift.Z, error, tolerance));
            }
            if (resident) label.Entity.RecordGraphicsModified(true);
        }

        /// <summary>
        /// The new centre keeps the original Z, because placement only changes X and Y.
        /// </summary>
        private static LabelPlacementResult Result(PlannedLabel item, bool applied) => new LabelPlacementResult
        {
            LabelId = item.Label.Entity.ObjectId,
            Center = new Point3d(item.Choice.Center.X, item.Choice.Center.Y, item.Label.Center.Z),
            OriginalCenter = item.Label.Center,
            Offset = item.Offset,
            Preserved = item.Choice.Preserved,
            OverlapScore = item.Choice.Score,
            Conflicts = item.Choice.Conflicts,
            Candidates = item.Choice.Candidates,
            Applied = applied
        };

        /// <summary>
        /// Transient labels skip the annotation-scale check, so entities outside the database can
        /// be measured.
        /// </summary>
        private static Label ReadLabel(Entity entity, LabelPlacementRequest request, Database database, bool transient = false)
        {
            var label = new Label { Request = request, Entity = entity };
            var text = entity as MText;
            if (entity is MLeader leader)
            {
                // Only multileaders with MText content are accepted.
                if (leader.ContentType != ContentType.MTextContent) throw new ArgumentException("NonTextMLeader");
                label.Leader = leader;
                // For a multileader, the MText obtained here is disposed in the finally; a plain
                // MText is not, because it is the label entity itself.
                text = leader.MText;
                foreach (int cluster in leader.GetLeaderIndexes())
                {
                    foreach (int line in leader.GetLeaderLineIndexes(cluster))
                    {
                        // A leader line may have zero vertices; such a line
                        // has no endpoint and is skipped.
                        var vertices = new Point3d[leader.VerticesCount(line)];
                        for (int i = 0; i < vertices.Length; i++) vertices[i] = leader.GetVertex(line, i);
                        // Lines with no vertex are skipped, so Lines holds one entry per line that
                        // has at least one vertex, in leader order.
                        if (vertices.Length >= 1) label.Lines.Add(vertices);
                    }
                }
            }
            if (text == null) throw new ArgumentException("ExpectedMTextOrMLeader");
            try
            {
                // The normal must be +Z or −Z within 1e-9; tilted text is rejected.
                if (Math.Abs(Math.Abs(text.Normal.Z) - 1.0) > 1e-9) throw new ArgumentException("NonPlanarLabel");
                // A resident annotative label must already carry the current annotation scale.
                if (!transient && entity.Annotative == AnnotativeStates.True && !entity.HasContext(database.Cannoscale))
                    throw new ArgumentException("MissingCurrentAnnotationScale");
                label.Footprint = TextFootprint(text, Matrix3d.Identity, out label.Center, out label.Height);
                return label;
            }
            finally { if (label.Leader != null) text.Dispose(); }
        }

        private static Point3d? RotatePointHead(Label label, MLeader leader)
        {
            // Returns null for labels without a project base, leaving arrowheads unrotated.
            if (!label.ProjectBase.HasValue) return null;
            var basePoint = label.ProjectBase.Value;
            // Single throws unless there is exactly one cluster and one line.
            int cluster = leader.GetLeaderIndexes().Cast<int>().Single();
            int line = leader.GetLeaderLineIndexes(cluster).Cast<int>().Single();
            var head = leader.ConnectionPoint(-leader.GetDogleg(cluster));
            var original = label.Lines[0][0];
            // RadialHead gets the base point, the head read when the label was measured, and the
            // current connection point; the result keeps the original head's Z.
            var unit = LabelPlacementSearch.RadialHead(XY(basePoint), XY(original), XY(head));
            var rotated = new Point3d(unit.X, unit.Y, original.Z);
            leader.SetFirstVertex(line, rotated);
            return rotated;
        }

        private static void VerifyArrowheads(Label label, string stage, MLeader moved = null, Point3d? radialHead = null)
        {
            // Compares either the moved copy or the label's own leader against the vertices
            // recorded by ReadLabel.
            var leader = moved ?? label.Leader;
            int current = 0;
            foreach (var cluster in leader.GetLeaderIndexes().Cast<int>())
            foreach (var line in leader.GetLeaderLineIndexes(cluster).Cast<int>())
            {
                // Skipping empty lines in the same order as ReadLabel keeps current aligned with
                // the Lines entries.
                if (leader.VerticesCount(line) < 1) continue;
                // A changed vertex count, or more non-empty lines than recorded, means the
                // leader's shape changed.
                if (current >= label.Lines.Count || leader.VerticesCount(line) != label.Lines[current].Length)
                    throw new InvalidOperationException("LeaderTopologyChanged");
                // A radial head, when given, is the expected arrowhead for every line; otherwise
                // each line's first recorded vertex is expected.
                var expected = radialHead ?? label.Lines[current][0];
                var actual = leader.GetFirstVertex(line);
                var drift = actual.DistanceTo(expected);
                // Arrowheads must stay within 1e-8 × height, a hundred times tighter than the
                // centre check.
                var tolerance = label.Height * 1e-8;
                if (drift > tolerance)
                {
                    var vector = actual - expected;
                    throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture,
                        "LeaderArrowheadMoved:stage={0};line={1};vertices={2};radial={3};expected=({4:G17},{5:G17},{6:G17});actual=({7:G17},{8:G17},{9:G17});delta=({10:G17},{11:G17},{12:G17});distance={13:G17};tolerance={14:G17}",
                        stage, line, label.Lines[current].Length, radialHead.HasValue,
                        expected.X, expected.Y, expected.Z, actual.X, actual.Y, actual.Z,
                        vector.X, vector.Y, vector.Z, drift, tolerance));
                }
                current++;
            }
            // Fewer non-empty lines than recorded also counts as a topology change.
            if (current != label.Lines.Count) throw new InvalidOperationException("LeaderTopologyChanged");
        }

        private static IEnumerable<Shape2> LeaderAt(Label label, P2 delta)
        {
            // Obstacle shapes of a moved copy of the leader: its line
            // segments, the segment to the landing and the dogleg.
            using (var copy = (MLeader)label.Leader.Clone())
            {
                MoveLeaderPreservingArrowheads(copy, new Vector3d(delta.X, delta.Y, 0));
                VerifyArrowheads(label,
                    "PlanLeaderCopy",
                    copy,
                    delta.Length <= label.Height * 1e-10 ? null : RotatePointHead(label, copy));
                foreach (var cluster in copy.GetLeaderIndexes().Cast<int>())
                {
                    var dogleg = copy.GetDogleg(cluster);
                    var doglegLength = copy.GetDoglegLength(cluster);
                    foreach (var line in copy.GetLeaderLineIndexes(cluster).Cast<int>())
                    {
                        // One shape per pair of consecutive vertices; only the first segment
                        // passes the arrowhead point as its last argument.
                        for (int i = 1; i < copy.VerticesCount(line); i++)
                            yield return new Shape2(
                                new[] { XY(copy.GetVertex(line, i - 1)), XY(copy.GetVertex(line, i)) },
                                false, null,
                                i == 1 ? XY(copy.GetFirstVertex(line)) : (P2?)null);
                        if (copy.VerticesCount(line) > 0)
                        {
                            var connection = copy.ConnectionPoint(-dogleg);
                            // Landing point: the connection point minus dogleg direction × dogleg
                            // length.
                            var landing = connection - dogleg * doglegLength;
                            var last = copy.GetLastVertex(line);
                            // The segment from the last vertex to the landing is added when longer
                            // than 1e-10 × height; on a one-vertex line it starts at the
                            // arrowhead, so it carries that point.
                            if (last.DistanceTo(landing) > label.Height * 1e-10)
                                yield return new Shape2(new[] { XY(last), XY(landing) }, false, null, copy.VerticesCount(line) == 1 ? XY(last) : (P2?)null);
                            // A zero-length dogleg adds no shape.
                            if (doglegLength > 0)
                                yield return new Shape2(new[] { XY(landing), XY(connection) }, false, null, null);
                        }
                    }
                }
            }
        }

        private static Shape2 TextFootprint(MText text, Matrix3d matrix, out Point3d center, out double height)
        {
            var bounds = text.GetBoundingPoints();
            // The center is the average of the four bounding corners rather
            // than being inferred from the attachment point.
            if (bounds.Count != 4) throw new InvalidOperationException("MissingTextBounds");
            center = Point3d.Origin + (bounds[0] - Point3d.Origin + (bounds[1] - Point3d.Origin) + (bounds[2] - Point3d.Origin) + (bounds[3] - Point3d.Origin)) * 0.25;
            // Width runs from corner 0 to corner 1 and height from corner 2 to corner 0, following
            // GetBoundingPoints' corner order.
            Vector3d measuredWidth = bounds[1] - bounds[0], measuredHeight = bounds[0] - bounds[2];
            if (measuredWidth.Length < 1e-12 || measuredHeight.Length < 1e-12 || !Finite(text.TextHeight) || text.TextHeight <= 0)
                throw new ArgumentException("EmptyOrDegenerateText");
            // Ratio of drawn width to ActualWidth: a drawn width of 20 with ActualWidth 10 gives
            // 2, so TextHeight 2.5 becomes height 5. An ActualWidth of about zero falls back to 1.
            var linearMeasure = text.ActualWidth > 1e-12 ? measuredWidth.Length / text.ActualWidth : 1.0;
            height = text.TextHeight * linearMeasure;
            // With a background mask of scale factor f, each side grows by (f − 1) × height; f =
            // 1.5 and height 5 add 2.5 per side.
            var maskScale = text.BackgroundFill ? Math.Max(0, text.BackgroundScaleFactor - 1.0) * height : 0.0;
            measuredWidth = measuredWidth.GetNormal() * (measuredWidth.Length * 0.5 + maskScale);
            measuredHeight = measuredHeight.GetNormal() * (measuredHeight.Length * 0.5 + maskScale);
            // Corners run counter-clockwise from the lower left in the text's own axes.
            var local = new[] { center - measuredWidth - measuredHeight, center + measuredWidth - measuredHeight, center + measuredWidth + measuredHeight, center - measuredWidth + measuredHeight };
            var shape = new Shape2(local.Select(p => XY(p.TransformBy(matrix))), true, null, null);
            // Text seen edge-on after the matrix collapses to almost no area and is rejected.
            if (Math.Abs(Shape2.SignedArea(shape.Points)) < height * height * 1e-12) throw new ArgumentException("DegenerateProjectedText");
            center = center.TransformBy(matrix);
            return shape;
        }

        private static P2 XY(Point3d p) => new P2(p.X, p.Y);
        /// <summary>
        /// True unless the value is NaN or ±infinity.
        /// </summary>
        private static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

        public static LabelPlacementBatch CreateLevel(Database database, LevelLabelOptions options, IReadOnlyList<LevelLabelSpec> specs, bool apply)
        {
            // Height and NominalOffset must be positive; Frame only needs to be finite, and zero
            // is allowed.
            if (database == null || options == null || specs == null || specs.Count == 0 || !Finite(options.Height) ||
                options.Height <= 0 || !Finite(options.NominalOffset) || options.NominalOffset <= 0 || !Finite(options.Frame) ||
                string.IsNullOrWhiteSpace(options.Layer) || string.IsNullOrWhiteSpace(options.Style))
                throw new ArgumentException("InvalidLevelLabelOptions");
            // Parsed once; Plan passes these to ObstacleReader so matching entities are not
            // treated as obstacles.
            var ignoredSamples = PlacementExclusions.Parse(options.IgnoredSamples);
            using (var tr = database.TransactionManager.StartTransaction())
            {
                var layers = (LayerTable)tr.GetObject(database.LayerTableId, OpenMode.ForRead);
                if (!layers.Has(options.Layer)) throw new ArgumentException("UnknownTargetLayer");
                var layer = (LayerTableRecord)tr.GetObject(layers[options.Layer], OpenMode.ForRead);
                if (layer.IsLocked) throw new ArgumentException("LockedLabelLayer");
                ObjectId styleId;
                // Callout selects a multileader style from the style dictionary; otherwise Style
                // names a text style.
                if (options.Callout)
                {
                    var styles = (DBDictionary)tr.GetObject(database.MLeaderStyleDictionaryId, OpenMode.ForRead);
                    if (!styles.Contains(options.Style)) throw new ArgumentException("UnknownLeaderStyle");
                    styleId = styles.GetAt(options.Style);
                }
                else
                {
                    var styles = (TextStyleTable)tr.GetObject(database.TextStyleTableId, OpenMode.ForRead);
                    if (!styles.Has(options.Style)) throw new ArgumentException("UnknownTextStyle");
                    styleId = styles[options.Style];
                }
                // Every built entity is tracked so the finally can dispose those never added to
                // the database, whether the call fails or runs as a preview.
                var templates = new List<Entity>();
                try
                {
                    var labels = new List<Label>();
                    foreach (var spec in specs)
                    {
                        // Per-spec Frame and NominalOffset fall back to the options; ColorIndex
                        // must be 0–256 and MaskScale 1–5.
                        if (spec == null || !Finite(spec.BasePoint.X) || !Finite(spec.BasePoint.Y) || !Finite(spec.BasePoint.Z) ||
                            !Finite(spec.Direction) || !Finite(spec.Frame ?? options.Frame) || !Finite(spec.NominalOffset ?? options.NominalOffset) ||
                            (spec.NominalOffset ?? options.NominalOffset) <= 0 ||
                            string.IsNullOrWhiteSpace(spec.Contents) ||
                            spec.ColorIndex < 0 || spec.ColorIndex > 256 || !Finite(spec.MaskScale) || spec.MaskScale < 1 || spec.MaskScale > 5)
                            throw new ArgumentException("InvalidLevelLabelSpec");
                        if (spec.ProjectBase.HasValue && (!Finite(spec.ProjectBase.Value.X) || !Finite(spec.ProjectBase.Value.Y) || !Finite(spec.ProjectBase.Value.Z))) throw new ArgumentException("InvalidPointLabelSpec");
                        var template = BuildLevelTemplate(database, tr, options, spec, styleId);
                        templates.Add(template);
                        // Templates stay non-annotative while planned; annotation is switched on
                        // only after appending.
                        if (template.Annotative != AnnotativeStates.False) template.Annotative = AnnotativeStates.False;
                        template.LayerId = layer.ObjectId;
                        template.ColorIndex = (int)spec.ColorIndex;
                        var nominalOffset = spec.NominalOffset ?? options.NominalOffset;
                        var request = new LabelPlacementRequest(ObjectId.Null, spec.BasePoint, nominalOffset);
                        var label = ReadLabel(template, request, database, transient: true);
                        var direction = new P2(Math.Cos(spec.Direction), Math.Sin(spec.Direction));
                        // With mask clearance, this is the footprint's reach from its centre along
                        // the direction. Facing east with half-width 4 and offset 3, the centre
                        // goes 7 from the base, leaving a symmetric rectangle's near edge 3 away.
                        var clearance = spec.UseMaskClearance ? label.Footprint.Points.Max(p => P2.Dot(p - XY(label.Center), direction)) : 0.0;
                        var initial = XY(spec.BasePoint) + direction * (clearance + nominalOffset);
                        MoveAndVerify(label, initial, false, database, "InitialCenter");
                        // Re-read the footprint after the first movement.
                        label = ReadLabel(template, request, database, transient: true);
                        var separation = XY(label.Center) - XY(spec.BasePoint);
                        var offset = separation.Length;
                        // If the centre ends within 1e-8 × height of the base, the label is moved
                        // again to the nominal offset alone and re-measured.
                        if (offset <= options.Height * 1e-8) { var fallback = XY(spec.BasePoint) + direction * nominalOffset; MoveAndVerify(label, fallback, false, database, "FallbackCenter"); label = ReadLabel(template, request, database, transient: true); separation = XY(label.Center) - XY(spec.BasePoint); offset = separation.Length; }
                        if (spec.ProjectBase.HasValue)
                        {
                            var basePoint = spec.ProjectBase.Value;
                            // A callout with a project base is served from that base at its
                            // current distance; if that distance is nearly zero, the request made
                            // earlier from the spec's base point and nominal offset is kept.
                            if (options.Callout)
                            {
                                label.ProjectBase = basePoint;
                                separation = XY(label.Center) - XY(basePoint);
                                var callout = separation.Length;
                                if (callout > options.Height * 1e-8) label.Request = new LabelPlacementRequest(ObjectId.Null, basePoint, callout);
                            }
                            else label.Request = new LabelPlacementRequest(ObjectId.Null, spec.BasePoint, offset);
                        }
                        else label.Request = new LabelPlacementRequest(ObjectId.Null, spec.BasePoint, offset);
                        label.MaskScale = spec.MaskScale;
                        labels.Add(label);
                    }
                    // No existing label is moved by placement or callout.
                    var plan = Plan(database, tr, labels, new HashSet<ObjectId>(), ignoredSamples);
                    foreach (var item in plan)
                        MoveAndVerify(item.Label, item.Choice.Center, false, database, "ApplyPlacement");
                    if (apply)
                    {
                        // Applying appends each template, makes it annotative for the current
                        // scale, and then sets text height, attachment and mask again.
                        var space = (BlockTableRecord)tr.GetObject(database.CurrentSpaceId, OpenMode.ForWrite);
                        foreach (var item in plan)
                        {
                            var entity = item.Label.Entity;
                            space.AppendEntity(entity);
                            tr.AddNewlyCreatedDBObject(entity, true);
                            entity.Annotative = AnnotativeStates.True;
                            if (!entity.HasContext(database.Cannoscale)) entity.AddContext(database.Cannoscale);
                            if (entity is MText resident)
                            {
                                resident.TextHeight = options.Height;
                                resident.Attachment = AttachmentPoint.MiddleCenter;
                                resident.BackgroundFill = true;
                                resident.BackgroundScaleFactor = item.Label.MaskScale;
                            }
                            else
                            {
                                var callout = (MLeader)entity;
                                callout.TextAlignmentType = TextAlignmentType.CenterAlignment;
                                // The multileader's text is edited on the MText obtained from it
                                // and then assigned back.
                                using (var text = callout.MText)
                                {
                                    text.TextHeight = options.Height;
                                    text.Attachment = AttachmentPoint.MiddleCenter;
                                    text.BackgroundFill = true;
                                    text.BackgroundScaleFactor = item.Label.MaskScale;
                                    callout.MText = text;
                                }
                            }
                            // If the changes made after appending moved the centre beyond 1e-6 ×
                            // height, one corrective move is tried before the check below throws.
                            var resolved = ReadLabel(entity, item.Label.Request, database);
                            var serialized = new Point3d(item.Choice.Center.X, item.Choice.Center.Y, item.Label.Center.Z);
                            if (resolved.Center.DistanceTo(serialized) > item.Label.Height * 1e-6)
                            {
                                MoveAndVerify(resolved, item.Choice.Center, true, database, "ResidentCenterCorrection");
                                resolved = ReadLabel(entity, item.Label.Request, database);
                            }
                            if (resolved.Center.DistanceTo(serialized) > item.Label.Height * 1e-6)
                                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "AnnotationCenterChanged:delta=({0:G9},{1:G9},{2:G9})",
                                    resolved.Center.X - serialized.X, resolved.Center.Y - serialized.Y, resolved.Center.Z - serialized.Z));
                            // Compares each corner with the planned footprint, in the same corner
                            // order, within 1e-5 × height.
                            var expected = item.Label.Footprint.Translate(item.Choice.Center - XY(item.Label.Center));
                            for (int i = 0; i < resolved.Footprint.Points.Length; i++)
                                if ((resolved.Footprint.Points[i] - expected.Points[i]).Length > item.Label.Height * 1e-5)
                                    throw new InvalidOperationException("AnnotationGeometryChanged");
                            if (item.Label.Leader != null)
                            {
                                // For callouts, Lines holds the rotated head, so this checks the
                                // radial arrowhead.
                                VerifyArrowheads(item.Label, "ResidentFinal");
                                if (item.Label.ProjectBase.HasValue)
                                    PointCalloutMove.StoreOrigin(item.Label.Leader, item.Label.ProjectBase.Value, tr);
                            }
                        }
                    }
                    // Results follow spec order, since CreateLevel plans the labels in input order
                    // rather than by handle; they are built before the commit.
                    var batch = new LabelPlacementBatch { Results = plan.Select(p => Result(p, apply)).ToArray(), ApproximateObstacles = plan.ApproximateCount };
                    if (apply) tr.Commit();
                    return batch;
                }
                finally { foreach (var template in templates) if (template.ObjectId.IsNull) template.Dispose(); }
            }
        }

        private static Entity BuildLevelTemplate(Database database, Transaction transaction, LevelLabelOptions options, LevelLabelSpec spec, ObjectId styleId)
        {
            // Spec values override the shared options.
            var frame = spec.Frame ?? options.Frame;
            var nominalOffset = spec.NominalOffset ?? options.NominalOffset;
            // Direction in the frame's own axes: Direction 75° with Frame 30° gives 45°.
            var local = spec.Direction - frame;
            // Decides the dogleg side: a local direction of 100° has a negative cosine, so the
            // landing faces −X.
            var rightSide = Math.Cos(local) >= 0;
            if (!options.Callout)
            {
                var text = new MText();
                try
                {
                    text.SetDatabaseDefaults(database);
                    text.TextStyleId = styleId;
                    text.Contents = spec.Contents;
                    if (!spec.UseMaskClearance) text.ColorIndex = (int)spec.ColorIndex;
                    text.TextHeight = options.Height;
                    text.Width = 0;
                    text.Normal = Vector3d.ZAxis;
                    // Plain text is rotated to the frame and placed along the world Direction.
                    text.Rotation = frame;
                    text.Attachment = AttachmentPoint.MiddleCenter;
                    // Preliminary location; the final center is set by the placement solver.
                    text.Location = spec.BasePoint + new Vector3d(Math.Cos(spec.Direction), Math.Sin(spec.Direction), 0) * nominalOffset;
                    text.BackgroundFill = true;
                    text.BackgroundScaleFactor = spec.MaskScale;
                    return text;
                }
                catch { text.Dispose(); throw; }
            }
            var leader = new MLeader();
            try
            {
                leader.SetDatabaseDefaults(database);
                leader.MLeaderStyle = styleId;
                // Forced non-annotative here too, matching the template rule in CreateLevel.
                if (leader.Annotative != AnnotativeStates.False) leader.Annotative = AnnotativeStates.False;
                leader.ContentType = ContentType.MTextContent;
                using (var plane = new Plane(spec.BasePoint, Vector3d.ZAxis)) leader.SetPlane(plane);
                var style = (MLeaderStyle)transaction.GetObject(styleId, OpenMode.ForRead);
                // The callout is built unrotated along the local direction, then turned by the
                // frame below, so 45° local with a 30° frame ends at 75°.
                var preliminaryText = spec.BasePoint + new Vector3d(Math.Cos(local), Math.Sin(local), 0) * nominalOffset;
                using (var mtext = new MText())
                {
                    mtext.SetDatabaseDefaults(database);
                    mtext.TextStyleId = style.TextStyleId;
                    mtext.TextHeight = options.Height;
                    mtext.Width = 0;
                    mtext.Contents = spec.Contents;
                    if (!spec.UseMaskClearance) mtext.ColorIndex = (int)spec.ColorIndex;
                    mtext.Attachment = AttachmentPoint.MiddleCenter;
                    mtext.Location = preliminaryText;
                    mtext.BackgroundFill = true;
                    mtext.BackgroundScaleFactor = spec.MaskScale;
                    leader.MText = mtext;
                }
                leader.TextHeight = options.Height;
                // Arrowhead size is half the text height.
                leader.ArrowSize = options.Height * 0.5;
                leader.EnableDogleg = true;
                // With zero dogleg and landing gap, the landing coincides with the connection
                // point next to the text.
                leader.DoglegLength = 0;
                leader.LandingGap = 0;
                leader.TextAlignmentType = TextAlignmentType.CenterAlignment;
                int cluster = leader.AddLeader();
                int line = leader.AddLeaderLine(cluster);
                leader.SetDogleg(cluster, rightSide ? Vector3d.XAxis : -Vector3d.XAxis);
                leader.SetDoglegLength(cluster, 0);
                // The single vertex, which is the arrowhead, sits on the base point.
                leader.AddFirstVertex(line, spec.BasePoint);
                leader.TextLocation = preliminaryText;
                var preliminaryDogleg = leader.GetDogleg(cluster);
                var preliminaryLanding = leader.ConnectionPoint(-preliminaryDogleg);
                // Moves everything except the arrowhead by the gap between the connection point
                // and the preliminary text position, bringing the landing to that spot.
                MoveLeaderPreservingArrowheads(leader, preliminaryText - preliminaryLanding);
                // Rotation about the base point keeps the arrowhead on the base point; angles
                // within 1e-12 of zero are skipped.
                if (Math.Abs(frame) > 1e-12) leader.TransformBy(Matrix3d.Rotation(frame, Vector3d.ZAxis, spec.BasePoint));
                return leader;
            }
            catch { leader.Dispose(); throw; }
        }

        /// <summary>
        /// Working state for one label while it is planned and moved.
        /// </summary>
        private sealed class Label
        {
            public LabelPlacementRequest Request;
            public Entity Entity;
            public Shape2 Footprint;
            public Point3d Center;
            public double Height;
            /// <summary>
            /// CreateLevel overwrites this with the spec's mask scale before planning.
            /// </summary>
            public double MaskScale = 1.2;
            public MLeader Leader;
            /// <summary>
            /// Set only for CreateLevel callouts; it enables radial arrowhead rotation and the
            /// stored pivot link.
            /// </summary>
            public Point3d? ProjectBase;
            // Vertices of each leader line that has at least one vertex.
            public readonly List<Point3d[]> Lines = new List<Point3d[]>();
        }
        /// <summary>
        /// Pairs a label with the spot the search chose and the minimum offset used for it.
        /// </summary>
        private sealed class PlannedLabel { public Label Label; public PlacementChoice Choice; public double Offset; }
        /// <summary>
        /// ApproximateCount is copied from the ObstacleReader's count.
        /// </summary>
        private sealed class PlanBatch : List<PlannedLabel> { public int ApproximateCount; }

        /// <summary>
        /// Turns drawing entities into obstacle shapes in the PlacementIndex, expanding blocks and
        /// exploding composite entities recursively with their transforms. Entities it cannot model
        /// exactly fall back to inflated extents rectangles.
        /// </summary>
        private sealed class ObstacleReader
        {
            private readonly Database db; private readonly Transaction tr; private readonly PlacementIndex index;
            private readonly double height, tolerance, pointRadius;
            private readonly Box2 work;
            /// <summary>
            /// Block records on the current nesting chain; a record met again inside itself falls
            /// back to its extents instead of recursing.
            /// </summary>
            private readonly HashSet<ObjectId> path = new HashSet<ObjectId>();
            private readonly IReadOnlyList<PlacementSample> ignoredSamples;
            /// <summary>
            /// Counts point markers, sampled curves and extents fallbacks.
            /// </summary>
            public int ApproximateCount { get; private set; }
            public ObstacleReader(Database database, Transaction transaction, PlacementIndex target, double nominalHeight, Box2 workBounds,
                IReadOnlyList<PlacementSample> samples = null)
            {
                ignoredSamples = samples ?? Array.Empty<PlacementSample>();
                // Curve sampling tolerance is 2% of the nominal height.
                db = database; tr = transaction; index = target; height = nominalHeight; tolerance = height * 0.02; work = workBounds;
                // A positive Pdsize is a drawing size. A negative one is a percentage of the
                // active view height (−10 with a 200-unit view gives 20), and zero gives 5% of it.
                // Without this database's active document, 0.2 × height is used.
                var pointSize = db.Pdsize;
                if (pointSize <= 0)
                {
                    var doc = Application.DocumentManager.MdiActiveDocument;
                    if (doc != null && doc.Database == db)
                        using (var view = doc.Editor.GetCurrentView()) pointSize = view.Height * (pointSize < 0 ? -pointSize / 100.0 : 0.05);
                    else pointSize = height * 0.2;
                }
                // Pdmode values 0 and 1 use 0.1 × height regardless of Pdsize.
                if (db.Pdmode == 0 || db.Pdmode == 1) pointSize = height * 0.1;
                // The radius is at least 0.05 × height.
                pointRadius = Math.Max(height * 0.05, pointSize * 0.5);
            }
            public void Read(Entity entity, Matrix3d matrix, int depth, bool matchSamples = true)
            {
                // Samples are matched against the original entity, not against exploded parts.
                if (matchSamples && ignoredSamples.Count > 0)
                {
                    var candidate = LabelPlacementService.ReadSample(entity, tr);
                    // Matching entities add no obstacle, and neither do their contents.
                    if (ignoredSamples.Any(sample => sample.Matches(candidate))) return;
                }
                // Hatches, solids and traces never become obstacles.
                if (entity is Hatch || entity is Solid || entity is Trace) return;
                // A variable attribute definition is only rendered through its owning block reference.
                if (entity is AttributeDefinition definition && !definition.Constant) return;
                // Nesting deeper than 32 levels is approximated by extents.
                if (depth > 32) { Fallback(entity, matrix); return; }
                if (entity is MInsertBlock) { try { Explode(entity, matrix, depth); } catch (Autodesk.AutoCAD.Runtime.Exception) { Fallback(entity, matrix); } return; }
                if (entity is BlockReference block)
                {
                    // A block record already being expanded higher up falls back to the
                    // reference's extents.
                    if (!path.Add(block.BlockTableRecord)) { Fallback(entity, matrix); return; }
                    try
                    {
                        // Child entities are read through the composed matrix × BlockTransform;
                        // erased children are skipped.
                        foreach (var objectId in (BlockTableRecord)tr.GetObject(block.BlockTableRecord, OpenMode.ForRead))
                            if (!objectId.IsErased) Read((Entity)tr.GetObject(objectId, OpenMode.ForRead), matrix * block.BlockTransform, depth + 1, matchSamples);
                        // Attribute references use the caller's matrix, not the block transform.
                        foreach (ObjectId attributeId in block.AttributeCollection)
                            Read((Entity)tr.GetObject(attributeId, OpenMode.ForRead), matrix, depth + 1, matchSamples);
                    }
                    catch (Autodesk.AutoCAD.Runtime.Exception) { Fallback(entity, matrix); }
                    finally { path.Remove(block.BlockTableRecord); }
                    return;
                }
                try
                {
                    if (entity is MText text)
                    {
                        double height;
                        index.Add(TextFootprint(text, matrix, out _, out height));
                        return;
                    }
                    // Text multileaders are exploded into parts; other multileaders reach the
                    // extents fallback at the end.
                    if (entity is MLeader leader && leader.ContentType == ContentType.MTextContent) { Explode(entity, matrix, depth); return; }
                    if (entity is DBPoint point)
                    {
                        ApproximateCount++;
                        var p = point.Position.TransformBy(matrix);
                        // A 16-sided polygon circumscribing the point marker.
                        var coordinate = matrix.CoordinateSystem3d;
                        // Dividing by cos(π/16) makes the 16-gon contain the marker circle: radius
                        // 1 becomes about 1.0196, scaled by the larger axis length.
                        var radius = pointRadius * Math.Max(coordinate.Xaxis.Length, coordinate.Yaxis.Length) / Math.Cos(Math.PI / 16);
                        index.Add(new Shape2(Enumerable.Range(0, 16).Select(i => new P2(p.X + radius * Math.Cos(i * Math.PI / 8), p.Y + radius * Math.Sin(i * Math.PI / 8))), true, XY(p), null));
                        return;
                    }
                    if (entity is Line line) { Segment(line.StartPoint, line.EndPoint, matrix, 0); return; }
                    if (entity is Xline xline) { InfiniteLine(xline.BasePoint, xline.UnitDir, false, matrix); return; }
                    if (entity is Ray ray) { InfiniteLine(ray.BasePoint, ray.UnitDir, true, matrix); return; }
                    if (entity is Curve curve && !(entity is Xline) && !(entity is Ray))
                    {
                        ApproximateCount++;
                        var start = curve.StartParam;
                        var end = curve.EndParam;
                        // A polyline gets one step per segment, counting the closing segment when
                        // closed; other curves get 8 steps.
                        var steps = entity is Polyline pl ? Math.Max(1, pl.Closed ? pl.NumberOfVertices : pl.NumberOfVertices - 1) : 8;
                        if (steps > 100000) { Fallback(entity, matrix); return; }
                        for (int i = 0; i < steps; i++)
                        {
                            var a = start + (end - start) * i / steps; var b = start + (end - start) * (i + 1) / steps;
                            var width = 0.0;
                            // Each step uses the wider of its segment's start and end widths, with
                            // the index clamped to the last vertex.
                            if (entity is Polyline polyline) { var segment = Math.Min((int)Math.Floor(a), polyline.NumberOfVertices - 1); width = Math.Max(polyline.GetStartWidthAt(segment), polyline.GetEndWidthAt(segment)); }
                            Sample(curve, a, b, matrix, width, 0);
                        }
                        return;
                    }
                    // These types are exploded and their parts read; anything else not handled
                    // above falls back to extents.
                    if (entity is Dimension || entity is Leader || entity is Region) { Explode(entity, matrix, depth); return; }
                    Fallback(entity, matrix);
                }
                // Reading or exploding an entity can fail; use its extents as a conservative obstacle.
                catch (Autodesk.AutoCAD.Runtime.Exception) { Fallback(entity, matrix); }
                catch (ArgumentException) { Fallback(entity, matrix); }
            }
            private void Explode(Entity entity, Matrix3d matrix, int depth)
            {
                var objects = new DBObjectCollection();
                try
                {
                    entity.Explode(objects);
                    if (objects.Count == 0) { Fallback(entity, matrix); return; }
                    // Parts of an exploded entity are not matched against the ignore list again,
                    // and non-entity parts are skipped.
                    foreach (DBObject child in objects) if (child is Entity geometry) Read(geometry, matrix, depth + 1, false);
                }
                finally { foreach (DBObject child in objects) child.Dispose(); objects.Dispose(); }
            }
            private void InfiniteLine(Point3d start, Vector3d direction, bool ray, Matrix3d matrix)
            {
                var a = XY(start.TransformBy(matrix)); var v = direction.TransformBy(matrix); var unit = new P2(v.X, v.Y);
                // A direction that vanishes under the transform adds nothing.
                if (unit.Length < 1e-12) return; unit *= 1.0 / unit.Length;
                var center = new P2((work.Left + work.Right) * 0.5, (work.Bottom + work.Top) * 0.5);
                // Half-length is the work box diagonal plus one height: a 30 × 40 box with height
                // 2 gives 52, so the shape spans 52 on each side of the point nearest the box
                // centre.
                var half = new P2(work.Right - work.Left, work.Top - work.Bottom).Length + height;
                // All candidates lie in the work area, so only the part of the line
                // around it is added. For a ray, the opposite sense is discarded.
                var s = P2.Dot(center - a, unit);
                var s0 = s - half;
                var s1 = s + half;
                if (ray)
                {
                    s0 = Math.Max(0.0, s0);
                    // A ray lying wholly behind its start within this span adds nothing.
                    if (s1 <= 0) return;
                }
                index.Add(new Shape2(new[] { a + unit * s0, a + unit * s1 }, false, null, null));
            }
            private void Sample(Curve curve, double a, double b, Matrix3d matrix, double width, int depth)
            {
                var p0 = curve.GetPointAtParameter(a).TransformBy(matrix); var p1 = curve.GetPointAtParameter(b).TransformBy(matrix);
                var pm = (a + b) * 0.5; var exact = curve.GetPointAtParameter(pm).TransformBy(matrix);
                var q = curve.GetPointAtParameter((a + pm) * 0.5).TransformBy(matrix);
                // Deviation compares the chord's midpoint and quarter point with the curve's
                // points at the middle and quarter parameters.
                var q1 = p0 + (p1 - p0) * 0.25; var deviation = Math.Max((exact - (p0 + (p1 - p0) * 0.5)).Length, (q - q1).Length);
                // Splits while deviation exceeds the tolerance, up to 12 levels, giving at most
                // 4096 pieces per step.
                if (deviation > tolerance && depth < 12) { Sample(curve, a, pm, matrix, width, depth + 1); Sample(curve, pm, b, matrix, width, depth + 1); return; }
                // Pieces still deviating are widened by twice max(tolerance, deviation) so the
                // stroke covers the curve; chords that fit almost exactly add no width.
                var tol = deviation > height * 1e-12 ? Math.Max(tolerance, deviation) : 0.0;
                // Scale the stroke width by the largest axis length of the transform.
                var coordinate = matrix.CoordinateSystem3d;
                var scale = Math.Max(coordinate.Xaxis.Length, Math.Max(coordinate.Yaxis.Length, coordinate.Zaxis.Length));
                // Points are already transformed, so Segment receives the identity matrix.
                Segment(p0, p1, Matrix3d.Identity, width * scale + tol * 2.0);
            }
            private void Segment(Point3d a, Point3d b, Matrix3d matrix, double width)
            {
                var p0 = XY(a.TransformBy(matrix)); var p1 = XY(b.TransformBy(matrix));
                // Segments shorter than 1e-12 add nothing.
                if ((p1 - p0).Length < 1e-12) return;
                // Zero or negative width adds a bare line shape.
                if (width <= 0) { index.Add(new Shape2(new[] { p0, p1 }, false, null, null)); return; }
                // d is half the width along the segment and n is perpendicular to it, so the
                // rectangle is as wide as the stroke and ends at the endpoints.
                var d = (p1 - p0) * (width * 0.5 / (p1 - p0).Length); var n = new P2(-d.Y, d.X);
                // A conservative rectangle around the stroke.
                index.Add(new Shape2(new[] { p0 - n, p1 - n, p1 + n, p0 + n }, true, null, null));
            }
            private void Fallback(Entity entity, Matrix3d matrix)
            {
                Extents3d box;
                try { box = entity.GeometricExtents; }
                catch (Autodesk.AutoCAD.Runtime.Exception) { throw new InvalidOperationException("UnreadableObstacle:" + entity.GetRXClass().DxfName); }
                var corners = new List<P2>();
                // All eight box corners are transformed so rotated or skewed matrices still give a
                // covering XY box.
                for (int i = 0; i < 2; i++) for (int j = 0; j < 2; j++) for (int k = 0; k < 2; k++)
                            corners.Add(XY(new Point3d(i == 0 ? box.MinPoint.X : box.MaxPoint.X, j == 0 ? box.MinPoint.Y : box.MaxPoint.Y, k == 0 ? box.MinPoint.Z : box.MaxPoint.Z).TransformBy(matrix)));
                // The box is inflated by 1% of the height on every side.
                var b = Box2.Of(corners); var inflate = height * 0.01;
                index.Add(Shape2.Rectangle(b.Left - inflate, b.Bottom - inflate, b.Right + inflate, b.Top + inflate));
                ApproximateCount++;
            }
        }

    }
}
