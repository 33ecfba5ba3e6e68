/*
 * Chooses where to put a label footprint so that it overlaps other drawing geometry as little as
 * possible, and keeps the list of entity kinds that labels may overlap. Geometry is reduced to
 * Shape2 footprints, which are polygons when filled and polylines otherwise, and stored in a
 * PlacementIndex grid. LabelPlacementSearch.Find moves the label footprint to candidate centers on
 * rings around an origin and queries the index by bounding box. It scores each candidate's
 * neighbours with Shape2.Overlap, and the lowest score wins, with ties broken by smaller radius
 * and then smaller turn from the preferred angle. PlacementExclusions parses, validates and
 * deduplicates the JSON sample list into one canonical form.
 */
using System.Runtime.InteropServices;

namespace NORSAVAN.Library.CadUtils.Placement;

/// <summary>
/// Immutable 2D point or vector; Cross is the z part of the 3D cross product, positive when b lies
/// counter-clockwise of a.
/// </summary>
public readonly struct P2(double x, double y)
{
    public readonly double X = x, Y = y;
    public static P2 operator +(P2 a, P2 b) => new(a.X + b.X, a.Y + b.Y);
    public static P2 operator -(P2 a, P2 b) => new(a.X - b.X, a.Y - b.Y);
    public static P2 operator *(P2 a, double b) => new(a.X * b, a.Y * b);
    public double Length => Math.Sqrt(X * X + Y * Y);
    public static double Cross(P2 a, P2 b) => a.X * b.Y - a.Y * b.X;
    public static double Dot(P2 a, P2 b) => a.X * b.X + a.Y * b.Y;
}

/// <summary>
/// Axis-aligned box; Intersects uses &lt;= and &gt;=, so boxes that only touch at an edge still
/// count as intersecting.
/// </summary>
public readonly struct Box2(double left, double bottom, double right, double top)
{
    public readonly double Left = left, Bottom = bottom, Right = right, Top = top;
    /// <summary>
    /// Enumerates its input once into an array; an empty input would make Min throw, which Shape2
    /// avoids by requiring at least two points first.
    /// </summary>
    public static Box2 Of(IEnumerable<P2> points) { var values = points.ToArray(); return new(
          values.Min(point => point.X), values.Min(point => point.Y),
          values.Max(point => point.X), values.Max(point => point.Y)); }
    public bool Intersects(Box2 b) => Left <= b.Right && Right >= b.Left && Bottom <= b.Top && Top >= b.Bottom;
}

/// <summary>Closed sampled footprint; filled shapes are polygons, open shapes are polylines.</summary>
public sealed class Shape2
{
    public readonly P2[] Points;
    public readonly bool Filled;
    /// <summary>
    /// Computed once after any reversal; the index and the quick reject in Overlap both rely on it.
    /// </summary>
    public readonly Box2 Bounds;
    /// <summary>
    /// When one shape's ConnectedAt meets the other's PointMarkerCenter, Overlap ignores the pair;
    /// both points move with Translate.
    /// </summary>
    public readonly P2? PointMarkerCenter, ConnectedAt;
    public Shape2(IEnumerable<P2> points, bool filled, P2? pointMarkerCenter = null, P2? connectedAt = null)
    {
        Points = points.ToArray();
        // Filled shapes need three points to enclose area, open ones two to form a segment.
        if (Points.Length < (filled ? 3 : 2)) throw new ArgumentException("InvalidShape");
        if (Points.Any(p => double.IsNaN(p.X) || double.IsNaN(p.Y) || double.IsInfinity(p.X) || double.IsInfinity(p.Y)))
            throw new ArgumentException("InvalidShapeCoordinates");
        Filled = filled;
        PointMarkerCenter = pointMarkerCenter;
        ConnectedAt = connectedAt;
        // Filled polygons are stored counter-clockwise (non-negative signed area), so ClipPolygon
        // and ClipLength can treat the left side of each edge as inside.
        if (filled && SignedArea(Points) < 0) Array.Reverse(Points);
        Bounds = Box2.Of(Points);
    }
    /// <summary>
    /// The + operator lifts over P2?, so absent marker points stay null after translation.
    /// </summary>
    public Shape2 Translate(P2 delta) => new(Points.Select(p => p + delta), Filled, PointMarkerCenter + delta, ConnectedAt + delta);
    /// <summary>Inflates an exact four-point rectangle along its edge basis; callers cannot bypass this by constructing a custom shape.</summary>
    public Shape2 ExpandRectangle(double margin)
    {
        // Only a filled four-point shape with a finite, non-negative margin is accepted; edges 0→1
        // and 0→3 are taken as the two sides, so points must be in rectangle order as Rectangle
        // produces them.
        if (!Filled || Points.Length != 4 || margin < 0 || double.IsNaN(margin) || double.IsInfinity(margin))
            throw new ArgumentException("InvalidRectangleMargin");
        // u and v are half-side vectors from corner 0, so the center is p0 + u + v.
        var u = (Points[1] - Points[0]) * 0.5; var v = (Points[3] - Points[0]) * 0.5;
        var center = Points[0] + u + v;
        if (u.Length <= 0 || v.Length <= 0) throw new ArgumentException("DegenerateRectangle");
        // Each half-side grows by exactly margin, so each side grows by 2·margin; e.g. rectangle
        // (0,0)-(4,2) with margin 1 gives u (2,0)→(3,0), v (0,1)→(0,2) and corners (-1,-1) to
        // (5,3).
        u *= 1 + margin / u.Length; v *= 1 + margin / v.Length;
        return new Shape2(new[] { center - u - v, center + u - v, center + u + v, center - u + v }, true);
    }

