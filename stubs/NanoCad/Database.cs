// Stand-in for nanoCAD's managed API (Teigha.DatabaseServices), not the real library: an in-memory
// drawing database with symbol tables, dictionaries, handles and transactions that roll back.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Teigha.Runtime;

namespace Teigha.DatabaseServices
{
    public enum OpenMode { ForRead = 0, ForWrite = 1, ForNotify = 2 }

    public enum DuplicateRecordCloning { NotApplicable = 0, Ignore = 1, Replace = 2, MangleName = 3 }

    public struct Handle
    {
        public Handle(long value) { Value = value; }
        public long Value { get; }
        public override string ToString() => Value.ToString("X");
    }

    public struct ObjectId : IEquatable<ObjectId>
    {
        private readonly Database _database;
        private readonly long _handle;

        internal ObjectId(Database database, long handle) { _database = database; _handle = handle; }

        public static ObjectId Null => default;
        public bool IsNull => _database == null;
        public Database Database => _database;
        public Handle Handle => new Handle(_handle);
        public bool IsValid => !IsNull && _database.Find(_handle) != null;
        public bool IsErased => IsValid && _database.Find(_handle).IsErased;
        public RXClass ObjectClass => IsValid ? _database.Find(_handle).GetRXClass() : null;

        public DBObject GetObject(OpenMode mode) => _database.TransactionManager.Open(this, mode, false);

        internal DBObject Target => IsNull ? null : _database.Find(_handle);

        public static bool operator ==(ObjectId a, ObjectId b) => a.Equals(b);
        public static bool operator !=(ObjectId a, ObjectId b) => !a.Equals(b);
        public bool Equals(ObjectId other) => _database == other._database && _handle == other._handle;
        public override bool Equals(object obj) => obj is ObjectId id && Equals(id);
        public override int GetHashCode() => _handle.GetHashCode();
        public override string ToString() => IsNull ? "(0)" : "(" + _handle + ")";
    }

