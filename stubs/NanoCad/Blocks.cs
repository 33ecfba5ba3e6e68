// Stand-in for nanoCAD's managed API (Teigha.DatabaseServices block references, multileaders,
// dimensions and tables), not the real library.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Teigha.Geometry;
using Teigha.Runtime;

namespace Teigha.DatabaseServices
{
    public sealed class AttributeCollection : IEnumerable
    {
        private readonly BlockReference _owner;
        internal AttributeCollection(BlockReference owner) { _owner = owner; }
        public int Count => _owner.AttributeIds.Count;
        public ObjectId this[int index] => _owner.AttributeIds[index];

        public ObjectId AppendAttribute(AttributeReference attribute)
        {
            var id = _owner.Database.AddInternal(attribute, _owner.ObjectId);
            _owner.AttributeIds.Add(id);
            return id;
        }

        public IEnumerator GetEnumerator() => _owner.AttributeIds.ToList().GetEnumerator();
    }

    public partial class BlockReference : Entity
    {
        internal List<ObjectId> AttributeIds = new List<ObjectId>();
        private ObjectId _definition;

        public BlockReference() { }

        public BlockReference(Point3d position, ObjectId blockTableRecord) { Position = position; _definition = blockTableRecord; }

        public Point3d Position { get; set; }
        public double Rotation { get; set; }
        public Scale3d ScaleFactors { get; set; } = new Scale3d(1);
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;

        public ObjectId BlockTableRecord
        {
            get => _definition;
            set { AssertWrite(); _definition = value; }
        }

        public ObjectId DynamicBlockTableRecord => _definition;
        public bool IsDynamicBlock => false;
        public string Name => _definition.IsNull ? string.Empty : ((BlockTableRecord)_definition.Target).Name;
        public AttributeCollection AttributeCollection => new AttributeCollection(this);

        /// <summary>
        /// Block space to world: move the base point to the origin, scale, turn, move to the position.
        /// </summary>
        public Matrix3d BlockTransform
        {
            get
            {
                var origin = _definition.IsNull ? Point3d.Origin : ((BlockTableRecord)_definition.Target).Origin;
                var s = ScaleFactors;
                var scale = new Matrix3d(new double[] { s.X, 0, 0, 0, 0, s.Y, 0, 0, 0, 0, s.Z, 0, 0, 0, 0, 1 });
                return Matrix3d.Displacement(Position - Point3d.Origin) * Matrix3d.Rotation(Rotation, Vector3d.ZAxis, Point3d.Origin) *
                    scale * Matrix3d.Displacement(Point3d.Origin - origin);
            }
            set
            {
                AssertWrite();
                var origin = _definition.IsNull ? Point3d.Origin : ((BlockTableRecord)_definition.Target).Origin;
                var cs = value.CoordinateSystem3d;
                var x = cs.Xaxis;
                var y = cs.Yaxis;
                var z = cs.Zaxis;
                // A mirrored transform keeps Y and turns X round.
                double sign = x.CrossProduct(y).DotProduct(z) < 0 ? -1 : 1;
                Rotation = Math.Atan2(sign * x.Y, sign * x.X);
                ScaleFactors = new Scale3d(sign * x.Length, y.Length, z.Length);
                Position = origin.TransformBy(value);
            }
        }

        internal override void Transform(Matrix3d m)
        {
            BlockTransform = m * BlockTransform;
            foreach (var id in AttributeIds)
                if (id.Target is AttributeReference attribute)
                {
                    // The attributes move with the insert, and roll back with it.
                    Database?.TransactionManager.BeginWrite(attribute);
                    attribute.SetAttributeFromBlock(m);
                }
        }

        internal override IEnumerable<Point3d> ExtentPoints()
        {
            var points = new List<Point3d>();
            if (!_definition.IsNull)
            {
                var transform = BlockTransform;
                foreach (ObjectId id in (BlockTableRecord)_definition.Target)
                    if (id.Target is Entity e && !(e is AttributeDefinition))
                        points.AddRange(e.ExtentPoints().Select(p => p.TransformBy(transform)));
            }
            foreach (var id in AttributeIds)
                if (id.Target is AttributeReference a && !a.IsErased && !a.Invisible && !string.IsNullOrEmpty(a.TextString))
                    points.AddRange(a.ExtentPoints());
            if (points.Count == 0) points.Add(Position);
            return points;
        }

