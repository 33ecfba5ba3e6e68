// Stand-in for nanoCAD's managed API (Teigha.DatabaseServices entities), not the real library.
// Geometry is real: every entity transforms and reports extents. Text size model (documented for
// the stand-in only): a character is 0.6 x height x width factor wide, a text line is one height
// high, and MText lines (split at \P) are 1.667 heights apart.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Teigha.Colors;
using Teigha.Geometry;
using Teigha.Runtime;

namespace Teigha.DatabaseServices
{
    public enum AttachmentPoint
    {
        TopLeft = 1, TopCenter = 2, TopRight = 3, MiddleLeft = 4, MiddleCenter = 5, MiddleRight = 6,
        BottomLeft = 7, BottomCenter = 8, BottomRight = 9, BaseLeft = 10, BaseCenter = 11, BaseRight = 12,
        BaseAlign = 13, BottomAlign = 14, MiddleAlign = 15, TopAlign = 16, BaseFit = 17, BottomFit = 18,
        MiddleFit = 19, TopFit = 20, BaseMid = 33, BottomMid = 34, MiddleMid = 35, TopMid = 36
    }

    public struct Extents3d
    {
        public Extents3d(Point3d min, Point3d max) { MinPoint = min; MaxPoint = max; }
        public Point3d MinPoint { get; }
        public Point3d MaxPoint { get; }

        internal static Extents3d Of(IEnumerable<Point3d> points)
        {
            var list = points.ToList();
            if (list.Count == 0) throw new Teigha.Runtime.Exception(ErrorStatus.InvalidInput, "eInvalidExtents");
            return new Extents3d(new Point3d(list.Min(p => p.X), list.Min(p => p.Y), list.Min(p => p.Z)),
                new Point3d(list.Max(p => p.X), list.Max(p => p.Y), list.Max(p => p.Z)));
        }
    }

    public abstract partial class Entity : DBObject
    {
        private ObjectId _layerId;
        private int _colorIndex = 256;

        public ObjectId LayerId
        {
            get => _layerId;
            set { AssertWrite(); _layerId = value; }
        }

        public string Layer
        {
            get => _layerId.IsNull ? "0" : ((SymbolTableRecord)_layerId.Target).Name;
            set => LayerId = ((SymbolTable)Database.LayerTableId.Target)[value];
        }

        public int ColorIndex
        {
            get => _colorIndex;
            set { AssertWrite(); _colorIndex = value; }
        }

        public Color Color => _colorIndex == 256 ? Color.FromColorIndex(ColorMethod.ByLayer, 256) :
            _colorIndex == 0 ? Color.FromColorIndex(ColorMethod.ByBlock, 0) : Color.FromColorIndex(ColorMethod.ByAci, (short)_colorIndex);

        /// <summary>
        /// Unlike LayerId and ColorIndex, this setter makes no AssertWrite call. AutoCAD, by
        /// contrast, throws eNotOpenForWrite when a property is set on an entity opened only for
        /// read.
        /// </summary>
        public bool Visible { get; set; } = true;

        /// <summary>
        /// Only the layer and the colour are set here. AutoCAD's SetDatabaseDefaults also applies
        /// the database's current linetype, linetype scale and lineweight.
        /// </summary>
        public void SetDatabaseDefaults(Database database)
        {
            _layerId = database.Clayer;
            _colorIndex = 256;
        }

        public void SetDatabaseDefaults() => SetDatabaseDefaults(Database);

        /// <summary>
        /// Only the layer, colour and visibility are copied. AutoCAD's SetPropertiesFrom also
        /// copies linetype, linetype scale and lineweight.
        /// </summary>
        public void SetPropertiesFrom(Entity other)
        {
            _layerId = other._layerId;
            _colorIndex = other._colorIndex;
            Visible = other.Visible;
        }

        /// <summary>
        /// The body is empty, so nothing is flagged. In AutoCAD this marks the entity's graphics as
        /// changed so the display updates them.
        /// </summary>
        public void RecordGraphicsModified(bool modified) { }