    public sealed class ObjectIdCollection : IEnumerable<ObjectId>
    {
        private readonly List<ObjectId> _ids = new List<ObjectId>();
        public ObjectIdCollection() { }
        public ObjectIdCollection(ObjectId[] ids) { _ids.AddRange(ids); }
        public int Count => _ids.Count;
        public ObjectId this[int index] => _ids[index];
        public void Add(ObjectId id) => _ids.Add(id);
        public bool Contains(ObjectId id) => _ids.Contains(id);
        public IEnumerator<ObjectId> GetEnumerator() => _ids.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class DBObjectCollection : DisposableWrapper, IEnumerable
    {
        private readonly List<DBObject> _items = new List<DBObject>();
        public int Count => _items.Count;
        public DBObject this[int index] => _items[index];
        public void Add(DBObject item) => _items.Add(item);
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public sealed class IdPair
    {
        internal IdPair(ObjectId key, ObjectId value, bool cloned) { Key = key; Value = value; IsCloned = cloned; }
        public ObjectId Key { get; }
        public ObjectId Value { get; }
        public bool IsCloned { get; }
    }

    public sealed class IdMapping : DisposableWrapper, IEnumerable
    {
        private readonly Dictionary<ObjectId, IdPair> _pairs = new Dictionary<ObjectId, IdPair>();
        public IdPair this[ObjectId key] => _pairs.TryGetValue(key, out var pair) ? pair : throw new Teigha.Runtime.Exception(ErrorStatus.KeyNotFound);
        internal void Add(IdPair pair) => _pairs[pair.Key] = pair;
        internal bool TryGet(ObjectId key, out IdPair pair) => _pairs.TryGetValue(key, out pair);
        public IEnumerator GetEnumerator() => _pairs.Values.ToList().GetEnumerator();
    }

    public class ObjectContext : RXObject
    {
        public string Name { get; set; }
    }

    public sealed class AnnotationScale : ObjectContext
    {
        public double PaperUnits { get; set; } = 1;
        public double DrawingUnits { get; set; } = 1;
        public double Scale => PaperUnits / DrawingUnits;
    }

    public sealed class Database : DisposableWrapper
    {
        private readonly Dictionary<long, DBObject> _objects = new Dictionary<long, DBObject>();
        private long _nextHandle = 1;

        /// <summary>
        /// A new drawing: model and paper space, layer 0, text style Standard, dimension style
        /// ISO-25, application ACAD, and the named-objects dictionary with the multileader-style
        /// and table-style dictionaries.
        /// </summary>
        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            // The noDocument argument is ignored in this stub.
            TransactionManager = new TransactionManager(this);
            NamedObjectsDictionaryId = AddInternal(new DBDictionary(), ObjectId.Null);
            BlockTableId = AddInternal(new BlockTable(), ObjectId.Null);
            LayerTableId = AddInternal(new LayerTable(), ObjectId.Null);
            TextStyleTableId = AddInternal(new TextStyleTable(), ObjectId.Null);
            DimStyleTableId = AddInternal(new DimStyleTable(), ObjectId.Null);
            RegAppTableId = AddInternal(new RegAppTable(), ObjectId.Null);
            var named = (DBDictionary)Find(NamedObjectsDictionaryId.Handle.Value);
            MLeaderStyleDictionaryId = AddInternal(new DBDictionary(), NamedObjectsDictionaryId);
            named.Entries["ACAD_MLEADERSTYLE"] = MLeaderStyleDictionaryId;
            TableStyleDictionaryId = AddInternal(new DBDictionary(), NamedObjectsDictionaryId);
            named.Entries["ACAD_TABLESTYLE"] = TableStyleDictionaryId;
            if (!buildDefaultDrawing) return;
            // This default drawing holds only the tables, records and dictionaries set up here,
            // unlike the library's default database, which also has a linetype table, layouts and
            // more records.
            ModelSpaceId = AddRecord(BlockTableId, new BlockTableRecord { Name = BlockTableRecord.ModelSpace, IsLayout = true });
            AddRecord(BlockTableId, new BlockTableRecord { Name = BlockTableRecord.PaperSpace, IsLayout = true });
            Clayer = AddRecord(LayerTableId, new LayerTableRecord { Name = "0" });
            Textstyle = AddRecord(TextStyleTableId, new TextStyleTableRecord { Name = "Standard" });
            Dimstyle = AddRecord(DimStyleTableId, new DimStyleTableRecord { Name = "ISO-25", Dimtxsty = Textstyle });
            AddRecord(RegAppTableId, new RegAppTableRecord { Name = "ACAD" });
            var style = new MLeaderStyle { Name = "Standard", TextStyleId = Textstyle };
            MLeaderstyle = AddInternal(style, MLeaderStyleDictionaryId);
            ((DBDictionary)Find(MLeaderStyleDictionaryId.Handle.Value)).Entries["Standard"] = MLeaderstyle;
            var tableStyle = AddInternal(new TableStyle { Name = "Standard" }, TableStyleDictionaryId);
            ((DBDictionary)Find(TableStyleDictionaryId.Handle.Value)).Entries["Standard"] = tableStyle;
            CurrentSpaceId = ModelSpaceId;
        }

        public TransactionManager TransactionManager { get; }
        public ObjectId BlockTableId { get; }
        public ObjectId LayerTableId { get; }
        public ObjectId TextStyleTableId { get; }
        public ObjectId DimStyleTableId { get; }
        public ObjectId RegAppTableId { get; }
        public ObjectId NamedObjectsDictionaryId { get; }
        public ObjectId MLeaderStyleDictionaryId { get; }
        public ObjectId TableStyleDictionaryId { get; }
        public ObjectId ModelSpaceId { get; }
        public ObjectId CurrentSpaceId { get; set; }
        public ObjectId Clayer { get; set; }
        public ObjectId Textstyle { get; set; }
        public ObjectId Dimstyle { get; set; }
        public ObjectId MLeaderstyle { get; set; }
        public AnnotationScale Cannoscale { get; set; } = new AnnotationScale { Name = "1:1" };
        public double Textsize { get; set; } = 2.5;
        public double Pdsize { get; set; }
        public int Pdmode { get; set; }
        public bool UndoRecording { get; set; } = true;

        internal DBObject Find(long handle) => _objects.TryGetValue(handle, out var o) ? o : null;

        internal IEnumerable<DBObject> Objects => _objects.Values;

        /// <summary>
        /// Gives the object a handle in this database, with the owner given.
        /// </summary>
        internal ObjectId AddInternal(DBObject o, ObjectId owner)
        {
            var id = new ObjectId(this, _nextHandle++);
            _objects.Add(id.Handle.Value, o);
            o.Attach(this, id, owner);
            TransactionManager.TopTransaction?.Created.Add(o);
            return id;
        }

        internal void Remove(DBObject o) => _objects.Remove(o.ObjectId.Handle.Value);

        private ObjectId AddRecord(ObjectId tableId, SymbolTableRecord record)
        {
            var table = (SymbolTable)Find(tableId.Handle.Value);
            var id = AddInternal(record, tableId);
            table.Records.Add(id);
            return id;
        }

        /// <summary>
        /// Copies the objects (with what they own and the block definitions they reference) into
        /// the owner in this or another database; records whose names the target already has are
        /// kept and mapped to, with Ignore.
        /// </summary>
        public void WblockCloneObjects(ObjectIdCollection ids, ObjectId ownerId, IdMapping mapping, DuplicateRecordCloning cloning, bool deferTranslation)
        {
            // deferTranslation is ignored in this stub: references in the copies are always
            // translated before the method returns, unlike the library, which leaves translation
            // for later when it is true.
            var target = ownerId.Database;
            foreach (var id in ids) CloneInto(id.Target, ownerId, target, mapping, cloning);
            // References inside the copies point at the copies.
            foreach (IdPair pair in mapping)
                if (pair.IsCloned) pair.Value.Target.TranslateReferences(id => mapping.TryGet(id, out var p) ? p.Value : (id.Database == target ? id : ObjectId.Null));
        }

        private ObjectId CloneInto(DBObject source, ObjectId ownerId, Database target, IdMapping mapping, DuplicateRecordCloning cloning)
        {
            if (mapping.TryGet(source.ObjectId, out var done)) return done.Value;
            var owner = ownerId.Target;
            // In this stub only Replace makes a second copy of a record whose name the target
            // table already has, and the old record stays in the table. MangleName and the other
            // choices map to the existing record as Ignore does, unlike the library, where
            // MangleName adds the copy under a changed name.
            if (source is SymbolTableRecord record && owner is SymbolTable table && table.Has(record.Name) && cloning != DuplicateRecordCloning.Replace)
            {
                mapping.Add(new IdPair(source.ObjectId, table[record.Name], false));
                return table[record.Name];
            }
            var copy = (DBObject)source.Clone();
            var copyId = target.AddInternal(copy, ownerId);
            mapping.Add(new IdPair(source.ObjectId, copyId, true));
            if (owner is SymbolTable symbols) symbols.Records.Add(copyId);
            else if (owner is BlockTableRecord block) block.EntityIds.Add(copyId);
            if (source is BlockTableRecord definition)
            {
                ((BlockTableRecord)copy).EntityIds.Clear();
                foreach (var entityId in definition.EntityIds.ToArray())
                    if (!entityId.Target.IsErased) CloneInto(entityId.Target, copyId, target, mapping, cloning);
            }
            if (source is BlockReference reference)
            {
                var definitionId = reference.BlockTableRecord;
                if (definitionId.Database != target)
                    CloneInto(definitionId.Target, target.BlockTableId, target, mapping, cloning);
                var attributes = ((BlockReference)copy).AttributeIds;
                attributes.Clear();
                foreach (var attributeId in reference.AttributeIds)
                    attributes.Add(CloneInto(attributeId.Target, copyId, target, mapping, cloning));
            }
            if (!source.ExtensionDictionary.IsNull)
                copy.ExtensionDictionary = CloneInto(source.ExtensionDictionary.Target, copyId, target, mapping, cloning);
            if (source is DBDictionary dictionary)
            {
                var entries = ((DBDictionary)copy).Entries;
                foreach (var entry in dictionary.Entries.ToArray())
                    entries[entry.Key] = CloneInto(entry.Value.Target, copyId, target, mapping, cloning);
            }
            return copyId;
        }
    }