        public override void Explode(DBObjectCollection entities)
        {
            var transform = BlockTransform;
            foreach (ObjectId id in (BlockTableRecord)_definition.Target)
                if (id.Target is Entity e && !(e is AttributeDefinition))
                {
                    var copy = (Entity)e.Clone();
                    copy.Transform(transform);
                    entities.Add(copy);
                }
        }

        public override void Erase()
        {
            base.Erase();
            foreach (var id in AttributeIds) id.Target?.Erase();
        }

        internal override void TranslateReferences(Func<ObjectId, ObjectId> map)
        {
            _definition = map(_definition);
            for (int i = 0; i < AttributeIds.Count; i++) AttributeIds[i] = map(AttributeIds[i]);
        }
    }

    public sealed class MInsertBlock : BlockReference { }

    public enum ContentType { NoneContent = 0, BlockContent = 1, MTextContent = 2, ToleranceContent = 3 }

    public enum TextAlignmentType { LeftAlignment = 0, CenterAlignment = 1, RightAlignment = 2 }

    public enum MoveType { MoveAllPoints = 0, MoveAllExceptArrowHeaderPoints = 1, MoveContentAndDoglegPoints = 2 }

    /// <summary>
    /// A multileader: leaders (clusters) with a dogleg each, leader lines with their vertices (the
    /// first is the arrowhead), and its MText. A leader line is drawn through its vertices, then to
    /// the landing point (connection point less dogleg x dogleg length) and the connection point on
    /// the side of the text box that faces the leader.
    /// </summary>
    public sealed class MLeader : Entity
    {
        internal sealed class Cluster : IOwnedState
        {
            public Vector3d Dogleg = Vector3d.XAxis;
            public double DoglegLength = double.NaN;
            public List<int> Lines = new List<int>();
        }

        private SortedDictionary<int, Cluster> _clusters = new SortedDictionary<int, Cluster>();
        private SortedDictionary<int, List<Point3d>> _lines = new SortedDictionary<int, List<Point3d>>();
        private MText _mtext;
        private Vector3d _normal = Vector3d.ZAxis;

        public ContentType ContentType { get; set; } = ContentType.MTextContent;
        public ObjectId MLeaderStyle { get; set; }
        public double TextHeight { get; set; } = 2.5;
        public double ArrowSize { get; set; } = 2.5;
        public bool EnableDogleg { get; set; } = true;
        public double DoglegLength { get; set; } = 2.5;
        public double LandingGap { get; set; }
        public TextAlignmentType TextAlignmentType { get; set; }

        /// <summary>
        /// A copy of the content; set it back to keep changes.
        /// </summary>
        public MText MText
        {
            get => (MText)_mtext?.Clone();
            set => _mtext = (MText)value?.Clone();
        }

        public Point3d TextLocation
        {
            get => _mtext?.Location ?? Point3d.Origin;
            set { if (_mtext != null) _mtext.Location = value; }
        }

        public void SetPlane(Plane plane) => _normal = plane.Normal;

        public int AddLeader()
        {
            int index = _clusters.Count == 0 ? 0 : _clusters.Keys.Max() + 1;
            _clusters.Add(index, new Cluster { DoglegLength = DoglegLength });
            return index;
        }

        public int AddLeaderLine(int leaderIndex)
        {
            int index = _lines.Count == 0 ? 0 : _lines.Keys.Max() + 1;
            _lines.Add(index, new List<Point3d>());
            ClusterAt(leaderIndex).Lines.Add(index);
            return index;
        }

        public ArrayList GetLeaderIndexes() => new ArrayList(_clusters.Keys.ToArray());

        public ArrayList GetLeaderLineIndexes(int leaderIndex) => new ArrayList(ClusterAt(leaderIndex).Lines.ToArray());