        public Extents3d GeometricExtents => Extents3d.Of(ExtentPoints());

        /// <summary>
        /// The points whose box is the entity's extents.
        /// </summary>
        internal abstract IEnumerable<Point3d> ExtentPoints();

        public void TransformBy(Matrix3d m)
        {
            AssertWrite();
            Transform(m);
            TransformXData(m);
        }

        internal abstract void Transform(Matrix3d m);

        /// <summary>
        /// Every type in this file without its own override throws here, including MText, Hatch and
        /// Region. AutoCAD's API can explode those into simpler entities.
        /// </summary>
        public virtual void Explode(DBObjectCollection entities) => throw new Teigha.Runtime.Exception(ErrorStatus.CannotExplodeEntity);

        internal static double AngleOf(Vector3d v) => Math.Atan2(v.Y, v.X);
    }

    public sealed class DBPoint : Entity
    {
        public DBPoint() { }
        public DBPoint(Point3d position) { Position = position; }
        public Point3d Position { get; set; }
        internal override IEnumerable<Point3d> ExtentPoints() { yield return Position; }
        internal override void Transform(Matrix3d m) => Position = Position.TransformBy(m);
    }

    public abstract class Curve : Entity
    {
        public virtual Point3d StartPoint { get => GetPointAtParameter(StartParam); set => throw new Teigha.Runtime.Exception(ErrorStatus.NotApplicable); }
        public virtual Point3d EndPoint { get => GetPointAtParameter(EndParam); set => throw new Teigha.Runtime.Exception(ErrorStatus.NotApplicable); }
        public virtual bool Closed => false;
        public abstract double StartParam { get; }
        public abstract double EndParam { get; }
        public abstract Point3d GetPointAtParameter(double parameter);
    }

    public sealed class Line : Curve
    {
        private Point3d _start, _end;
        public Line() { }
        public Line(Point3d start, Point3d end) { _start = start; _end = end; }
        public override Point3d StartPoint { get => _start; set { AssertWrite(); _start = value; } }
        public override Point3d EndPoint { get => _end; set { AssertWrite(); _end = value; } }
        public override double StartParam => 0;
        public override double EndParam => _start.DistanceTo(_end);
        public override Point3d GetPointAtParameter(double parameter) =>
            EndParam == 0 ? _start : _start + (_end - _start) * (parameter / EndParam);
        internal override IEnumerable<Point3d> ExtentPoints() { yield return _start; yield return _end; }
        internal override void Transform(Matrix3d m) { _start = _start.TransformBy(m); _end = _end.TransformBy(m); }
    }

    /// <summary>
    /// Lightweight polyline in the XY plane at its elevation; the parameter is the vertex index
    /// (segments are straight: bulges are not kept).
    /// </summary>
    public sealed class Polyline : Curve
    {
        private List<Point2d> _points = new List<Point2d>();
        private List<double> _startWidths = new List<double>();
        private List<double> _endWidths = new List<double>();
        private bool _closed;

        public double Elevation { get; set; }
        public int NumberOfVertices => _points.Count;
        public override bool Closed => _closed;
        public void SetClosed(bool closed) { AssertWrite(); _closed = closed; }

        public void AddVertexAt(int index, Point2d point, double bulge, double startWidth, double endWidth)
        {
            AssertWrite();
            _points.Insert(index, point);
            _startWidths.Insert(index, startWidth);
            _endWidths.Insert(index, endWidth);
        }

        public void SetPointAt(int index, Point2d point) { AssertWrite(); _points[index] = point; }
        public Point2d GetPoint2dAt(int index) => _points[index];
        public Point3d GetPoint3dAt(int index) => new Point3d(_points[index].X, _points[index].Y, Elevation);
        public double GetStartWidthAt(int index) => _startWidths[index];
        public double GetEndWidthAt(int index) => _endWidths[index];
        public override double StartParam => 0;
        public override double EndParam => _points.Count == 0 ? 0 : _closed ? _points.Count : _points.Count - 1;

