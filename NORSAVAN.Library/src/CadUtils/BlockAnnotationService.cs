/*
 * Keeps two kinds of block-definition state in a drawing. ArrowDefinitionService.Ensure makes a
 * renamed copy of an arrow block definition. It clones the definition, with the definitions it
 * pulls along, into a scratch database, renames them there and clones the result back.
 * BlockAnnotationService.Set walks the requested block definitions and skips those whose cached
 * state already matches. For the rest, it re-synchronizes attributes on every live reference
 * inside one transaction. A per-name cache of handle, annotative flag and arrow type lives in an
 * Xrecord under the named objects dictionary; here only ReadCache and WriteCache touch it, and
 * RecordOrdinaryDefinitions lets a caller update it inside its own transaction.
 */
using Teigha.DatabaseServices;
using Teigha.Geometry;
using NORSAVAN.Library.Nano25.Adapters;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace NORSAVAN.Library.CadUtils
{
    static class ArrowDefinitionService
    {
        /// <summary>
        /// Returns "OK" when targetName already exists or after the copy is added, and
        /// "MissingSourceDefinition" when neither spelling of the source is in the table; a source
        /// that is a layout or comes from an external reference throws instead.
        /// </summary>
        internal static string Ensure(Database database, string targetName)
        {
            var source = DeviationBlockNames.LegacyArrowSource(targetName);
            // Captured in the read transaction and used as the root of the first clone.
            ObjectId definitionId;
            // Read-only lookup; the transaction is disposed without commit because nothing is
            // changed in it.
            using (var tr = database.TransactionManager.StartTransaction())
            {
                var table = (BlockTable)tr.GetObject(database.BlockTableId, OpenMode.ForRead);
                if (table.Has(targetName)) return "OK";
                // Fallback spelling: if source "X" is missing and targetName has no leading
                // underscore, "_X_" is tried instead.
                if (!table.Has(source) && !targetName.StartsWith("_", StringComparison.Ordinal)) source = "_" + source + "_";
                if (!table.Has(source)) return "MissingSourceDefinition";
                definitionId = table[source];
                var definition = (BlockTableRecord)tr.GetObject(definitionId, OpenMode.ForRead);
                if (definition.IsLayout || definition.IsFromExternalReference)
                    throw new ArgumentException("UnsupportedSourceDefinition");
            }

            // Renaming happens in a new empty database (default tables, no document), so the
            // source definition in the drawing keeps its name and only the copy is renamed.
            using (var scratch = new Database(true, true))
            using (var mapping = new IdMapping())
            {
                // Clones the source definition and what it depends on into the scratch block
                // table; mapping then pairs each original ObjectId with its scratch copy.
                database.WblockCloneObjects(new ObjectIdCollection(new[] { definitionId }), scratch.BlockTableId, mapping, DuplicateRecordCloning.Ignore, false);
                // Scratch id of the root copy; renaming below does not change this id, so it still
                // names the copy when cloning back.
                var sourceDefinition = mapping[definitionId].Value;
                using (var tr = scratch.TransactionManager.StartTransaction())
                {
                    var table = (BlockTable)tr.GetObject(scratch.BlockTableId, OpenMode.ForRead);
                    foreach (IdPair pair in mapping)
                    {
                        // Only block definitions that were actually cloned and are not layouts are
                        // renamed; other mapped objects are left as they are.
                        if (!pair.IsCloned || !(tr.GetObject(pair.Value, OpenMode.ForRead) is BlockTableRecord definition) || definition.IsLayout) continue;
                        // The root copy takes targetName; each dependent definition gets the name
                        // ArrowTarget derives from its own, and a null result leaves it under its
                        // old name.
                        var target = pair.Key == definitionId ? targetName : DeviationBlockNames.ArrowTarget(definition.Name);
                        if (target == null) continue;
                        // The clash check runs against the scratch table, which holds only the
                        // cloned records and the default ones.
                        if (table.Has(target)) throw new ArgumentException("ConflictingArrowDependency");
                        definition.UpgradeOpen();
                        definition.Name = target;
                    }
                    // Committing fixes the new names in scratch before they are cloned back.
                    tr.Commit();
                }
                using (var tr = database.TransactionManager.StartTransaction())
                using (var clone = new IdMapping())
                {
                    // Copies the renamed root, with its renamed dependents, into the drawing;
                    // Ignore keeps any record already there under the same name instead of
                    // overwriting it.
                    scratch.WblockCloneObjects(new ObjectIdCollection(new[] { sourceDefinition }), database.BlockTableId, clone, DuplicateRecordCloning.Ignore, false);
                    tr.Commit();
                }
            }

            return "OK";
        }
    }
    /// <summary>
    /// Attribute synchronization for blocks accepted by DeviationBlockNames.IsVariant, with an
    /// Xrecord cache that lets repeated calls skip definitions that have not changed.
    /// </summary>
    public static class BlockAnnotationService
    {
        /// <summary>
        /// Cached per block name: the definition handle as a string, the annotative flag last
        /// applied, and the arrow type, where -1 means none recorded.
        /// </summary>
        private sealed class SyncState
        {
            public string Handle = string.Empty;
            public bool Annotative;
            public int ArrowType = -1;
        }
        /// <summary>
        /// One definition queued by Set's first pass, with its live references collected up front
        /// so the progress total is known before any change.
        /// </summary>
        private sealed class SyncWork
        {
            public readonly string Name;
            public readonly BlockTableRecord Definition;
            public readonly bool ModeChanged;
            public readonly int ArrowType;
            public readonly List<ObjectId> References;

            public SyncWork(string name, BlockTableRecord definition, bool modeChanged, int arrowType, List<ObjectId> references)
            {
                Name = name;
                Definition = definition;
                ModeChanged = modeChanged;
                ArrowType = arrowType;
                References = references;
            }
        }
        /// <summary>
        /// Stored as the first value of the Xrecord; ReadCache discards a cache written under any
        /// other number.
        /// </summary>
        private const int SyncVersion = 2;
        /// <summary>
        /// Key of the entry in the named objects dictionary; CacheRecord is the Xrecord key inside
        /// it.
        /// </summary>
        private const string CacheDictionary = "NorsaVan_AttributeSync";
        private const string CacheRecord = "Definitions";

        [DllImport("kernel32.dll", EntryPoint = "GetModuleHandleW", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern IntPtr GetModuleHandle(string moduleName);

        [DllImport("kernel32.dll", EntryPoint = "GetProcAddress", CharSet = CharSet.Ansi, ExactSpelling = true)]
        private static extern IntPtr GetProcAddress(IntPtr module, string exportName);

        /// <summary>
        /// Passes -1, so the arrow type already cached is kept.
        /// </summary>
        public static void Set(Database database, IEnumerable<string> names, bool annotative)
        {
            Set(database, names, annotative, -1);
        }

        /// <summary>
        /// Works in two passes in one transaction. The first validates every name and queues only
        /// definitions whose state differs from the cache; the second synchronizes attributes on
        /// their references. An exception in either pass leaves the drawing and cache unchanged,
        /// because nothing is committed.
        /// </summary>
        public static void Set(Database database, IEnumerable<string> names, bool annotative, int arrowType)
        {
            // Only -1, 0 and 1 are accepted, the same range ReadCache allows for stored arrows.
            if (arrowType < -1 || arrowType > 1) throw new ArgumentException("InvalidArrowType");
            annotative = false;
            var mode = annotative ? AnnotativeStates.True : AnnotativeStates.False;
            using (var progress = new DelayedBlockProgress("Обновление подписей", 0))
            using (var tr = database.TransactionManager.StartTransaction())
            {
                var table = (BlockTable)tr.GetObject(database.BlockTableId, OpenMode.ForRead);
                var cache = ReadCache(database, tr);
                // Names resolving to the same definition id are processed once.
                var processed = new HashSet<ObjectId>();
                var work = new List<SyncWork>();
                long total = 0;
                foreach (var name in names)
                {
                    if (!DeviationBlockNames.IsVariant(name)) throw new ArgumentException("UnsupportedBlock:" + name);
                    if (string.IsNullOrWhiteSpace(name) || !table.Has(name)) throw new ArgumentException("UnknownBlock:" + name);
                    var id = table[name];
                    if (!processed.Add(id)) continue;
                    var definition = (BlockTableRecord)tr.GetObject(id, OpenMode.ForRead);
                    if (definition.IsLayout || definition.IsFromExternalReference) throw new ArgumentException("UnsupportedBlock:" + name);
                    if (definition.Annotative == AnnotativeStates.True) throw new ArgumentException("AnnotativeBlocksNotSupportedInNanoCAD");
                    var modeChanged = definition.Annotative != mode;
                    var handle = definition.Handle.ToString();
                    SyncState previous;
                    cache.TryGetValue(name, out previous);
                    // A requested arrow type counts as a change when nothing is cached or the
                    // cached one differs; -1 never does.
                    var arrowChanged = arrowType >= 0 && (previous == null || previous.ArrowType != arrowType);
                    // Skipped only when the mode is unchanged, no arrow change is asked, and the
                    // cache holds the same handle and flag; a definition replaced under a new
                    // handle is processed again.
                    if (!modeChanged && !arrowChanged && previous != null && previous.Handle == handle && previous.Annotative == annotative) continue;
                    var references = new List<ObjectId>();
                    // Erased references are dropped, so neither the progress total nor the sync
                    // loop touches them.
                    foreach (var id2 in definition.GetBlockReferenceIds(true, true))
                        if (!id2.IsErased) references.Add(id2);
                    // Arrow type to record: the request if 0 or 1, else the cached one, else -1;
                    // e.g. arrowType -1 with cached 1 keeps 1. Here it is only stored in the
                    // cache.
                    work.Add(new SyncWork(name, definition, modeChanged, arrowType >= 0 ? arrowType : previous == null ? -1 : previous.ArrowType, references));
                    total += references.Count;
                }

                // Total is the sum of reference counts, so progress advances once per reference.
                progress.SetTotal(total);
                long done = 0;
                foreach (var item in work)
                {
                    var definition = item.Definition;
                    // Attribute definitions are read once per block and applied to each of its
                    // references.
                    var schemas = BlockAttributeSynchronizer.ReadDefinitions(definition, tr);
                    var nominalScales = new Dictionary<ObjectId, Scale3d>();
                    if (item.ModeChanged && !annotative && definition.Annotative == AnnotativeStates.True)
                    {
                        foreach (var id in item.References)
                        {
                            var reference = (BlockReference)tr.GetObject(id, OpenMode.ForRead);
                            nominalScales.Add(id, ReadNominalScale(reference));
                        }
                    }
                    // The definition is opened for write only when its mode actually changes.
                    if (item.ModeChanged)
                    {
                        if (!definition.IsWriteEnabled) definition.UpgradeOpen();
                        definition.Annotative = mode;
                    }
                    foreach (var id in item.References)
                    {
                        var reference = (BlockReference)tr.GetObject(id, OpenMode.ForRead);
                        Scale3d nominalScale;
                        if (nominalScales.TryGetValue(id, out nominalScale))
                        {
                            if (!reference.IsWriteEnabled) reference.UpgradeOpen();
                            reference.ScaleFactors = nominalScale;
                        }
                        if (annotative && !reference.HasContext(database.Cannoscale))
                        {
                            if (!reference.IsWriteEnabled) reference.UpgradeOpen();
                            reference.AddContext(database.Cannoscale);
                        }
                        // Runs for every collected reference, whether or not anything else was
                        // changed on it.
                        BlockAttributeSynchronizer.Synchronize(reference, schemas, database, tr);
                        progress.Report(++done);
                    }
                    // Handle is re-read from the definition, so the next call compares against its
                    // current value.
                    cache[item.Name] = new SyncState { Handle = definition.Handle.ToString(), Annotative = annotative, ArrowType = item.ArrowType };
                }
                // The cache is rewritten only when something was queued; committing then saves the
                // changes and the cache together.
                if (work.Count > 0) WriteCache(database, tr, cache);
                tr.Commit();
            }
        }

        /// <summary>
        /// Marks the named definitions as non-annotative with the given arrow type in the caller's
        /// transaction, which the caller must commit. An annotative definition throws, and the
        /// cache is rewritten even when names is empty.
        /// </summary>
        static internal void RecordOrdinaryDefinitions(Database database, Transaction transaction, IEnumerable<string> names, int arrowType)
        {
            var table = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
            var cache = ReadCache(database, transaction);
            foreach (var name in names)
            {
                var definition = (BlockTableRecord)transaction.GetObject(table[name], OpenMode.ForRead);
                if (definition.Annotative == AnnotativeStates.True)
                    throw new ArgumentException("AnnotationConversionFailed:" + name);
                cache[name] = new SyncState { Handle = definition.Handle.ToString(), Annotative = false, ArrowType = arrowType };
            }
            WriteCache(database, transaction, cache);
        }

        private static Scale3d ReadNominalScale(BlockReference reference)
        {
            return NanoNominalScale.Read(reference);
        }
        /// <summary>
        /// Returns a case-insensitive map of name to state. A missing dictionary or record, a
        /// version other than SyncVersion, or any malformed quad yields an empty map, so a bad
        /// cache makes every definition look unsynced rather than partly synced.
        /// </summary>
        private static Dictionary<string, SyncState> ReadCache(Database database, Transaction transaction)
        {
            var state = new Dictionary<string, SyncState>(StringComparer.OrdinalIgnoreCase);
            var root = (DBDictionary)transaction.GetObject(database.NamedObjectsDictionaryId, OpenMode.ForRead);
            if (!root.Contains(CacheDictionary)) return state;
            var dictionary = (DBDictionary)transaction.GetObject(root.GetAt(CacheDictionary), OpenMode.ForRead);
            if (!dictionary.Contains(CacheRecord)) return state;
            using (var buffer = ((Xrecord)transaction.GetObject(dictionary.GetAt(CacheRecord), OpenMode.ForRead)).Data)
            {
                var values = buffer == null ? null : buffer.AsArray();
                // Layout is one 90 version value followed by quads of name (1), handle (1), flag
                // (70) and arrow (70); e.g. 9 values give (9 - 1) % 4 = 0 and two entries starting
                // at index 1 and 5.
                if (values == null || values.Length < 1 || (values.Length - 1) % 4 != 0 || values[0].TypeCode != 90 || !(values[0].Value is int) || (int)values[0].Value != SyncVersion)
                    return state;
                for (var index = 1; index < values.Length; index += 4)
                {
                    var name = values[index].TypeCode == 1 ? values[index].Value as string : null;
                    var handle = values[index + 1].TypeCode == 1 ? values[index + 1].Value as string : null;
                    if (name == null || handle == null || values[index + 2].TypeCode != 70 || !(values[index + 2].Value is short))
                        return new Dictionary<string, SyncState>(StringComparer.OrdinalIgnoreCase);
                    var flag = (short)values[index + 2].Value;
                    if (values[index + 3].TypeCode != 70 || !(values[index + 3].Value is short)) return new Dictionary<string, SyncState>(StringComparer.OrdinalIgnoreCase);
                    var arrow = (short)values[index + 3].Value;
                    // Flag must be 0 or 1, arrow -1 to 1, strings non-blank and names unique;
                    // otherwise the whole cache is dropped.
                    if (arrow < -1 || arrow > 1 || String.IsNullOrWhiteSpace(name) || String.IsNullOrWhiteSpace(handle) || flag < 0 || flag > 1 || state.ContainsKey(name)) return new Dictionary<string, SyncState>(StringComparer.OrdinalIgnoreCase);
                    state.Add(name, new SyncState { Handle = handle, Annotative = flag == 1, ArrowType = arrow });
                }
            }
            return state;
        }

        /// <summary>
        /// Creates the dictionary and Xrecord on first use. It then replaces the record's whole
        /// contents with the version followed by one quad per entry, in the order ReadCache
        /// expects.
        /// </summary>
        private static void WriteCache(Database database, Transaction transaction, Dictionary<string, SyncState> cache)
        {
            var root = (DBDictionary)transaction.GetObject(database.NamedObjectsDictionaryId, OpenMode.ForRead);
            DBDictionary dictionary;
            if (root.Contains(CacheDictionary)) dictionary = (DBDictionary)transaction.GetObject(root.GetAt(CacheDictionary), OpenMode.ForRead);
            else
            {
                // Parents are upgraded to write only when a new child must be added.
                if (!root.IsWriteEnabled) root.UpgradeOpen();
                dictionary = new DBDictionary();
                root.SetAt(CacheDictionary, dictionary);
                transaction.AddNewlyCreatedDBObject(dictionary, true);
            }
            Xrecord record;
            if (dictionary.Contains(CacheRecord)) record = (Xrecord)transaction.GetObject(dictionary.GetAt(CacheRecord), OpenMode.ForWrite);
            else
            {
                if (!dictionary.IsWriteEnabled) dictionary.UpgradeOpen();
                record = new Xrecord();
                dictionary.SetAt(CacheRecord, record);
                transaction.AddNewlyCreatedDBObject(record, true);
            }
            // Version comes first; e.g. two entries produce 1 + 2 × 4 = 9 values.
            var values = new List<TypedValue> { new TypedValue(90, SyncVersion) };
            foreach (var item in cache)
            {
                values.Add(new TypedValue(1, item.Key));
                values.Add(new TypedValue(1, item.Value.Handle));
                values.Add(new TypedValue(70, (short)(item.Value.Annotative ? 1 : 0)));
                values.Add(new TypedValue(70, (short)item.Value.ArrowType));
            }
            using (var buffer = new ResultBuffer(values.ToArray()))
            {
                record.Data = buffer;
            }
        }
    }
}
