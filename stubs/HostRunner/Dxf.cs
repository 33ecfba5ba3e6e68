// Stand-in for the nanoCAD host (not the real program): entmakex and entget for the entity kinds
// the plug-in's jobs take as input. Group codes: 0 kind, 8 layer, 62 colour, 10/11 points, 40
// height, 1 text, 50 rotation (radians), 41-43 scales, 2 block name, 7 style, 72/73 and 71
// justification, 70 flags. INSERT gets its attributes from the block's definitions, with values
// given as ("TAG" . "value") pairs. MULTILEADER (simplified): 304 text, 12 text location, 10 the
// leader line's vertices (first is the arrowhead), 40 text height. DIMENSION (aligned): 13 and 14 the
// measured points, 11 the text position, 3 the style. DIMSTYLE: 2 name, 40 scale, 41 arrow size,
// 140 text height, 144 factor, 147 gap, 271 precision. XData: (-3 ("APP" (1000 . x) ...)).
using System;
using System.Collections.Generic;
using System.Linq;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace NanoCad.HostRunner
{
    internal static class Dxf
    {
        public static object Make(Database database, List<object> data)
        {
            var kind = (string)Value(data, 0);
            if (kind == "DIMSTYLE") return MakeDimensionStyle(database, data);
            using (var transaction = database.TransactionManager.StartTransaction())
            {
                var space = (BlockTableRecord)transaction.GetObject(database.CurrentSpaceId, OpenMode.ForWrite);
                var entity = Create(database, kind, data);
                var id = space.AppendEntity(entity);
                transaction.AddNewlyCreatedDBObject(entity, true);
                if (entity is BlockReference reference) AddAttributes(reference, data, transaction);
                SetXData(entity, data, transaction);
                transaction.Commit();
                return id;
            }
        }

        /// <summary>
        /// A dimension style: 2 name, 40 overall scale, 41 arrow size, 140 text height, 144 linear
        /// factor, 147 gap, 271 precision.
        /// </summary>
        private static object MakeDimensionStyle(Database database, List<object> data)
        {
            using (var transaction = database.TransactionManager.StartTransaction())
            {
                var table = (DimStyleTable)transaction.GetObject(database.DimStyleTableId, OpenMode.ForWrite);
                var style = new DimStyleTableRecord
                {
                    Name = (string)Value(data, 2), Dimtxsty = database.Textstyle,
                    Dimscale = Convert.ToDouble(Value(data, 40) ?? 1.0), Dimasz = Convert.ToDouble(Value(data, 41) ?? 2.5),
                    Dimtxt = Convert.ToDouble(Value(data, 140) ?? 2.5), Dimlfac = Convert.ToDouble(Value(data, 144) ?? 1.0),
                    Dimgap = Convert.ToDouble(Value(data, 147) ?? 0.625), Dimdec = Convert.ToInt32(Value(data, 271) ?? 2)
                };
                var id = table.Add(style);
                transaction.Commit();
                return id;
            }
        }

        public static object DefineBlock(Database database, string name, Point3d origin, List<object> entities, bool annotative)
        {
            using (var transaction = database.TransactionManager.StartTransaction())
            {
                var table = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForWrite);
                var block = new BlockTableRecord { Name = name, Origin = origin, Annotative = annotative ? AnnotativeStates.True : AnnotativeStates.False };
                var id = table.Add(block);
                transaction.AddNewlyCreatedDBObject(block, true);
                foreach (List<object> data in entities)
                {
                    var entity = Create(database, (string)Value(data, 0), data);
                    block.AppendEntity(entity);
                    transaction.AddNewlyCreatedDBObject(entity, true);
                }
                transaction.Commit();
                return name;
            }
        }

        private static Entity Create(Database database, string kind, List<object> data)
        {
            Entity entity;
            switch (kind)
            {
                case "POINT": entity = new DBPoint(Point(data, 10)); break;
                case "LINE": entity = new Line(Point(data, 10), Point(data, 11)); break;
                case "LWPOLYLINE":
                    var polyline = new Polyline();
                    int index = 0;
                    foreach (var p in Values(data, 10).Cast<List<object>>())
                        polyline.AddVertexAt(index++, new Point2d(Convert.ToDouble(p[0]), Convert.ToDouble(p[1])), 0, 0, 0);
                    polyline.SetClosed((Convert.ToInt32(Value(data, 70) ?? 0) & 1) != 0);
                    polyline.Elevation = Convert.ToDouble(Value(data, 38) ?? 0.0);
                    entity = polyline;
                    break;
                case "TEXT":
                case "ATTDEF":
                    var text = kind == "TEXT" ? new DBText() : new AttributeDefinition
                    {
                        Tag = (string)Value(data, 2), Prompt = (string)Value(data, 3) ?? string.Empty,
                        Constant = (Convert.ToInt32(Value(data, 70) ?? 0) & 2) != 0
                    };
                    text.TextString = (string)Value(data, 1) ?? string.Empty;
                    text.Height = Convert.ToDouble(Value(data, 40) ?? database.Textsize);
                    text.Rotation = Convert.ToDouble(Value(data, 50) ?? 0.0);
                    text.WidthFactor = Convert.ToDouble(Value(data, 41) ?? 1.0);
                    text.TextStyleId = database.Textstyle;
                    int horizontal = Convert.ToInt32(Value(data, 72) ?? 0), vertical = Convert.ToInt32(Value(data, kind == "TEXT" ? 73 : 74) ?? 0);
                    text.Position = Point(data, 10);
                    if (horizontal != 0 || vertical != 0)
                    {
                        text.Justify = (AttachmentPoint)(vertical == 0 ? 10 + Math.Min(horizontal, 2) : (3 - vertical) * 3 + 1 + Math.Min(horizontal, 2));
                        text.AlignmentPoint = Point(data, 11);
                        text.AdjustAlignment(database);
                    }
                    entity = text;
                    break;
                case "MTEXT":
                    entity = new MText
                    {
                        Location = Point(data, 10), Contents = (string)Value(data, 1) ?? string.Empty,
                        TextHeight = Convert.ToDouble(Value(data, 40) ?? database.Textsize), Width = Convert.ToDouble(Value(data, 41) ?? 0.0),
                        Attachment = (AttachmentPoint)Convert.ToInt32(Value(data, 71) ?? 1), Rotation = Convert.ToDouble(Value(data, 50) ?? 0.0),
                        TextStyleId = database.Textstyle
                    };
                    break;
                case "INSERT":
                    var table = (BlockTable)database.BlockTableId.GetObject(OpenMode.ForRead);
                    entity = new BlockReference(Point(data, 10), table[(string)Value(data, 2)])
                    {
                        ScaleFactors = new Scale3d(Convert.ToDouble(Value(data, 41) ?? 1.0), Convert.ToDouble(Value(data, 42) ?? 1.0), Convert.ToDouble(Value(data, 43) ?? 1.0)),
                        Rotation = Convert.ToDouble(Value(data, 50) ?? 0.0)
                    };
                    break;
                case "MULTILEADER":
                    var leader = new MLeader { MLeaderStyle = database.MLeaderstyle, ContentType = ContentType.MTextContent };
                    var height = Convert.ToDouble(Value(data, 40) ?? database.Textsize);
                    leader.MText = new MText { Contents = (string)Value(data, 304) ?? string.Empty, Location = Point(data, 12), TextHeight = height, Attachment = AttachmentPoint.MiddleCenter, TextStyleId = database.Textstyle };
                    leader.TextHeight = height;
                    int cluster = leader.AddLeader(), line = leader.AddLeaderLine(cluster);
                    var vertices = Values(data, 10).Cast<List<object>>().Select(Buffers.ToPoint).ToList();
                    foreach (var vertex in vertices) leader.AddLastVertex(line, vertex);
                    leader.SetDogleg(cluster, vertices.Count > 0 && Point(data, 12).X < vertices.Last().X ? -Vector3d.XAxis : Vector3d.XAxis);
                    leader.SetDoglegLength(cluster, 0);
                    entity = leader;
                    break;
                case "DIMENSION":
                    var styles = (DimStyleTable)database.DimStyleTableId.GetObject(OpenMode.ForRead);
                    entity = new AlignedDimension { XLine1Point = Point(data, 13), XLine2Point = Point(data, 14), TextPosition = Point(data, 11) };
                    ((Dimension)entity).DimensionStyle = Value(data, 3) is string style ? styles[style] : database.Dimstyle;
                    break;
                default: throw new LispError("entmakex: unsupported entity " + kind);
            }
            entity.SetDatabaseDefaults(database);
            if (Value(data, 8) is string layer) entity.LayerId = EnsureLayer(database, layer);
            if (Value(data, 62) is int color) entity.ColorIndex = color;
            return entity;
        }

        private static ObjectId EnsureLayer(Database database, string name)
        {
            var layers = (LayerTable)database.LayerTableId.GetObject(OpenMode.ForRead);
            if (layers.Has(name)) return layers[name];
            layers.UpgradeOpen();
            return layers.Add(new LayerTableRecord { Name = name });
        }

        private static void AddAttributes(BlockReference reference, List<object> data, Transaction transaction)
        {
            var values = data.OfType<Pair>().Where(p => p.Car is string).ToDictionary(p => (string)p.Car, p => p.Cdr as string, StringComparer.OrdinalIgnoreCase);
            var definition = (BlockTableRecord)transaction.GetObject(reference.BlockTableRecord, OpenMode.ForRead);
            foreach (ObjectId id in definition)
                if (transaction.GetObject(id, OpenMode.ForRead) is AttributeDefinition attributeDefinition && !attributeDefinition.Constant)
                {
                    var attribute = new AttributeReference();
                    attribute.SetAttributeFromBlock(attributeDefinition, reference.BlockTransform);
                    if (values.TryGetValue(attributeDefinition.Tag, out var text)) attribute.TextString = text;
                    reference.AttributeCollection.AppendAttribute(attribute);
                    transaction.AddNewlyCreatedDBObject(attribute, true);
                }
        }

        private static void SetXData(Entity entity, List<object> data, Transaction transaction)
        {
            var groups = data.OfType<List<object>>().FirstOrDefault(item => Equals(item[0], -3));
            if (groups == null) return;
            var buffer = new ResultBuffer();
            var apps = (RegAppTable)transaction.GetObject(entity.Database.RegAppTableId, OpenMode.ForWrite);
            foreach (List<object> group in groups.Skip(1))
            {
                var app = (string)group[0];
                if (!apps.Has(app)) apps.Add(new RegAppTableRecord { Name = app });
                buffer.Add(new TypedValue(1001, app));
                foreach (var item in group.Skip(1))
                    buffer.Add(item is Pair p ? new TypedValue(Convert.ToInt32(p.Car), p.Cdr is int n ? (object)n : p.Cdr)
                        : new TypedValue(Convert.ToInt32(((List<object>)item)[0]), Buffers.ToPoint(((List<object>)item).Skip(1).ToList())));
            }
            entity.XData = buffer;
        }

        public static object Last(Database database)
        {
            var space = (BlockTableRecord)database.CurrentSpaceId.GetObject(OpenMode.ForRead);
            ObjectId last = ObjectId.Null;
            foreach (ObjectId id in space) last = id;
            return last.IsNull ? null : (object)last;
        }

        /// <summary>
        /// The entity as a DXF-style list, with the XData of the applications named.
        /// </summary>
        public static object Get(ObjectId id, string[] applications)
        {
            if (!id.IsValid || id.IsErased) return null;
            var entity = (Entity)id.GetObject(OpenMode.ForRead);
            var data = new List<object>
            {
                new Pair(-1, id), new Pair(0, id.ObjectClass.DxfName), new Pair(330, entity.OwnerId), new Pair(5, entity.Handle.ToString()),
                new Pair(8, entity.Layer)
            };
            if (entity.ColorIndex != 256) data.Add(new Pair(62, entity.ColorIndex));
            switch (entity)
            {
                case DBPoint point: data.Add(P(10, point.Position)); break;
                case Line line: data.Add(P(10, line.StartPoint)); data.Add(P(11, line.EndPoint)); break;
                case Polyline polyline:
                    data.Add(new Pair(90, polyline.NumberOfVertices));
                    data.Add(new Pair(70, polyline.Closed ? 1 : 0));
                    for (int i = 0; i < polyline.NumberOfVertices; i++) data.Add(new List<object> { 10, polyline.GetPoint2dAt(i).X, polyline.GetPoint2dAt(i).Y });
                    break;
                case AttributeReference attribute: Text(data, attribute); data.Add(new Pair(2, attribute.Tag)); break;
                case DBText text: Text(data, text); break;
                case MText mtext:
                    data.Add(P(10, mtext.Location)); data.Add(new Pair(40, mtext.TextHeight)); data.Add(new Pair(41, mtext.Width));
                    data.Add(new Pair(71, (int)mtext.Attachment)); data.Add(new Pair(1, mtext.Contents)); data.Add(new Pair(50, mtext.Rotation));
                    break;
                case Table table: data.Add(P(10, table.Position)); data.Add(new Pair(91, table.Rows.Count)); data.Add(new Pair(92, table.Columns.Count)); break;
                case BlockReference reference:
                    if (reference.AttributeCollection.Count > 0) data.Add(new Pair(66, 1));
                    data.Add(new Pair(2, reference.Name)); data.Add(P(10, reference.Position));
                    data.Add(new Pair(41, reference.ScaleFactors.X)); data.Add(new Pair(42, reference.ScaleFactors.Y)); data.Add(new Pair(43, reference.ScaleFactors.Z));
                    data.Add(new Pair(50, reference.Rotation));
                    foreach (ObjectId attributeId in reference.AttributeCollection)
                        if (attributeId.GetObject(OpenMode.ForRead) is AttributeReference a && !a.IsErased) data.Add(new Pair(a.Tag, a.TextString));
                    break;
                case MLeader leader:
                    using (var text = leader.MText) if (text != null) { data.Add(new Pair(304, text.Contents)); data.Add(new Pair(40, text.TextHeight)); }
                    data.Add(P(12, leader.TextLocation));
                    foreach (int cluster in leader.GetLeaderIndexes())
                        foreach (int line in leader.GetLeaderLineIndexes(cluster))
                            for (int i = 0; i < leader.VerticesCount(line); i++) data.Add(P(10, leader.GetVertex(line, i)));
                    break;
                case Dimension dimension: data.Add(P(13, dimension.XLine1Point)); data.Add(P(14, dimension.XLine2Point)); break;
            }
            if (applications != null)
            {
                var groups = new List<object> { -3 };
                foreach (var app in applications)
                    using (var xdata = entity.GetXDataForApplication(app))
                        if (xdata != null)
                        {
                            var values = xdata.AsArray();
                            groups.Add(new List<object> { values[0].Value }.Concat(values.Skip(1).Select(v => v.Value is Point3d p ? (object)P(v.TypeCode, p) : new Pair((int)v.TypeCode, v.Value is short s ? (int)s : v.Value))).ToList());
                        }
                if (groups.Count > 1) data.Add(groups);
            }
            return data;
        }

        private static void Text(List<object> data, DBText text)
        {
            data.Add(P(10, text.Position)); data.Add(new Pair(40, text.Height)); data.Add(new Pair(1, text.TextString));
            data.Add(new Pair(50, text.Rotation)); data.Add(new Pair(41, text.WidthFactor));
            if (!text.IsDefaultAlignment) { data.Add(P(11, text.AlignmentPoint)); data.Add(new Pair(71, (int)text.Justify)); }
        }

        private static List<object> P(int code, Point3d p) => new List<object> { code, p.X, p.Y, p.Z };

        private static object Value(List<object> data, int code) => Values(data, code).FirstOrDefault();

        private static IEnumerable<object> Values(List<object> data, int code)
        {
            foreach (var item in data)
            {
                if (item is Pair p && Equals(p.Car, code)) yield return p.Cdr;
                else if (item is List<object> list && list.Count > 1 && Equals(list[0], code)) yield return list.Skip(1).ToList();
            }
        }

        private static Point3d Point(List<object> data, int code) => Value(data, code) is List<object> p ? Buffers.ToPoint(p) : Point3d.Origin;
    }
}