        public override Point3d GetPointAtParameter(double parameter)
        {
            if (_points.Count == 0 || parameter < 0 || parameter > EndParam + 1e-12) throw new Teigha.Runtime.Exception(ErrorStatus.InvalidInput);
            int i = Math.Min((int)Math.Floor(parameter), Math.Max(0, (int)EndParam - 1));
            double t = parameter - i;
            var a = GetPoint3dAt(i % _points.Count);
            var b = GetPoint3dAt((i + 1) % _points.Count);
            return a + (b - a) * t;
        }

        internal override IEnumerable<Point3d> ExtentPoints() => Enumerable.Range(0, _points.Count).Select(GetPoint3dAt);

        internal override void Transform(Matrix3d m)
        {
            for (int i = 0; i < _points.Count; i++)
            {
                var p = GetPoint3dAt(i).TransformBy(m);
                _points[i] = new Point2d(p.X, p.Y);
                if (i == 0) Elevation = p.Z;
            }
        }

        public override void Explode(DBObjectCollection entities)
        {
            for (int i = 0; i + 1 <= EndParam; i++)
            {
                var line = new Line(GetPointAtParameter(i), GetPointAtParameter(i + 1));
                line.SetPropertiesFrom(this);
                entities.Add(line);
            }
        }
    }

    public sealed class Ray : Entity
    {
        public Point3d BasePoint { get; set; }
        public Vector3d UnitDir { get; set; } = Vector3d.XAxis;
        internal override IEnumerable<Point3d> ExtentPoints() { yield return BasePoint; }
        internal override void Transform(Matrix3d m) { BasePoint = BasePoint.TransformBy(m); UnitDir = UnitDir.TransformBy(m).GetNormal(); }
    }

    public sealed class Xline : Entity
    {
        public Point3d BasePoint { get; set; }
        public Vector3d UnitDir { get; set; } = Vector3d.XAxis;
        internal override IEnumerable<Point3d> ExtentPoints() { yield return BasePoint; }
        internal override void Transform(Matrix3d m) { BasePoint = BasePoint.TransformBy(m); UnitDir = UnitDir.TransformBy(m).GetNormal(); }
    }

    /// <summary>
    /// Entities the plug-in only recognises by kind: a set of points that transform.
    /// </summary>
    public abstract class PointSetEntity : Entity
    {
        internal List<Point3d> Points = new List<Point3d>();
        internal override IEnumerable<Point3d> ExtentPoints() => Points;
        internal override void Transform(Matrix3d m) { for (int i = 0; i < Points.Count; i++) Points[i] = Points[i].TransformBy(m); }
    }

    public sealed class Hatch : PointSetEntity { }
    public sealed class Leader : PointSetEntity { }
    public sealed class Region : PointSetEntity { }
    public sealed class Solid : PointSetEntity { }
    public sealed class Trace : PointSetEntity { }

    internal static class TextModel
    {
        internal const double CharacterWidth = 0.6;
        internal const double LineSpacing = 1.667;

        internal static double Width(string text, double height, double widthFactor) =>
            (text ?? string.Empty).Length * CharacterWidth * height * widthFactor;

        /// <summary>
        /// The corner of a width x height box that the attachment names, as a fraction of width
        /// (from the left) and height (from the bottom).
        /// </summary>
        internal static (double X, double Y) Anchor(AttachmentPoint attachment)
        {
            int code = (int)attachment;
            if (code >= 1 && code <= 9) return (((code - 1) % 3) * 0.5, 1 - ((code - 1) / 3) * 0.5);
            switch (attachment)
            {
                case AttachmentPoint.BaseCenter: case AttachmentPoint.BaseMid: return (0.5, 0);
                case AttachmentPoint.BaseRight: return (1, 0);
                case AttachmentPoint.MiddleMid: return (0.5, 0.5);
                case AttachmentPoint.TopMid: return (0.5, 1);
                case AttachmentPoint.BottomMid: return (0.5, 0);
                default: return (0, 0);
            }
        }

