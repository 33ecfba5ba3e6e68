// Stand-in for nanoCAD's managed API (Teigha.DatabaseServices), not the real library: objects,
// XData, result buffers, symbol tables, dictionaries and Xrecords.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Teigha.Geometry;
using Teigha.Runtime;

namespace Teigha.DatabaseServices
{
    public enum AnnotativeStates { NotApplicable = 0, True = 1, False = 2 }

    public enum LispDataType : short
    {
        None = 5000, Double = 5001, Point2d = 5002, Int16 = 5003, Angle = 5004, Text = 5005,
        ObjectId = 5006, SelectionSet = 5007, Orientation = 5008, Point3d = 5009, Int32 = 5010,
        Void = 5014, ListBegin = 5016, ListEnd = 5017, DottedPair = 5018, Nil = 5019, T_atom = 5021
    }

    public enum DxfCode
    {
        Start = 0, Text = 1, LayerName = 8, Int16 = 70, Int32 = 90
    }

    public struct TypedValue
    {
        public TypedValue(int typeCode) : this(typeCode, null) { }
        public TypedValue(int typeCode, object value) { TypeCode = (short)typeCode; Value = value; }
        public short TypeCode { get; }
        public object Value { get; }
        public override string ToString() => $"({TypeCode},{Value})";
    }

    /// <summary>
    /// Walks a snapshot of a list; the typed Current is what foreach reads.
    /// </summary>
    public abstract class ListEnumerator<T> : IEnumerator
    {
        private readonly List<T> _items;
        private int _index = -1;
        protected ListEnumerator(List<T> items) { _items = items; }
        public T Current => _items[_index];
        object IEnumerator.Current => Current;
        public bool MoveNext() => ++_index < _items.Count;
        public void Reset() => _index = -1;
    }

    public sealed class ResultBuffer : DisposableWrapper, IEnumerable
    {
        private readonly List<TypedValue> _values = new List<TypedValue>();
        public ResultBuffer() { }
        public ResultBuffer(params TypedValue[] values) { _values.AddRange(values); }
        public void Add(TypedValue value) => _values.Add(value);
        public TypedValue[] AsArray() => _values.ToArray();
        public ResultBufferEnumerator GetEnumerator() => new ResultBufferEnumerator(_values);
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class ResultBufferEnumerator : ListEnumerator<TypedValue>
    {
        internal ResultBufferEnumerator(List<TypedValue> items) : base(items) { }
    }

    public abstract partial class DBObject : RXObject, IOwnedState
    {
        private Database _database;
        private ObjectId _id;
        private ObjectId _owner;
        private bool _erased;
        /// <summary>
        /// XData as application name → the values after its 1001 group.
        /// </summary>
        private Dictionary<string, List<TypedValue>> _xdata = new Dictionary<string, List<TypedValue>>();
        internal bool WriteEnabled;

        public Database Database => _database;
        public ObjectId ObjectId => _id;
        public ObjectId OwnerId => _owner;
        public Handle Handle => _id.Handle;
        public bool IsErased => _erased;
        public bool IsWriteEnabled => WriteEnabled || _database == null;
        public ObjectId ExtensionDictionary { get; internal set; }
        private AnnotativeStates _annotative;

        protected DBObject()
        {
            // Texts, leaders, blocks, dimensions, hatches and their styles can be annotative.
            _annotative = this is DBText || this is MText || this is MLeader || this is BlockReference || this is Dimension ||
                this is Hatch || this is BlockTableRecord || this is DimStyleTableRecord || this is TextStyleTableRecord ||
                this is MLeaderStyle ? AnnotativeStates.False : AnnotativeStates.NotApplicable;
        }

        public AnnotativeStates Annotative
        {
            get => _annotative;
            set
            {
                if (_annotative == AnnotativeStates.NotApplicable) throw new Teigha.Runtime.Exception(ErrorStatus.NotApplicable);
                _annotative = value;
            }
        }

        internal void Attach(Database database, ObjectId id, ObjectId owner) { _database = database; _id = id; _owner = owner; WriteEnabled = true; }

        internal void Detach() { _database = null; _id = ObjectId.Null; _owner = ObjectId.Null; }

        internal void SetOwner(ObjectId owner) => _owner = owner;