    /// <summary>
    /// For left &lt; right and bottom &lt; top the corners run counter-clockwise from bottom-left,
    /// the order ExpandRectangle reads.
    /// </summary>
    public static Shape2 Rectangle(double left, double bottom, double right, double top) =>
        new(new[] { new P2(left, bottom), new P2(right, bottom), new P2(right, top), new P2(left, top) }, true);
    /// <summary>
    /// Fan triangulation from point 0, positive for counter-clockwise order; e.g.
    /// (0,0),(2,0),(2,1),(0,1) sums crosses 2 + 2 = 4, giving area 2.
    /// </summary>
    public static double SignedArea(IReadOnlyList<P2> points)
    {
        if (points.Count < 3) return 0;
        double a = 0;
        for (int i = 1; i < points.Count - 1; i++) a += P2.Cross(points[i] - points[0], points[i + 1] - points[0]);
        return a / 2;
    }
    /// <summary>Conservative clearance measured in text heights; edge-adjacent zero-length touching is allowed.</summary>
    public static double Overlap(Shape2 a, Shape2 b, double height)
    {
        // Boxes that do not touch mean zero overlap without any clipping.
        if (!a.Bounds.Intersects(b.Bounds)) return 0;
        // A shape attached at the other's marker, within a tiny fraction of the text height,
        // scores no overlap.
        if (a.ConnectedAt.HasValue && b.PointMarkerCenter.HasValue
            && (a.ConnectedAt.Value - b.PointMarkerCenter.Value).Length < height * 1e-8) return 0;
        if (b.ConnectedAt.HasValue && a.PointMarkerCenter.HasValue
            && (b.ConnectedAt.Value - a.PointMarkerCenter.Value).Length < height * 1e-8) return 0;
        if (a.Filled && b.Filled)
        {
            // Dividing the intersection area by height gives a length-like value, comparable to
            // the clipped lengths returned for open shapes.
            return Math.Abs(SignedArea(ClipPolygon(a.Points, b.Points))) / height;
        }
        // Every segment of an open shape is clipped against the polygon and the clipped lengths
        // are summed.
        if (a.Filled) return Enumerable.Range(0, b.Points.Length - 1).Sum(i => ClipLength(b.Points[i], b.Points[i + 1], a.Points));
        if (b.Filled) return Enumerable.Range(0, a.Points.Length - 1).Sum(i => ClipLength(a.Points[i], a.Points[i + 1], b.Points));
        // u and v are the directions of the segments from points 0 to 1 of each shape, and w joins
        // their start points.
        P2 u = a.Points[1] - a.Points[0], v = b.Points[1] - b.Points[0], w = b.Points[0] - a.Points[0];
        double den = P2.Cross(u, v);
        // The parallel test is scaled by the segment lengths, so it does not depend on drawing
        // units.
        if (Math.Abs(den) < 1e-14 * Math.Max(1e-12, u.Length * v.Length))
        {
            // Collinear segments may traverse each other or only meet at an endpoint.
            if (u.Length < 1e-12 || Math.Abs(P2.Cross(w, u)) > 1e-10 * u.Length) return 0;
            // start and end are b's endpoints projected onto a as fractions of a; e.g. a
            // (0,0)-(4,0) and b (3,0)-(6,0) give 0.75 and 1.5, and the shared part is (1 − 0.75)·4
            // = 1.
            double start = P2.Dot(w, u) / P2.Dot(u, u), end = P2.Dot(b.Points[1] - a.Points[0], u) / P2.Dot(u, u);
            return Math.Max(0, Math.Min(1, Math.Max(start, end)) - Math.Max(0, Math.Min(start, end))) * u.Length;
        }
        // s and t are the crossing parameters along a and b.
        double s = P2.Cross(w, v) / den, t = P2.Cross(w, u) / den;
        // Crossings at or within 1e-9 of either segment's end count as touching, not crossing.
        if (s <= 1e-9 || s >= .999999999 || t <= 1e-9 || t >= .999999999) return 0;
        return height * .05; // tiny positive penalty disambiguates interior crossings from endpoint touches.
    }
    /// <summary>
    /// Sutherland–Hodgman clipping of subject against each edge of clip; the left side (Cross ≥ 0)
    /// means inside, so clip must be convex and counter-clockwise, and the loop stops once the
    /// output is empty.
    /// </summary>
    private static List<P2> ClipPolygon(IReadOnlyList<P2> subject, IReadOnlyList<P2> clip)
    {
        List<P2> output = subject.ToList();
        for (int i = 0; i < clip.Count && output.Count > 0; i++)
        {
            var c = clip[i]; var e = clip[(i + 1) % clip.Count] - c;
            var input = output; output = new List<P2>();
            // Starting from the last vertex closes the polygon, so the edge from the last vertex
            // back to the first is tested too.
            var prev = input[^1]; var prevD = P2.Cross(e, prev - c);
            foreach (var cur in input)
            {
                var curD = P2.Cross(e, cur - c);
                // When two consecutive vertices lie on opposite sides, the crossing is
                // interpolated at prevD/(prevD − curD) of the way from prev to cur.
                if (curD >= 0 != prevD >= 0) output.Add(prev + (cur - prev) * (prevD / (prevD - curD)));
                if (curD >= 0) output.Add(cur);
                prev = cur; prevD = curD;
            }
        }
        return output;
    }
    /// <summary>
    /// Clips segment a→b against a convex counter-clockwise polygon: each edge narrows the
    /// parameter range [start, end], and the kept fraction times the segment length is returned.
    /// </summary>
    private static double ClipLength(P2 a, P2 b, IReadOnlyList<P2> polygon)
    {
        double start = 0, end = 1; P2 d = b - a;
        for (int i = 0; i < polygon.Count; i++)
        {
            P2 e = polygon[(i + 1) % polygon.Count] - polygon[i];
            double start0 = P2.Cross(e, a - polygon[i]), d0 = P2.Cross(e, d);
            // A segment parallel to an edge is either wholly outside that edge (return 0) or not
            // limited by it.
            if (Math.Abs(d0) < 1e-14) { if (start0 < 0) return 0; continue; }
            double t = -start0 / d0;
            // Inside means start0 + t·d0 ≥ 0, so when d0 > 0 the segment is entering and t raises
            // start; otherwise it is leaving and t lowers end.
            if (d0 > 0) start = Math.Max(start, t); else end = Math.Min(end, t);
            if (start >= end) return 0;
        }
        return Math.Max(0, end - start) * d.Length;
    }
}