        /// <summary>
        /// Corners top-left, top-right, bottom-left, bottom-right of a box anchored at a point.
        /// </summary>
        internal static Point3d[] Corners(Point3d anchorPoint, AttachmentPoint attachment, double width, double height, double rotation, Vector3d normal)
        {
            var x = new Vector3d(Math.Cos(rotation), Math.Sin(rotation), 0);
            var y = new Vector3d(-Math.Sin(rotation), Math.Cos(rotation), 0);
            var a = Anchor(attachment);
            var bottomLeft = anchorPoint - x * (a.X * width) - y * (a.Y * height);
            return new[] { bottomLeft + y * height, bottomLeft + x * width + y * height, bottomLeft, bottomLeft + x * width };
        }
    }

    public class DBText : Entity
    {
        private Point3d _position, _alignment;

        /// <summary>
        /// These setters, like those of DBPoint, Ray, Xline and MText, make no AssertWrite call, so
        /// they also succeed on an entity opened for read, unlike in AutoCAD.
        /// </summary>
        public string TextString { get; set; } = string.Empty;
        public double Height { get; set; } = 2.5;
        public double Rotation { get; set; }
        public double WidthFactor { get; set; } = 1;
        public double Oblique { get; set; }
        public double Thickness { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public bool IsMirroredInX { get; set; }
        public bool IsMirroredInY { get; set; }
        public ObjectId TextStyleId { get; set; }
        public AttachmentPoint Justify { get; set; } = AttachmentPoint.BaseLeft;
        public bool IsDefaultAlignment => Justify == AttachmentPoint.BaseLeft;
        public Point3d Position { get => _position; set { _position = value; if (IsDefaultAlignment) _alignment = value; } }
        public Point3d AlignmentPoint { get => IsDefaultAlignment ? _position : _alignment; set => _alignment = value; }

        internal double TextWidth => TextModel.Width(TextString, Height, WidthFactor);

        /// <summary>
        /// Puts the insertion point where the justification and the text size place it.
        /// </summary>
        public void AdjustAlignment(Database database)
        {
            if (IsDefaultAlignment) return;
            var corners = TextModel.Corners(_alignment, Justify, TextWidth, Height, Rotation, Normal);
            _position = corners[2];
        }

        internal override IEnumerable<Point3d> ExtentPoints() =>
            TextModel.Corners(_position, AttachmentPoint.BottomLeft, TextWidth, Height, Rotation, Normal);

        internal override void Transform(Matrix3d m)
        {
            var x = new Vector3d(Math.Cos(Rotation), Math.Sin(Rotation), 0).TransformBy(m);
            var y = new Vector3d(-Math.Sin(Rotation), Math.Cos(Rotation), 0).TransformBy(m);
            _position = _position.TransformBy(m);
            _alignment = _alignment.TransformBy(m);
            Rotation = AngleOf(x);
            if (x.Length > 0) WidthFactor *= x.Length / Math.Max(y.Length, 1e-300);
            Height *= y.Length;
        }
    }

    public class AttributeDefinition : DBText
    {
        public string Tag { get; set; } = string.Empty;
        public string Prompt { get; set; } = string.Empty;
        public bool Constant { get; set; }
        public bool Invisible { get; set; }
        public bool IsMTextAttributeDefinition { get; set; }
        internal MText MText { get; set; }

        public MText MTextAttributeDefinition
        {
            get => (MText)(MText ?? MTextFromText(this)).Clone();
            set { MText = (MText)value?.Clone(); IsMTextAttributeDefinition = value != null; }
        }

        internal static MText MTextFromText(DBText text) => new MText
        {
            Contents = text.TextString, Location = text.AlignmentPoint, TextHeight = text.Height,
            Rotation = text.Rotation, Normal = text.Normal, Attachment = text.IsDefaultAlignment ? AttachmentPoint.BottomLeft : text.Justify
        };
    }

    public sealed class AttributeReference : DBText
    {
        private MText _mtext;