        public void UpgradeOpen()
        {
            if (_database == null) return;
            _database.TransactionManager.BeginWrite(this);
        }

        protected void AssertWrite()
        {
            if (!IsWriteEnabled) throw new Teigha.Runtime.Exception(ErrorStatus.NotOpenForWrite);
        }

        public virtual void Erase()
        {
            AssertWrite();
            _erased = true;
        }

        public void CreateExtensionDictionary()
        {
            if (!ExtensionDictionary.IsNull) return;
            AssertWrite();
            ExtensionDictionary = _database.AddInternal(new DBDictionary(), _id);
        }

        /// <summary>
        /// All applications' groups, each led by its 1001 name; null when there are none.
        /// </summary>
        public ResultBuffer XData
        {
            get
            {
                if (_xdata.Count == 0) return null;
                var buffer = new ResultBuffer();
                foreach (var app in _xdata)
                {
                    buffer.Add(new TypedValue(1001, app.Key));
                    foreach (var value in app.Value) buffer.Add(value);
                }
                return buffer;
            }
            set
            {
                AssertWrite();
                // Each application named replaces its own data; a name with no data removes it.
                string app = null;
                var groups = new Dictionary<string, List<TypedValue>>();
                foreach (var item in value?.AsArray() ?? Array.Empty<TypedValue>())
                {
                    if (item.TypeCode == 1001) groups[app = (string)item.Value] = new List<TypedValue>();
                    else if (app == null) throw new Teigha.Runtime.Exception(ErrorStatus.InvalidInput, "XData must start with 1001");
                    else groups[app].Add(item);
                }
                foreach (var group in groups)
                    if (group.Value.Count == 0) _xdata.Remove(group.Key);
                    else _xdata[group.Key] = group.Value;
            }
        }

        public ResultBuffer GetXDataForApplication(string application)
        {
            var app = _xdata.Keys.FirstOrDefault(k => string.Equals(k, application, StringComparison.OrdinalIgnoreCase));
            if (app == null) return null;
            var buffer = new ResultBuffer(new TypedValue(1001, app));
            foreach (var value in _xdata[app]) buffer.Add(value);
            return buffer;
        }

        /// <summary>
        /// World points (1011) move with the entity; displacements (1012) and directions (1013)
        /// turn and scale with it.
        /// </summary>
        protected void TransformXData(Matrix3d m)
        {
            foreach (var values in _xdata.Values)
                for (int i = 0; i < values.Count; i++)
                {
                    var v = values[i];
                    if (v.TypeCode == 1011 && v.Value is Point3d p) values[i] = new TypedValue(1011, p.TransformBy(m));
                    else if (v.TypeCode == 1012 && v.Value is Point3d d) values[i] = new TypedValue(1012, Point3d.Origin + (d - Point3d.Origin).TransformBy(m));
                    else if (v.TypeCode == 1013 && v.Value is Point3d n) values[i] = new TypedValue(1013, Point3d.Origin + (n - Point3d.Origin).TransformBy(m).GetNormal());
                }
        }

        /// <summary>
        /// Annotation scales live in the extension dictionary, as CAD programs keep them:
        /// AcDbContextDataManager / ACDB_ANNOTATIONSCALES / one entry per scale.
        /// </summary>
        public bool HasContext(ObjectContext context)
        {
            var scales = Scales(false);
            return scales != null && scales.Entries.ContainsKey(context.Name);
        }

        public void AddContext(ObjectContext context)
        {
            AssertWrite();
            var scales = Scales(true);
            if (!scales.Entries.ContainsKey(context.Name))
                scales.Entries[context.Name] = _database.AddInternal(new Xrecord { Data = new ResultBuffer(new TypedValue(300, context.Name)) }, scales.ObjectId);
        }

        private DBDictionary Scales(bool create)
        {
            if (ExtensionDictionary.IsNull) { if (!create) return null; CreateExtensionDictionary(); }
            var extension = (DBDictionary)ExtensionDictionary.Target;
            var manager = extension.Child("AcDbContextDataManager", create);
            return manager?.Child("ACDB_ANNOTATIONSCALES", create);
        }