        public Vector3d GetDogleg(int leaderIndex) => ClusterAt(leaderIndex).Dogleg;

        public void SetDogleg(int leaderIndex, Vector3d direction) => ClusterAt(leaderIndex).Dogleg = direction.GetNormal();

        public double GetDoglegLength(int leaderIndex) => double.IsNaN(ClusterAt(leaderIndex).DoglegLength) ? DoglegLength : ClusterAt(leaderIndex).DoglegLength;

        public void SetDoglegLength(int leaderIndex, double length) => ClusterAt(leaderIndex).DoglegLength = length;

        public int VerticesCount(int leaderLineIndex) => LineAt(leaderLineIndex).Count;

        public Point3d GetVertex(int leaderLineIndex, int index) => LineAt(leaderLineIndex)[index];

        public Point3d GetFirstVertex(int leaderLineIndex) => Vertex(leaderLineIndex, 0);

        public Point3d GetLastVertex(int leaderLineIndex) => Vertex(leaderLineIndex, VerticesCount(leaderLineIndex) - 1);

        public void AddFirstVertex(int leaderLineIndex, Point3d point) => LineAt(leaderLineIndex).Insert(0, point);

        public void AddLastVertex(int leaderLineIndex, Point3d point) => LineAt(leaderLineIndex).Add(point);

        public void SetFirstVertex(int leaderLineIndex, Point3d point) => SetAt(leaderLineIndex, 0, point);

        public void SetLastVertex(int leaderLineIndex, Point3d point) => SetAt(leaderLineIndex, VerticesCount(leaderLineIndex) - 1, point);

        /// <summary>
        /// The point on the text box's edge that a leader coming from the given direction reaches:
        /// the middle of the left or right side, plus the landing gap.
        /// </summary>
        public Point3d ConnectionPoint(Vector3d direction)
        {
            if (_mtext == null) return TextLocation;
            var corners = _mtext.GetBoundingPoints();
            var center = Point3d.Origin + ((corners[0] - Point3d.Origin) + (corners[3] - Point3d.Origin)) * 0.5;
            var right = corners[1] - corners[0];
            double half = right.Length / 2 + LandingGap;
            var x = right.Length > 0 ? right.GetNormal() : Vector3d.XAxis;
            return direction.DotProduct(x) >= 0 ? center + x * half : center - x * half;
        }

        public void MoveMLeader(Vector3d vector, MoveType moveType)
        {
            AssertWrite();
            if (_mtext != null) _mtext.Location += vector;
            foreach (var line in _lines.Values)
                for (int i = 0; i < line.Count; i++)
                    if (i > 0 || moveType == MoveType.MoveAllPoints) line[i] += vector;
        }

        internal override void Transform(Matrix3d m)
        {
            _mtext?.Transform(m);
            foreach (var line in _lines.Values)
                for (int i = 0; i < line.Count; i++) line[i] = line[i].TransformBy(m);
            foreach (var cluster in _clusters.Values)
            {
                var dogleg = cluster.Dogleg.TransformBy(m);
                if (!double.IsNaN(cluster.DoglegLength)) cluster.DoglegLength *= dogleg.Length;
                cluster.Dogleg = dogleg.GetNormal();
            }
            _normal = _normal.TransformBy(m).GetNormal();
        }

        /// <summary>
        /// The path of each leader line: its vertices, the landing point and the connection point.
        /// </summary>
        internal IEnumerable<List<Point3d>> Paths()
        {
            foreach (var cluster in _clusters)
            {
                var dogleg = cluster.Value.Dogleg;
                var connection = ConnectionPoint(-dogleg);
                var landing = connection - dogleg * (EnableDogleg ? GetDoglegLength(cluster.Key) : 0);
                foreach (var index in cluster.Value.Lines)
                {
                    var path = new List<Point3d>(_lines[index]);
                    if (path.Count > 0 && _mtext != null) { path.Add(landing); path.Add(connection); }
                    yield return path;
                }
            }
        }

        internal override IEnumerable<Point3d> ExtentPoints()
        {
            var points = Paths().SelectMany(p => p).ToList();
            if (_mtext != null) points.AddRange(_mtext.GetBoundingPoints());
            return points;
        }