        public string Tag { get; set; } = string.Empty;
        public bool Invisible { get; set; }
        public bool IsMTextAttribute { get; private set; }

        /// <summary>
        /// A copy of the multiline text; set it back to keep changes.
        /// </summary>
        public MText MTextAttribute
        {
            get => (MText)(_mtext ?? AttributeDefinition.MTextFromText(this)).Clone();
            set { AssertWrite(); _mtext = (MText)value?.Clone(); IsMTextAttribute = value != null; if (value != null) TextString = value.Contents; }
        }

        public void SetAttributeFromBlock(AttributeDefinition definition, Matrix3d transform)
        {
            Tag = definition.Tag;
            TextString = definition.TextString;
            Height = definition.Height;
            Rotation = definition.Rotation;
            WidthFactor = definition.WidthFactor;
            Oblique = definition.Oblique;
            Normal = definition.Normal;
            Justify = definition.Justify;
            Position = definition.Position;
            AlignmentPoint = definition.AlignmentPoint;
            TextStyleId = definition.TextStyleId;
            Invisible = definition.Invisible;
            IsMTextAttribute = definition.IsMTextAttributeDefinition;
            _mtext = definition.IsMTextAttributeDefinition ? definition.MTextAttributeDefinition : null;
            SetPropertiesFrom(definition);
            SetAttributeFromBlock(transform);
        }

        public void SetAttributeFromBlock(Matrix3d transform) => Transform(transform);

        /// <summary>
        /// Brings the multiline text in line with the attribute's own geometry.
        /// </summary>
        public void UpdateMTextAttribute()
        {
            if (_mtext == null) return;
            _mtext.Location = AlignmentPoint;
            _mtext.TextHeight = Height;
            _mtext.Rotation = Rotation;
            _mtext.Contents = TextString;
        }

        internal override void Transform(Matrix3d m)
        {
            base.Transform(m);
            _mtext?.Transform(m);
        }
    }

    public sealed class MText : Entity
    {
        public string Contents { get; set; } = string.Empty;
        public Point3d Location { get; set; }
        public AttachmentPoint Attachment { get; set; } = AttachmentPoint.TopLeft;
        public double TextHeight { get; set; } = 2.5;
        public double Width { get; set; }
        public double Rotation { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public ObjectId TextStyleId { get; set; }
        public bool BackgroundFill { get; set; }
        public bool UseBackgroundColor { get; set; }
        public double BackgroundScaleFactor { get; set; } = 1.5;

        /// <summary>
        /// The contents without formatting codes; paragraphs end with a line break.
        /// </summary>
        public string Text
        {
            get
            {
                var text = Contents ?? string.Empty;
                text = Regex.Replace(text, @"\\P", "\n");
                text = Regex.Replace(text, @"\\[A-OQ-Za-z][^;\\{}]*;", string.Empty);
                text = Regex.Replace(text, @"\\U\+([0-9A-Fa-f]{4})", m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString());
                return text.Replace("{", string.Empty).Replace("}", string.Empty);
            }
        }

        private string[] Lines => Text.Split('\n');

        public double ActualWidth => Lines.Max(line => TextModel.Width(line, TextHeight, 1));

        public double ActualHeight => TextHeight * (1 + (Lines.Length - 1) * TextModel.LineSpacing);

        /// <summary>
        /// The four corners of the text box: top-left, top-right, bottom-left, bottom-right.
        /// </summary>
        public Point3dCollection GetBoundingPoints()
        {
            var points = new Point3dCollection();
            points.AddRange(TextModel.Corners(Location, Attachment, ActualWidth, ActualHeight, Rotation, Normal));
            return points;
        }

        internal override IEnumerable<Point3d> ExtentPoints() => GetBoundingPoints();

        internal override void Transform(Matrix3d m)
        {
            var x = new Vector3d(Math.Cos(Rotation), Math.Sin(Rotation), 0).TransformBy(m);
            Location = Location.TransformBy(m);
            Rotation = AngleOf(x);
            TextHeight *= x.Length;
            Width *= x.Length;
        }
    }
}