    /// <summary>
    /// Transactions nest. An object opened for write keeps a copy of its state in the outermost
    /// open transaction that has none yet; Abort, or Dispose without Commit, puts that state back
    /// and removes objects created inside.
    /// </summary>
    public class Transaction : DisposableWrapper
    {
        private readonly TransactionManager _manager;
        internal readonly Dictionary<DBObject, DBObject> Saved = new Dictionary<DBObject, DBObject>();
        internal readonly List<DBObject> Created = new List<DBObject>();
        private bool _ended;

        internal Transaction(TransactionManager manager) { _manager = manager; }

        public DBObject GetObject(ObjectId id, OpenMode mode) => _manager.Open(id, mode, false);

        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased) => _manager.Open(id, mode, openErased);

        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
            // In this stub, passing false does nothing, unlike the library, where false takes the
            // object back out of the transaction. An object added to the database inside a
            // transaction is already tracked for rollback when it gets its handle, so true here
            // only sets WriteEnabled.
            if (!add) return;
            obj.WriteEnabled = true;
        }

        public void Commit()
        {
            if (_ended) return;
            _ended = true;
            var parent = _manager.Pop(this);
            if (parent != null)
            {
                foreach (var saved in Saved) if (!parent.Saved.ContainsKey(saved.Key)) parent.Saved.Add(saved.Key, saved.Value);
                parent.Created.AddRange(Created);
            }
            else
            {
                foreach (var o in Saved.Keys.Concat(Created)) o.WriteEnabled = false;
            }
        }