/// <summary>Deterministic spatial index: short shapes use cells, oversized ones remain exact but bounded.</summary>
public sealed class PlacementIndex
{
    /// <summary>
    /// Maps integer cell coordinates (floor of coordinate / cell size) to the shapes whose bounds
    /// cover that cell; a shape is listed in every cell it covers.
    /// </summary>
    private readonly double cell; private readonly Dictionary<(long, long), List<Shape2>> cells = [];
    private readonly List<Shape2> large = [];
    public PlacementIndex(double cellSize)
    { if (!(cellSize > 0) || double.IsInfinity(cellSize)) throw new ArgumentException("InvalidCellSize"); cell = cellSize; }
    /// <summary>
    /// The checked context makes a coordinate too large for the cell size, or NaN, throw
    /// OverflowException instead of wrapping.
    /// </summary>
    private long Grid(double value) => checked((long)Math.Floor(value / cell));
    public void Add(Shape2 shape)
    {
        var (a, b, c, d) = (Grid(shape.Bounds.Left), Grid(shape.Bounds.Right), Grid(shape.Bounds.Bottom), Grid(shape.Bounds.Top));
        // Shapes covering more than 256 cells go to the large list, which every query scans; e.g.
        // with cell 1, bounds 0..20 by 0..20 cover 21×21 = 441 cells. The product is taken in
        // double so it cannot overflow.
        if ((double)(b - a + 1) * (d - c + 1) > 256) { large.Add(shape); return; }
        for (long x = a; x <= b; x++) for (long y = c; y <= d; y++)
                { if (!cells.TryGetValue((x, y), out var list)) cells.Add((x, y), list = []); list.Add(shape); }
    }
    public IEnumerable<Shape2> Query(Box2 bounds)
    {
        // The set removes the extra copies a shape has from being listed in several cells.
        HashSet<Shape2> found = [];
        var (a, b, c, d) = (Grid(bounds.Left), Grid(bounds.Right), Grid(bounds.Bottom), Grid(bounds.Top));
        // Query boxes covering more than 4096 cells scan every stored list instead of walking each
        // cell.
        bool direct = (double)(b - a + 1) * (d - c + 1) > 4096;
        if (direct) { foreach (var list in cells.Values) foreach (var s in list) if (s.Bounds.Intersects(bounds)) found.Add(s); }
        else for (long x = a; x <= b; x++) for (long y = c; y <= d; y++)
                    if (cells.TryGetValue((x, y), out var list)) foreach (var s in list) if (s.Bounds.Intersects(bounds)) found.Add(s);
        foreach (var s in large) if (s.Bounds.Intersects(bounds)) found.Add(s);
        // Sorting by bounds gives shapes with distinct bounds a repeatable order, whatever the
        // dictionary or hash order.
        return found.OrderBy(s => s.Bounds.Left).ThenBy(s => s.Bounds.Bottom).ThenBy(s => s.Bounds.Right).ThenBy(s => s.Bounds.Top);
    }
}