        public override void Explode(DBObjectCollection entities)
        {
            if (_mtext != null)
            {
                var text = (MText)_mtext.Clone();
                text.SetPropertiesFrom(this);
                entities.Add(text);
            }
            foreach (var path in Paths())
                for (int i = 1; i < path.Count; i++)
                    if (path[i - 1] != path[i])
                    {
                        var line = new Line(path[i - 1], path[i]);
                        line.SetPropertiesFrom(this);
                        entities.Add(line);
                    }
        }

        private Cluster ClusterAt(int index) => _clusters.TryGetValue(index, out var c) ? c : throw new Teigha.Runtime.Exception(ErrorStatus.InvalidIndex);

        private List<Point3d> LineAt(int index) => _lines.TryGetValue(index, out var l) ? l : throw new Teigha.Runtime.Exception(ErrorStatus.InvalidIndex);

        private Point3d Vertex(int line, int index)
        {
            var vertices = LineAt(line);
            if (index < 0 || index >= vertices.Count) throw new Teigha.Runtime.Exception(ErrorStatus.InvalidIndex);
            return vertices[index];
        }

        private void SetAt(int line, int index, Point3d point)
        {
            var vertices = LineAt(line);
            if (index < 0 || index >= vertices.Count) throw new Teigha.Runtime.Exception(ErrorStatus.InvalidIndex);
            vertices[index] = point;
        }
    }

    /// <summary>
    /// A linear dimension between two points with its text; style values come from its style,
    /// or from data set on it.
    /// </summary>
    public class Dimension : Entity
    {
        private ObjectId _style;
        internal DimStyleTableRecord Overrides;

        public Point3d XLine1Point { get; set; }
        public Point3d XLine2Point { get; set; }
        public Point3d TextPosition { get; set; }

        public ObjectId DimensionStyle
        {
            get => _style;
            set { AssertWrite(); _style = value; Overrides = null; }
        }

        private DimStyleTableRecord Style => Overrides ?? (_style.IsNull ? new DimStyleTableRecord() : (DimStyleTableRecord)_style.Target);

        public double Dimasz => Style.Dimasz;
        public double Dimlfac => Style.Dimlfac;
        public double Dimscale => Style.Dimscale;
        public double Dimtxt => Style.Dimtxt;
        public double Dimgap => Style.Dimgap;
        public int Dimdec => Style.Dimdec;

        public void SetDimstyleData(DimStyleTableRecord style)
        {
            AssertWrite();
            Overrides = (DimStyleTableRecord)style.Clone();
        }

        internal override IEnumerable<Point3d> ExtentPoints() { yield return XLine1Point; yield return XLine2Point; yield return TextPosition; }

        internal override void Transform(Matrix3d m)
        {
            XLine1Point = XLine1Point.TransformBy(m);
            XLine2Point = XLine2Point.TransformBy(m);
            TextPosition = TextPosition.TransformBy(m);
        }
    }

    public sealed class AlignedDimension : Dimension { }

    public enum CellAlignment { TopLeft = 1, TopCenter = 2, TopRight = 4, MiddleLeft = 8, MiddleCenter = 16, MiddleRight = 32 }

    public sealed class CellContent : IOwnedState
    {
        public ObjectId TextStyleId { get; set; }
    }

    public sealed class CellContentsCollection
    {
        private readonly Cell _cell;
        internal CellContentsCollection(Cell cell) { _cell = cell; }
        public CellContent this[int index] => _cell.Content;
        public int Count => 1;
    }

    public sealed class Cell : IOwnedState
    {
        internal CellContent Content = new CellContent();
        public string TextString { get; set; } = string.Empty;
        public double TextHeight { get; set; }
        public CellAlignment Alignment { get; set; } = CellAlignment.TopLeft;
        public CellContentsCollection Contents => new CellContentsCollection(this);
    }

    public sealed class CellCollectionAccessor
    {
        private readonly Table _table;
        internal CellCollectionAccessor(Table table) { _table = table; }
        public Cell this[int row, int column] => _table.CellAt(row, column);
    }