        /// <summary>
        /// A copy that belongs to no database.
        /// </summary>
        public virtual object Clone()
        {
            var copy = (DBObject)StateCopy.Copy(this);
            copy.Detach();
            copy.ExtensionDictionary = ObjectId.Null;
            copy._erased = false;
            return copy;
        }

        /// <summary>
        /// Points object ids held by this object at their copies after a deep clone.
        /// </summary>
        internal virtual void TranslateReferences(Func<ObjectId, ObjectId> map) { }
    }

    public sealed class Xrecord : DBObject
    {
        private List<TypedValue> _data = new List<TypedValue>();
        public ResultBuffer Data
        {
            get => new ResultBuffer(_data.ToArray());
            set { AssertWrite(); _data = value == null ? new List<TypedValue>() : value.AsArray().ToList(); }
        }
        public bool XlateReferences { get; set; }

        internal override void TranslateReferences(Func<ObjectId, ObjectId> map)
        {
            if (!XlateReferences) return;
            for (int i = 0; i < _data.Count; i++)
                if (_data[i].Value is ObjectId id) _data[i] = new TypedValue(_data[i].TypeCode, map(id));
        }
    }

    public struct DBDictionaryEntry
    {
        internal DBDictionaryEntry(string key, ObjectId value) { Key = key; Value = value; }
        public string Key { get; }
        public ObjectId Value { get; }
    }

    public sealed class DbDictionaryEnumerator : ListEnumerator<DBDictionaryEntry>
    {
        internal DbDictionaryEnumerator(List<DBDictionaryEntry> items) : base(items) { }
    }

    public sealed class DBDictionary : DBObject, IEnumerable
    {
        /// <summary>
        /// Keys compare without case, as in CAD dictionaries.
        /// </summary>
        internal Dictionary<string, ObjectId> Entries = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);

        public int Count => LiveEntries().Count();
        public bool Contains(string key) => Entries.TryGetValue(key, out var id) && !id.IsErased;

        public ObjectId GetAt(string key) => Contains(key) ? Entries[key] : throw new Teigha.Runtime.Exception(ErrorStatus.KeyNotFound, key);

        public ObjectId SetAt(string key, DBObject value)
        {
            AssertWrite();
            var id = value.ObjectId.IsNull ? Database.AddInternal(value, ObjectId) : value.ObjectId;
            value.SetOwner(ObjectId);
            Entries[key] = id;
            return id;
        }

        public ObjectId Remove(string key)
        {
            AssertWrite();
            var id = GetAt(key);
            Entries.Remove(key);
            return id;
        }

        internal DBDictionary Child(string key, bool create)
        {
            if (Contains(key)) return (DBDictionary)Entries[key].Target;
            if (!create) return null;
            var child = new DBDictionary();
            Entries[key] = Database.AddInternal(child, ObjectId);
            return child;
        }

        private IEnumerable<KeyValuePair<string, ObjectId>> LiveEntries() => Entries.Where(e => !e.Value.IsErased);

        public DbDictionaryEnumerator GetEnumerator() => new DbDictionaryEnumerator(LiveEntries().Select(e => new DBDictionaryEntry(e.Key, e.Value)).ToList());
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        internal override void TranslateReferences(Func<ObjectId, ObjectId> map)
        {
            foreach (var key in Entries.Keys.ToList()) Entries[key] = map(Entries[key]);
        }
    }

    public sealed class SymbolTableEnumerator : ListEnumerator<ObjectId>
    {
        internal SymbolTableEnumerator(List<ObjectId> items) : base(items) { }
    }

    public abstract class SymbolTable : DBObject, IEnumerable
    {
        internal List<ObjectId> Records = new List<ObjectId>();

        private ObjectId Find(string name) => Records.FirstOrDefault(id => !id.IsErased &&
            string.Equals(((SymbolTableRecord)id.Target).Name, name, StringComparison.OrdinalIgnoreCase));

        public bool Has(string name) => !Find(name).IsNull;

        public ObjectId this[string name] => Has(name) ? Find(name) : throw new Teigha.Runtime.Exception(ErrorStatus.KeyNotFound, name);

