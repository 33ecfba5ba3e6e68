/*
 * Finds a label position around an origin by moving a footprint shape to candidate centers and
 * scoring how much it overlaps obstacle shapes, keeping the lowest score. Filled shapes are
 * polygons made counterclockwise on construction. Open shapes are scored as the segment between
 * their first two points. Obstacles sit in a grid index that Find queries for each candidate
 * before summing Overlap costs. The search tries an optional initial center, then a coarse ring of
 * angles and radii, then two finer passes around the best result; exclusion samples are parsed
 * from JSON, validated, normalized and deduplicated.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NORSAVAN.Library.CadUtils.Placement;

public readonly struct P2
{
    public readonly double X, Y;
    public P2(double x,double y){X=x;Y=y;}
    public static P2 operator+(P2 a,P2 b)=>new P2(a.X+b.X,a.Y+b.Y);
    public static P2 operator-(P2 a,P2 b)=>new P2(a.X-b.X,a.Y-b.Y);
    public static P2 operator*(P2 a,double b)=>new P2(a.X*b,a.Y*b);
    public double Length=>Math.Sqrt(X*X+Y*Y);
    public static double Cross(P2 a,P2 b)=>a.X*b.Y-a.Y*b.X;
    public static double Dot(P2 a,P2 b)=>a.X*b.X+a.Y*b.Y;
}
public readonly struct Box2
{
 public readonly double Left,Bottom,Right,Top;
 public Box2(double left,double bottom,double right,double top){Left=left;Bottom=bottom;Right=right;Top=top;}
 public static Box2 Of(IEnumerable<P2> points){var p=points.ToArray();return new Box2(p.Min(x=>x.X),p.Min(x=>x.Y),p.Max(x=>x.X),p.Max(x=>x.Y));}
 public bool Intersects(Box2 b)=>Left<=b.Right&&Right>=b.Left&&Bottom<=b.Top&&Top>=b.Bottom;
}
public sealed class Shape2
{
 public readonly P2[] Points;
 public readonly bool Filled;
 public readonly Box2 Bounds;
 public readonly P2? PointMarkerCenter;
 public readonly P2? ConnectedAt;
 public Shape2(IEnumerable<P2> points,bool filled,P2? pointMarkerCenter=null,P2? connectedAt=null)
 {
  Points=points.ToArray();
  // Filled shapes need at least three points and open ones two; coordinates must be finite so
  // bounds and areas stay finite.
  if(Points.Length<(filled?3:2))throw new ArgumentException("InvalidShape");
  if(Points.Any(p=>double.IsNaN(p.X)||double.IsNaN(p.Y)||double.IsInfinity(p.X)||double.IsInfinity(p.Y)))throw new ArgumentException("InvalidShapeCoordinates");
  Filled=filled;
  PointMarkerCenter=pointMarkerCenter;
  ConnectedAt=connectedAt;
  // Reversing a clockwise polygon makes every filled shape counterclockwise, which the clipping
  // code depends on: it treats the side where the edge cross product is non-negative as inside.
  if(filled&&SignedArea(Points)<0)Array.Reverse(Points);
  Bounds=Box2.Of(Points);
 }
 /// <summary>
 /// Rebuilding through the constructor reruns validation and orientation, and the marker and
 /// connection points move with the shape.
 /// </summary>
 public Shape2 Translate(P2 delta)=>new Shape2(Points.Select(p=>p+delta),Filled,PointMarkerCenter.HasValue?PointMarkerCenter.Value+delta:(P2?)null,ConnectedAt.HasValue?ConnectedAt.Value+delta:(P2?)null);
 public Shape2 ExpandRectangle(double margin)
 {
  if(!Filled||Points.Length!=4||margin<0||double.IsNaN(margin)||double.IsInfinity(margin))throw new ArgumentException("InvalidRectangleMargin");
  // The four points are read as a parallelogram with Points[0] as a corner; u and v are half-edge
  // vectors from the center c, each lengthened by margin. For example, a 4 by 2 rectangle with
  // margin 1 gets half-edges 3 and 2, becoming 6 by 4 around the same center.
  var u=(Points[1]-Points[0])*.5;
  var v=(Points[3]-Points[0])*.5;
  var c=Points[0]+u+v;
  if(u.Length<=0||v.Length<=0)throw new ArgumentException("DegenerateRectangle");
  u*=1+margin/u.Length;
  v*=1+margin/v.Length;
  return new Shape2(new[]{c-u-v,c+u-v,c+u+v,c-u+v},true);
 }
 public static Shape2 Rectangle(double left,double bottom,double right,double top)=>new Shape2(new[]{new P2(left,bottom),new P2(right,bottom),new P2(right,top),new P2(left,top)},true);
 public static double SignedArea(IReadOnlyList<P2> points)
 {
  if(points.Count<3)return 0;
  double s=0;
  // Fan sum from points[0], positive when counterclockwise: for (0,0),(1,0),(1,1),(0,1) the two
  // cross products are 1 and 1, giving area 1.
  for(int i=1;i<points.Count-1;i++)s+=P2.Cross(points[i]-points[0],points[i+1]-points[0]);
  return s*.5;
 }
 /// <summary>
 /// Returns a cost in length units: overlap area divided by height for two polygons, clipped length
 /// for a segment against a polygon, shared length for collinear segments, or a flat height*0.05
 /// for a proper crossing.
 /// </summary>
 public static double Overlap(Shape2 a,Shape2 b,double height)
 {
  if(!a.Bounds.Intersects(b.Bounds))return 0;
  // Zero when one shape's ConnectedAt lies on the other's PointMarkerCenter within height*1e-8, so
  // a shape is not counted against the marker it connects to.
  if(a.ConnectedAt.HasValue&&b.PointMarkerCenter.HasValue&&(a.ConnectedAt.Value-b.PointMarkerCenter.Value).Length<height*1e-8)return 0;
  if(b.ConnectedAt.HasValue&&a.PointMarkerCenter.HasValue&&(b.ConnectedAt.Value-a.PointMarkerCenter.Value).Length<height*1e-8)return 0;
  if(a.Filled&&b.Filled)return Math.Abs(SignedArea(ClipPolygon(a.Points,b.Points)))/height;
  if(a.Filled)return ClipLength(b.Points[0],b.Points[1],a.Points);
  if(b.Filled)return ClipLength(a.Points[0],a.Points[1],b.Points);
  var r=a.Points[1]-a.Points[0];
  var s=b.Points[1]-b.Points[0];
  var p=b.Points[0]-a.Points[0];
  double cr=P2.Cross(r,s);
  // Near-parallel test scaled by both lengths. For collinear segments, b's endpoints are projected
  // onto a as t0 and t1, and the span is clipped to [0,1]: a (0,0)-(4,0) and b (3,0)-(6,0) give
  // t0=0.75 and t1=1.5, so the overlap is 0.25*4=1.
  if(Math.Abs(cr)<1e-14*Math.Max(1e-12,r.Length*s.Length))
  {
   if(r.Length<1e-12||Math.Abs(P2.Cross(p,r))>1e-10*r.Length)return 0;
   double t0=P2.Dot(p,r)/P2.Dot(r,r);
   double t1=P2.Dot(b.Points[1]-a.Points[0],r)/P2.Dot(r,r);
   return Math.Max(0,Math.Min(1,Math.Max(t0,t1))-Math.Max(0,Math.Min(t0,t1)))*r.Length;
  }
  // t and u locate the crossing along a and b; the 1e-9 margins exclude crossings at endpoints, so
  // segments that only touch cost nothing.
  double t=P2.Cross(p,s)/cr,u=P2.Cross(p,r)/cr;
  return t>1e-9&&t<.999999999&&u>1e-9&&u<.999999999?height*.05:0;
 }
 /// <summary>
 /// Sutherland–Hodgman clipping of subject against each clip edge in turn, keeping points on the
 /// inner side; this gives the intersection when clip is convex. It stops early once the output is
 /// empty.
 /// </summary>
 static List<P2> ClipPolygon(IReadOnlyList<P2> subject,IReadOnlyList<P2> clip)
 {
  var output=subject.ToList();
  for(int i=0;i<clip.Count&&output.Count>0;i++)
  {
   var a=clip[i];
   var e=clip[(i+1)%clip.Count]-a;
   var input=output;
   output=new List<P2>();
   var previous=input[input.Count-1];
   double previousDistance=P2.Cross(e,previous-a);
   foreach(var current in input)
   {
    double distance=P2.Cross(e,current-a);
    // On a sign change, the crossing is interpolated by the distance ratio: distances 2 then -1
    // put it 2/3 of the way from previous to current.
    if(distance>=0!=previousDistance>=0)output.Add(previous+(current-previous)*(previousDistance/(previousDistance-distance)));
    if(distance>=0)output.Add(current);
    previous=current;
    previousDistance=distance;
   }
  }
  return output;
 }
 /// <summary>
 /// Narrows the segment's parameter range [t0,t1] edge by edge. A positive delta means the segment
 /// moves inward across that edge, so it raises t0; otherwise it lowers t1. A segment parallel to
 /// an edge and outside it returns 0.
 /// </summary>
 static double ClipLength(P2 a,P2 b,IReadOnlyList<P2> polygon)
 {
  double t0=0,t1=1;
  var d=b-a;
  for(int i=0;i<polygon.Count;i++)
  {
   var e=polygon[(i+1)%polygon.Count]-polygon[i];
   double start=P2.Cross(e,a-polygon[i]),delta=P2.Cross(e,d);
   if(Math.Abs(delta)<1e-14){if(start<0)return 0;continue;}
   double t=-start/delta;
   if(delta>0)t0=Math.Max(t0,t);else t1=Math.Min(t1,t);
   if(t0>=t1)return 0;
  }
  return Math.Max(0,t1-t0)*d.Length;
 }
}
public sealed class PlacementIndex
{
 readonly double cell;
 readonly Dictionary<(long,long),List<Shape2>> cells=new();
 /// <summary>
 /// Shapes covering more than 256 cells are stored here and checked on every query, instead of
 /// being copied into each cell.
 /// </summary>
 readonly List<Shape2> large=new();
 public PlacementIndex(double cellSize){if(!(cellSize>0)||double.IsInfinity(cellSize))throw new ArgumentException("InvalidCellSize");cell=cellSize;}
 /// <summary>
 /// The checked cast throws OverflowException when value/cell falls outside the long range.
 /// </summary>
 long Grid(double value)=>checked((long)Math.Floor(value/cell));
 public void Add(Shape2 shape)
 {
  long l=Grid(shape.Bounds.Left),r=Grid(shape.Bounds.Right),b=Grid(shape.Bounds.Bottom),t=Grid(shape.Bounds.Top);
  // The product is taken in double so huge bounds cannot overflow. With cell 10, bounds from 0 to
  // 25 by 0 to 5 cover columns 0 to 2 and row 0, which is 3 cells.
  if((double)(r-l+1)*(double)(t-b+1)>256){large.Add(shape);return;}
  for(long x=l;x<=r;x++)for(long y=b;y<=t;y++)
  {
   if(!cells.TryGetValue((x,y),out var values))cells.Add((x,y),values=new List<Shape2>());
   values.Add(shape);
  }
 }
 public IEnumerable<Shape2> Query(Box2 bounds)
 {
  // A shape sits in every cell its bounds touch, so the set removes repeats.
  var found=new HashSet<Shape2>();
  long l=Grid(bounds.Left),r=Grid(bounds.Right),b=Grid(bounds.Bottom),t=Grid(bounds.Top);
  // Queries spanning more than 4096 cells scan every stored list instead of walking the grid.
  if((double)(r-l+1)*(double)(t-b+1)>4096)
  {
   foreach(var values in cells.Values)foreach(var s in values)if(s.Bounds.Intersects(bounds))found.Add(s);
  }
  else
  {
   for(long x=l;x<=r;x++)
    for(long y=b;y<=t;y++)
     if(cells.TryGetValue((x,y),out var values))foreach(var s in values)if(s.Bounds.Intersects(bounds))found.Add(s);
  }
  foreach(var s in large)if(s.Bounds.Intersects(bounds))found.Add(s);
  // Sorting by bounds gives a fixed result order that does not depend on how the hash set
  // enumerates.
  return found.OrderBy(s=>s.Bounds.Left).ThenBy(s=>s.Bounds.Bottom).ThenBy(s=>s.Bounds.Right).ThenBy(s=>s.Bounds.Top);
 }
}
public sealed class PlacementChoice
{
 public P2 Center{get;internal set;}
 public double Score{get;internal set;}
 public int Conflicts{get;internal set;}
 public int Candidates{get;internal set;}
 public bool Preserved{get;internal set;}
 public IReadOnlyList<Shape2> Shapes{get;internal set;}=Array.Empty<Shape2>();
}
public static class LabelPlacementSearch
{
 /// <summary>
 /// Keeps originalHead's distance from origin but points it toward connection: origin (0,0), head
 /// (3,4) and connection (0,2) give (0,5). If connection equals origin, originalHead is returned
 /// unchanged.
 /// </summary>
 internal static P2 RadialHead(P2 origin,P2 originalHead,P2 connection)
 {
  var d=connection-origin;
  return d.Length<=0?originalHead:origin+d*((originalHead-origin).Length/d.Length);
 }
 public static PlacementChoice Find(P2 origin,double offset,double preferredAngle,double height,Shape2 localFootprint,PlacementIndex obstacles,P2? initialCenter=null)
 {
  if(!Finite(origin.X)||!Finite(origin.Y)||!Finite(preferredAngle)||!Finite(offset)||offset<=0||!Finite(height)||height<=0)throw new ArgumentException("InvalidPlacementGeometry");
  PlacementChoice best=null;
  double bestRadius=0,bestTurn=0,bestAngle=0;int tested=0;
  void Try(double radius,double angle,P2? exact=null)
  {
   // Clamps every candidate to the ring [offset, 1.5*offset]. Try reads offset when it runs, so
   // the increase at the initial-center step applies to all later calls.
   radius=Math.Max(offset,Math.Min(1.5*offset,radius));
   var center=exact??origin+new P2(Math.Cos(angle),Math.Sin(angle))*radius;
   var candidate=new List<Shape2>{localFootprint.Translate(center)};
   double score=0;int conflicts=0;
   // Each obstacle whose overlap exceeds height*1e-9 adds its cost, divided by height again, to
   // the score and counts as one conflict.
   foreach(var item in candidate)foreach(var obstacle in obstacles.Query(item.Bounds))
   {
    double area=Shape2.Overlap(item,obstacle,height);
    if(area>height*1e-9){score+=area/height;conflicts++;}
   }
   // Angular distance from the preferred angle, wrapped into [0, π] through atan2 of sin and cos.
   double turn=Math.Abs(Math.Atan2(Math.Sin(angle-preferredAngle),Math.Cos(angle-preferredAngle)));
   double eps=1e-9;
   // Lower score wins. Scores within 1e-9 are broken by smaller radius, with a tolerance scaled by
   // height, and then by smaller turn. A candidate tied on all three keeps the earlier one.
   if(best==null||score<best.Score-eps||Math.Abs(score-best.Score)<=eps&&(radius<bestRadius-height*eps||Math.Abs(radius-bestRadius)<=height*eps&&turn<bestTurn-eps))
   {best=new PlacementChoice{Center=center,Score=score,Conflicts=conflicts,Shapes=candidate};bestRadius=radius;bestTurn=turn;bestAngle=angle;}
   tested++;
  }
  if(initialCenter.HasValue) offset=Math.Max(offset,(initialCenter.Value-origin).Length);
  // The initial center is tried only if its distance reaches the caller's offset, within
  // height*1e-9. A zero score returns it at once as preserved and skips the search.
  if(initialCenter.HasValue){var p=initialCenter.Value-origin;if(p.Length>=offset-height*1e-9){Try(p.Length,Math.Atan2(p.Y,p.X),initialCenter);if(best.Score==0)return new PlacementChoice{Center=initialCenter.Value,Preserved=true,Candidates=tested,Shapes=new[]{localFootprint.Translate(initialCenter.Value)}};}}
  // Five radii (offset times 1, 1.125, 1.25, 1.375 and 1.5) times 72 angles 5° apart, starting at
  // the preferred angle, give 360 candidates.
  for(int radiusStep=0;radiusStep<5;radiusStep++)for(int i=0;i<72;i++)Try(offset*(1+radiusStep*.125),preferredAngle+i*Math.PI/36);
  for(int pass=0;pass<2;pass++)
  {
   double baseAngle=bestAngle,baseRadius=bestRadius;
   // Refines around the current best. Pass 0 steps 1° and offset/32, and pass 1 steps 0.25° and
   // offset/128, each covering ±4 angle steps and ±2 radius steps (45 candidates).
   double angleStep=Math.PI/(pass==0?180:720),radiusStep=offset/(pass==0?32:128);
   for(int r=-2;r<=2;r++)for(int a=-4;a<=4;a++)Try(baseRadius+r*radiusStep,baseAngle+a*angleStep);
  }
  best.Candidates=tested;
  // The result counts as preserved when the winner lies within height*1e-9 of the initial center.
  best.Preserved=initialCenter.HasValue&&(best.Center-initialCenter.Value).Length<=height*1e-9;
  return best;
 }
 static bool Finite(double value)=>!double.IsNaN(value)&&!double.IsInfinity(value);
}
public sealed class PlacementSample
{
 public string Type{get;set;}="";
 public string Layer{get;set;}="";
 public string Color{get;set;}="";
 public string Block{get;set;}="";
 public bool Matches(PlacementSample other)=>Same(Type,other.Type)&&Same(Layer,other.Layer)&&Same(Color,other.Color)&&Same(Block,other.Block);
 static bool Same(string a,string b)=>string.Equals(a,b,StringComparison.OrdinalIgnoreCase);
}
public static class PlacementExclusions
{
 /// <summary>
 /// Blank input gives an empty list. Malformed JSON, a null root or any invalid entry throws
 /// ArgumentException. Block must be non-empty for INSERT and empty for every other type.
 /// </summary>
 public static IReadOnlyList<PlacementSample> Parse(string json)
 {
  if(string.IsNullOrWhiteSpace(json))return Array.Empty<PlacementSample>();
  List<PlacementSample> samples;
  try
  {
   samples=System.Text.Json.JsonSerializer.Deserialize<List<PlacementSample>>(json);
  }
  catch(System.Text.Json.JsonException)
  {
   throw new ArgumentException("InvalidPlacementIgnoredSamples");
  }
  if(samples==null)throw new ArgumentException("InvalidPlacementIgnoredSamples");
  var result=new List<PlacementSample>();
  foreach(var sample in samples)
  {
   if(sample==null
    || string.IsNullOrWhiteSpace(sample.Type)
    || string.IsNullOrWhiteSpace(sample.Layer)
    || sample.Color==null
    || sample.Block==null
    || !ValidColor(sample.Color)
    || (string.Equals(sample.Type,"INSERT",StringComparison.OrdinalIgnoreCase)
     ? string.IsNullOrWhiteSpace(sample.Block)
     : sample.Block.Length!=0))
    throw new ArgumentException("InvalidPlacementIgnoredSamples");
   sample.Type=sample.Type.ToUpperInvariant();
   // ACI values are reparsed to drop leading zeros ("aci:007" becomes "ACI:7"); other colors are
   // upper-cased.
   sample.Color=sample.Color.StartsWith("ACI:",StringComparison.OrdinalIgnoreCase)
    ? "ACI:"+int.Parse(sample.Color.Substring(4),System.Globalization.CultureInfo.InvariantCulture).ToString(System.Globalization.CultureInfo.InvariantCulture)
    : sample.Color.ToUpperInvariant();
   // Duplicates by case-insensitive Matches are dropped, and the first one is kept.
   if(!result.Any(s=>s.Matches(sample)))result.Add(sample);
  }
  return result;
 }
 public static string Normalize(string json)=>System.Text.Json.JsonSerializer.Serialize(Parse(json));
 /// <summary>
 /// Serializes and then runs Parse, so the output is the validated, normalized form.
 /// </summary>
 public static string Serialize(IEnumerable<PlacementSample> samples)=>Normalize(System.Text.Json.JsonSerializer.Serialize(samples));
 static bool ValidColor(string value)
 {
  if(value.StartsWith("ACI:",StringComparison.OrdinalIgnoreCase))
   return int.TryParse(value.Substring(4),System.Globalization.NumberStyles.None,System.Globalization.CultureInfo.InvariantCulture,out int aci)&&aci>=0&&aci<=256;
  // Accepts the RGB: prefix followed by exactly six hex digits.
  return value.Length==10&&value.StartsWith("RGB:",StringComparison.OrdinalIgnoreCase)
   &&int.TryParse(value.Substring(4),System.Globalization.NumberStyles.AllowHexSpecifier,System.Globalization.CultureInfo.InvariantCulture,out int _);
 }
}