        public void Abort()
        {
            if (_ended) return;
            _ended = true;
            _manager.Pop(this);
            foreach (var saved in Saved) StateCopy.Restore(saved.Key, saved.Value);
            foreach (var o in Created)
            {
                o.Database?.Remove(o);
                o.Detach();
            }
            foreach (var o in Saved.Keys.Concat(Created)) o.WriteEnabled = false;
        }

        protected override void DeleteUnmanagedObject() => Abort();
    }

    public sealed class OpenCloseTransaction : Transaction
    {
        internal OpenCloseTransaction(TransactionManager manager) : base(manager) { }
    }

    public sealed class TransactionManager
    {
        private readonly Database _database;
        private readonly List<Transaction> _stack = new List<Transaction>();

        internal TransactionManager(Database database) { _database = database; }

        public Transaction TopTransaction => _stack.Count == 0 ? null : _stack[_stack.Count - 1];

        public Transaction StartTransaction() => Push(new Transaction(this));

        public OpenCloseTransaction StartOpenCloseTransaction() => (OpenCloseTransaction)Push(new OpenCloseTransaction(this));

        /// <summary>
        /// This stub's method does nothing, unlike the library, which queues a graphics update of
        /// the objects changed in the transaction.
        /// </summary>
        public void QueueForGraphicsFlush() { }

        private Transaction Push(Transaction transaction)
        {
            _stack.Add(transaction);
            return transaction;
        }

        internal Transaction Pop(Transaction transaction)
        {
            // Ending an outer transaction ends the ones inside it too.
            int index = _stack.IndexOf(transaction);
            if (index < 0) return null;
            _stack.RemoveRange(index, _stack.Count - index);
            return TopTransaction;
        }

        internal DBObject Open(ObjectId id, OpenMode mode, bool openErased)
        {
            if (id.IsNull) throw new Teigha.Runtime.Exception(ErrorStatus.NullObjectId);
            var o = id.Target ?? throw new Teigha.Runtime.Exception(ErrorStatus.InvalidInput);
            if (o.IsErased && !openErased) throw new Teigha.Runtime.Exception(ErrorStatus.WasErased);
            if (mode == OpenMode.ForWrite) BeginWrite(o);
            return o;
        }

        internal void BeginWrite(DBObject o)
        {
            var outer = _stack.FirstOrDefault(t => t.Saved.ContainsKey(o) || t.Created.Contains(o));
            if (outer == null && _stack.Count > 0) _stack[_stack.Count - 1].Saved[o] = StateCopy.Snapshot(o);
            o.WriteEnabled = true;
        }
    }

    /// <summary>
    /// Copies of an object's fields, deep for lists, dictionaries and owned sub-objects, so a
    /// rolled-back object gets its old state in place.
    /// </summary>
    internal static class StateCopy
    {
        internal static DBObject Snapshot(DBObject o) => (DBObject)Copy(o);

        internal static object Copy(object value)
        {
            switch (value)
            {
                case null: return null;
                case string _: return value;
                case Database _: return value;
                case Array array: return array.Clone();
                case IList list when value.GetType().IsGenericType:
                    var newList = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var item in list) newList.Add(Copy(item));
                    return newList;
                case IDictionary dictionary when value.GetType().IsGenericType:
                    var newDictionary = (IDictionary)Activator.CreateInstance(value.GetType());
                    foreach (DictionaryEntry entry in dictionary) newDictionary.Add(entry.Key, Copy(entry.Value));
                    return newDictionary;
                case IOwnedState _:
                    var copy = Clone(value);
                    foreach (var field in Fields(value.GetType())) field.SetValue(copy, Copy(field.GetValue(value)));
                    return copy;
                default: return value;
            }
        }

        internal static void Restore(object target, object saved)
        {
            foreach (var field in Fields(target.GetType())) field.SetValue(target, Copy(field.GetValue(saved)));
        }

        private static readonly MethodInfo MemberwiseCloneMethod = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        private static object Clone(object value) => MemberwiseCloneMethod.Invoke(value, null);

        private static IEnumerable<FieldInfo> Fields(Type type)
        {
            for (; type != null && type != typeof(object); type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    yield return field;
        }
    }

    /// <summary>
    /// State that is copied whole with its owner.
    /// </summary>
    internal interface IOwnedState
    {
    }
}