    public sealed class Column : IOwnedState
    {
        public double Width { get; set; } = 10;
    }

    public sealed class Row : IOwnedState
    {
        public double Height { get; set; } = 5;
        public bool IsMergeAllEnabled { get; set; }
    }

    public sealed class ColumnsCollection
    {
        private readonly Table _table;
        internal ColumnsCollection(Table table) { _table = table; }
        public Column this[int index] => _table.ColumnList[index];
        public int Count => _table.ColumnList.Count;
    }

    public sealed class RowsCollection
    {
        private readonly Table _table;
        internal RowsCollection(Table table) { _table = table; }
        public Row this[int index] => _table.RowList[index];
        public int Count => _table.RowList.Count;
    }

    public sealed class CellRange
    {
        private CellRange(int topRow, int leftColumn, int bottomRow, int rightColumn)
        {
            TopRow = topRow; LeftColumn = leftColumn; BottomRow = bottomRow; RightColumn = rightColumn;
        }
        public int TopRow { get; }
        public int LeftColumn { get; }
        public int BottomRow { get; }
        public int RightColumn { get; }
        public static CellRange Create(Table table, int topRow, int leftColumn, int bottomRow, int rightColumn) =>
            new CellRange(topRow, leftColumn, bottomRow, rightColumn);
    }

    /// <summary>
    /// A table grows down from its position, along its direction; it holds its cells.
    /// </summary>
    public sealed class Table : BlockReference
    {
        internal List<Row> RowList = new List<Row>();
        internal List<Column> ColumnList = new List<Column>();
        internal List<List<Cell>> CellRows = new List<List<Cell>>();
        internal List<CellRange> Merged = new List<CellRange>();

        public ObjectId TableStyle { get; set; }
        public Vector3d Direction { get; set; } = Vector3d.XAxis;
        public bool IsTitleSuppressed { get; set; }
        public bool IsHeaderSuppressed { get; set; }
        public CellCollectionAccessor Cells => new CellCollectionAccessor(this);
        public ColumnsCollection Columns => new ColumnsCollection(this);
        public RowsCollection Rows => new RowsCollection(this);

        public void SetSize(int rows, int columns)
        {
            RowList = Enumerable.Range(0, rows).Select(_ => new Row()).ToList();
            ColumnList = Enumerable.Range(0, columns).Select(_ => new Column()).ToList();
            CellRows = Enumerable.Range(0, rows).Select(_ => Enumerable.Range(0, columns).Select(__ => new Cell()).ToList()).ToList();
        }

        public void SetRowHeight(double height) { foreach (var row in RowList) row.Height = height; }

        public void MergeCells(CellRange range) => Merged.Add(range);

        public void GenerateLayout() { }

        internal Cell CellAt(int row, int column) =>
            row >= 0 && row < CellRows.Count && column >= 0 && column < ColumnList.Count ? CellRows[row][column] : throw new Teigha.Runtime.Exception(ErrorStatus.InvalidIndex);

        internal override IEnumerable<Point3d> ExtentPoints()
        {
            var x = Direction.GetNormal();
            var y = Vector3d.ZAxis.CrossProduct(x);
            double width = ColumnList.Sum(c => c.Width), height = RowList.Sum(r => r.Height);
            yield return Position;
            yield return Position + x * width;
            yield return Position - y * height;
            yield return Position + x * width - y * height;
        }

        internal override void Transform(Matrix3d m)
        {
            Position = Position.TransformBy(m);
            Direction = Direction.TransformBy(m).GetNormal();
        }
    }

    public sealed class TableStyle : DBObject
    {
        public string Name { get; set; }
        public double HorizontalCellMargin { get; set; } = 0.06;
        public double VerticalCellMargin { get; set; } = 0.06;

        public ObjectId PostTableStyleToDatabase(Database database, string name)
        {
            Name = name;
            var styles = (DBDictionary)database.TableStyleDictionaryId.Target;
            database.TransactionManager.BeginWrite(styles);
            return styles.SetAt(name, this);
        }
    }
}