        public ObjectId Add(SymbolTableRecord record)
        {
            AssertWrite();
            if (string.IsNullOrEmpty(record.Name) || Has(record.Name)) throw new Teigha.Runtime.Exception(ErrorStatus.DuplicateKey, record.Name);
            var id = Database.AddInternal(record, ObjectId);
            Records.Add(id);
            return id;
        }

        public SymbolTableEnumerator GetEnumerator() => new SymbolTableEnumerator(Records.Where(id => !id.IsErased).ToList());
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class SymbolTableRecord : DBObject
    {
        private string _name;
        public string Name
        {
            get => _name;
            set
            {
                if (Database != null) AssertWrite();
                _name = value;
            }
        }
        /// <summary>
        /// Records of an attached external reference carry its name and a bar.
        /// </summary>
        public bool IsDependent => _name != null && _name.Contains('|');
    }

    public sealed class BlockTable : SymbolTable { }
    public sealed class LayerTable : SymbolTable { }
    public sealed class TextStyleTable : SymbolTable { }
    public sealed class DimStyleTable : SymbolTable { }
    public sealed class RegAppTable : SymbolTable { }

    public sealed class LayerTableRecord : SymbolTableRecord
    {
        public bool IsLocked { get; set; }
        public bool IsOff { get; set; }
    }

    public sealed class TextStyleTableRecord : SymbolTableRecord
    {
        public double TextSize { get; set; }
    }

    public sealed class RegAppTableRecord : SymbolTableRecord { }

    public sealed class DimStyleTableRecord : SymbolTableRecord
    {
        public ObjectId Dimtxsty { get; set; }
        public double Dimasz { get; set; } = 2.5;
        public double Dimgap { get; set; } = 0.625;
        public double Dimlfac { get; set; } = 1;
        public double Dimscale { get; set; } = 1;
        public double Dimtxt { get; set; } = 2.5;
        public int Dimdec { get; set; } = 2;
    }

    public sealed class MLeaderStyle : DBObject
    {
        public string Name { get; set; }
        public ObjectId TextStyleId { get; set; }
    }

    public enum UnitsValue { Undefined = 0, Inches = 1, Feet = 2, Millimeters = 4, Centimeters = 5, Meters = 6 }

    public enum BlockScaling { Any = 0, Uniform = 1 }

    public sealed class BlockTableRecordEnumerator : ListEnumerator<ObjectId>
    {
        internal BlockTableRecordEnumerator(List<ObjectId> items) : base(items) { }
    }

    public sealed class BlockTableRecord : SymbolTableRecord, IEnumerable
    {
        public const string ModelSpace = "*Model_Space";
        public const string PaperSpace = "*Paper_Space";

        internal List<ObjectId> EntityIds = new List<ObjectId>();

        public Point3d Origin { get; set; }
        public UnitsValue Units { get; set; }
        public BlockScaling BlockScaling { get; set; }
        public bool Explodable { get; set; } = true;
        public bool IsLayout { get; internal set; }
        /// <summary>
        /// Always false in this stub; the real property is true for a dynamic block definition.
        /// </summary>
        public bool IsDynamicBlock => false;
        public bool IsFromExternalReference { get; set; }

        public ObjectId AppendEntity(Entity entity)
        {
            AssertWrite();
            var id = Database.AddInternal(entity, ObjectId);
            EntityIds.Add(id);
            return id;
        }

        /// <summary>
        /// Both arguments are ignored here. Every live, owned reference that names this block is
        /// returned. The real method with directOnly false also returns references that reach this
        /// block through other blocks.
        /// </summary>
        public ObjectIdCollection GetBlockReferenceIds(bool directOnly, bool forceValidity)
        {
            var ids = new ObjectIdCollection();
            foreach (var o in Database.Objects.ToList())
                if (o is BlockReference reference && !reference.IsErased && reference.BlockTableRecord == ObjectId && !reference.OwnerId.IsNull)
                    ids.Add(reference.ObjectId);
            return ids;
        }

        public BlockTableRecordEnumerator GetEnumerator() => new BlockTableRecordEnumerator(EntityIds.Where(id => !id.IsErased).ToList());
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        internal override void TranslateReferences(Func<ObjectId, ObjectId> map)
        {
            for (int i = 0; i < EntityIds.Count; i++) EntityIds[i] = map(EntityIds[i]);
        }
    }
}