/// <summary>
/// Result of Find: Score is the summed overlaps divided by height, Conflicts the neighbours
/// counted, Candidates the evaluations made, Preserved whether the initial center was kept.
/// </summary>
public sealed class PlacementChoice
{
    public P2 Center { get; internal set; }
    public IReadOnlyList<Shape2> Shapes { get; internal set; } = Array.Empty<Shape2>();
    public double Score { get; internal set; }
    public int Conflicts { get; internal set; }
    public int Candidates { get; internal set; }
    public bool Preserved { get; internal set; }
}

public static class LabelPlacementSearch
{
    /// <summary>
    /// Keeps the distance from origin to originalHead but points it toward connection; e.g. origin
    /// (0,0), head (0,3) and connection (4,0) give (3,0), and a connection at the origin leaves the
    /// head unchanged.
    /// </summary>
    internal static P2 RadialHead(P2 origin, P2 originalHead, P2 connection)
    {
        var relativeHead = connection - origin;
        if (relativeHead.Length <= 0) return originalHead;
        return origin + relativeHead * ((originalHead - origin).Length / relativeHead.Length);
    }

    /// <summary>Deterministically evaluates five radii for every five-degree direction, then refines around the best candidate.</summary>
    public static PlacementChoice Find(P2 origin, double offset, double preferredAngle, double height, Shape2 localFootprint, PlacementIndex obstacles, P2? initialCenter = null)
    {
        // Non-finite inputs and a non-positive offset or height are rejected before any search.
        if (!Finite(origin.X)||!Finite(origin.Y)||!Finite(preferredAngle)||!Finite(offset)||offset<=0
            ||!Finite(height)||height<=0) throw new ArgumentException("InvalidPlacementGeometry");
        // Evaluate sets best on its first call, and the coarse grid below always runs, so best is
        // set before it is read at the end.
        PlacementChoice best = null!; double bestRadius = 0, bestTurn = 0, bestAngle = 0; int tested = 0;
        // An initial center farther out than offset raises the minimum radius to its distance, so
        // the search cannot pull the label closer in.
        if(initialCenter is { } preserved) offset=Math.Max(offset,(preserved-origin).Length);
        if (initialCenter is { } initial) // Automatic relayout must not make an already adequate label jitter.
        {
            var relative = initial - origin;
            // Only an initial center at least the requested offset away is evaluated; after the
            // line above, that means its distance equals offset.
            if (relative.Length >= offset - height * 1e-9) Evaluate(relative.Length,Math.Atan2(relative.Y,relative.X),initial);
            // A conflict-free initial center is returned at once, with Preserved set and one
            // candidate counted.
            if (best?.Score == 0) return new()
            {
                Center=initial,Preserved=true,Candidates=tested,
                Shapes=new[]{localFootprint.Translate(initial)}
            };
        }
        // Coarse grid: 5 radii from offset to 1.5·offset in steps of 0.125·offset, times 72 rays 5
        // degrees apart starting at the preferred angle, giving 360 candidates.
        for (int radiusStep = 0; radiusStep < 5; radiusStep++)
            for (int ray = 0; ray < 72; ray++)
                Evaluate(offset * (1 + radiusStep * .125), preferredAngle + ray * Math.PI / 36);
        // Two refinement passes of 5 radii × 9 angles each around the current best: first with 1°
        // and offset/32 steps, then with 0.25° and offset/128 steps around the first pass's
        // winner.
        for (int pass = 0; pass < 2; pass++)
        {
            double angle0 = bestAngle, radius0 = bestRadius;
            double step = Math.PI / (pass == 0 ? 180 : 720), radial = offset / (pass == 0 ? 32 : 128);
            for (int dr = -2; dr <= 2; dr++) for (int da = -4; da <= 4; da++)
                    Evaluate(radius0 + dr * radial, angle0 + da * step);
        }
        // Preserved is also true when the search lands back within a tiny distance of the initial
        // center.
        best.Candidates = tested; best.Preserved = initialCenter is not null && (best.Center - initialCenter.Value).Length <= height * 1e-9;
        return best;

        static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

        // Scores one candidate and replaces best only when it is strictly better, by score first,
        // then by radius, then by turn; equal candidates keep the earlier one.
        void Evaluate(double radius, double angle, P2? exact = null)
        {
            // Continuous with the requested offset (both bounds are limits) and never closer to the base.
            radius = Math.Max(offset, Math.Min(1.5 * offset, radius));
            // An exact center bypasses the clamped radius, while bestRadius below still records
            // the clamped value.
            P2 c = exact ?? origin + new P2(Math.Cos(angle), Math.Sin(angle)) * radius;
            var footprint = localFootprint.Translate(c);
            var shapes = new List<Shape2> { footprint };
            double score = 0; int conflicts = 0;
            // shapes holds only the footprint, so the outer loop runs once.
            foreach (var shape in shapes)
                foreach (var neighbor in obstacles.Query(shape.Bounds))
                {
                    var overlap = Shape2.Overlap(shape, neighbor, height);
                    // Overlaps within a tiny fraction of height are ignored; each other neighbour
                    // adds overlap/height to the score and one conflict.
                    if (overlap <= height * 1e-9) continue; score += overlap / height; conflicts++;
                }
            // turn is the absolute angle difference wrapped into [0, π]; e.g. a difference of 2π −
            // 0.1 counts as 0.1.
            double turn = Math.Abs(Math.Atan2(Math.Sin(angle - preferredAngle), Math.Cos(angle - preferredAngle)));
            double epsilon = 1e-9;
            if (best is null || score < best.Score - epsilon || (Math.Abs(score - best.Score) <= epsilon
                && (radius < bestRadius - height * epsilon || (Math.Abs(radius - bestRadius) <= height * epsilon && turn < bestTurn - epsilon))))
            { best = new() { Center = c, Score = score, Conflicts = conflicts, Shapes = shapes }; bestRadius = radius; bestTurn = turn; bestAngle = angle; }
            tested++;
        }
    }
}

/// <summary>
/// Describes an entity kind that labels may overlap; Matches compares type, layer, color and block
/// without regard to case.
/// </summary>
public sealed class PlacementSample
{
    /// <summary>Only the fields the placement contract permits equality checks for; no handles or user text.</summary>
    public bool Matches(PlacementSample other) => Same(Type, other.Type) && Same(Layer, other.Layer)
        && Same(Color, other.Color) && Same(Block, other.Block);
    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    public string Type { get; set; } = ""; // INSERT | LINE | ... canonical type
    public string Layer { get; set; } = "";
    public string Color { get; set; } = ""; // RGB or ACI
    public string Block { get; set; } = ""; // INSERT name; empty for everything else
}

public static class PlacementExclusions
{
    /// <summary>
    /// Null, empty or whitespace text means no samples; malformed JSON, a JSON null or any invalid
    /// entry throws ArgumentException with the same code.
    /// </summary>
    public static IReadOnlyList<PlacementSample> Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return Array.Empty<PlacementSample>();
        List<PlacementSample>? list;
        try { list = System.Text.Json.JsonSerializer.Deserialize<List<PlacementSample>>(json); }
        catch (System.Text.Json.JsonException) { throw new ArgumentException("InvalidPlacementIgnoredSamples"); }
        if (list is null) throw new ArgumentException("InvalidPlacementIgnoredSamples");
        var all = new List<PlacementSample>();
        foreach (var sample in list)
        {
            // Type and Layer must be non-blank and Color must pass ValidColor; Block must be
            // non-blank for INSERT and empty for every other type.
            if (sample is null || string.IsNullOrWhiteSpace(sample.Type) || string.IsNullOrWhiteSpace(sample.Layer) || sample.Color is null
                || sample.Block is null || !ValidColor(sample.Color)
                || (string.Equals(sample.Type,"INSERT",StringComparison.OrdinalIgnoreCase)
                    ? string.IsNullOrWhiteSpace(sample.Block) : sample.Block.Length != 0))
                throw new ArgumentException("InvalidPlacementIgnoredSamples");
            // Type and color are rewritten so that equal samples serialize the same way; e.g.
            // "aci:007" becomes "ACI:7" and "rgb:00ff00" becomes "RGB:00FF00".
            sample.Type = sample.Type.ToUpperInvariant();
            // ACI is decimal, while true color is RGB.
            sample.Color = sample.Color.StartsWith("ACI:",StringComparison.OrdinalIgnoreCase)
                ? "ACI:" + int.Parse(sample.Color[4..],System.Globalization.CultureInfo.InvariantCulture).ToString(System.Globalization.CultureInfo.InvariantCulture)
                : sample.Color.ToUpperInvariant();
            // Duplicates under Matches are dropped, keeping the first occurrence.
            if (!all.Any(s => s.Matches(sample))) all.Add(sample);
        }
        return all;
    }

    /// <summary>The dialog edits and carries only this canonical set, making duplicates and formatting irrelevant.</summary>
    public static string Normalize(string? json) => System.Text.Json.JsonSerializer.Serialize(Parse(json));

    /// <summary>
    /// Round-trips through JSON so samples read from entities get the same validation, casing and
    /// deduplication as dialog input; an invalid sample throws ArgumentException.
    /// </summary>
    public static string Serialize(IEnumerable<PlacementSample> samples) =>
        Normalize(System.Text.Json.JsonSerializer.Serialize(samples));

    /// <summary>
    /// ACI accepts only plain decimal digits from 0 to 256, since NumberStyles.None forbids signs
    /// and spaces; RGB needs a total length of 10, which is exactly six hex digits after the
    /// prefix.
    /// </summary>
    private static bool ValidColor(string value) => value.StartsWith("ACI:",StringComparison.OrdinalIgnoreCase)
        ? int.TryParse(value[4..],System.Globalization.NumberStyles.None,System.Globalization.CultureInfo.InvariantCulture,out int aci)
            && aci is >=0 and <=256
        : value.Length==10 && value.StartsWith("RGB:",StringComparison.OrdinalIgnoreCase)
        && int.TryParse(value[4..],System.Globalization.NumberStyles.AllowHexSpecifier,
            System.Globalization.CultureInfo.InvariantCulture,out _);
}
