/*
 * Makes a set of named block definitions annotative or non-annotative and brings their references
 * in line. It skips definitions whose last recorded state already matches the request. Set first
 * scans the names and builds one work item per distinct definition, comparing each against a
 * per-drawing record that ReadCache loads from the named objects dictionary. It then updates
 * definitions, references and attributes in one transaction and saves the updated record through
 * WriteCache. When a definition stops being annotative, each reference's scale is reset to a
 * nominal value returned by a native AutoCAD export that is resolved on first use.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace NORSAVAN.Library.CadUtils
{
    public static class BlockAnnotationService
    {
        /// <summary>
        /// Resolved lazily, so the native lookup happens only the first time a nominal scale is
        /// needed. With this Lazy constructor, a failed resolution is cached and the same exception
        /// is rethrown on every later use.
        /// </summary>
        private static readonly Lazy<ReadNativeScale> NominalScaleReader = new Lazy<ReadNativeScale>(ResolveNominalScaleReader);
        /// <summary>
        /// Header value written first into the record. ReadCache discards a record whose header
        /// differs, so changing this value makes every requested block be reprocessed once.
        /// </summary>
        private const int SyncVersion = 2;
        /// <summary>
        /// Entry name under the named objects dictionary. That dictionary holds one Xrecord, named
        /// by CacheRecord, with every block's recorded state.
        /// </summary>
        private const string CacheDictionary = "NorsaVan_AttributeSync";
        private const string CacheRecord = "Definitions";

        [DllImport("kernel32.dll", EntryPoint = "GetModuleHandleW", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern IntPtr GetModuleHandle(string moduleName);

        [DllImport("kernel32.dll", EntryPoint = "GetProcAddress", CharSet = CharSet.Ansi, ExactSpelling = true)]
        private static extern IntPtr GetProcAddress(IntPtr module, string exportName);

        /// <summary>
        /// Same as the four-argument overload with arrowType -1, which keeps whatever arrow type is
        /// already recorded for each block.
        /// </summary>
        public static void Set(Database database, IEnumerable<string> names, bool annotative)
        {
            Set(database, names, annotative, -1);
        }

        /// <summary>
        /// arrowType must be -1, 0 or 1, and -1 keeps the recorded value. Within this method the
        /// arrow type only decides whether a block is reprocessed and what is stored in the cache
        /// record.
        /// </summary>
        public static void Set(Database database, IEnumerable<string> names, bool annotative, int arrowType)
        {
            if (arrowType < -1 || arrowType > 1)
                throw new ArgumentException("InvalidArrowType");

            AnnotativeStates states = annotative
                ? AnnotativeStates.True
                : AnnotativeStates.False;
            using (DelayedBlockProgress progress = new DelayedBlockProgress("Обновление подписей", 0L))
            using (Transaction transaction = database.TransactionManager.StartTransaction())
            {
                BlockTable blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
                Dictionary<string, SyncState> cache =
                    ReadCache(database, transaction);
                // Deduplicates by definition id, so a repeated name, or a different spelling
                // resolving to the same definition, is handled once.
                HashSet<ObjectId> definitionIds = new HashSet<ObjectId>();
                List<SyncWork> work = new List<SyncWork>();
                long total = 0;
                foreach (string name in names)
                {
                    // Every name must pass the variant check, exist in the block table and not be
                    // a layout or xref. Any failure throws during the scan, before anything has
                    // been modified, and the uncommitted transaction is discarded.
                    if (!DeviationBlockNames.IsVariant(name))
                        throw new ArgumentException("UnsupportedBlock:" + name);

                    if (string.IsNullOrWhiteSpace(name)
                        || !blockTable.Has(name))
                        throw new ArgumentException("UnknownBlock:" + name);
                    ObjectId definitionId = blockTable[name];
                    if (!definitionIds.Add(definitionId))
                        continue;

                    BlockTableRecord definition =
                        (BlockTableRecord)transaction.GetObject(definitionId, OpenMode.ForRead);
                    if (definition.IsLayout || definition.IsFromExternalReference)
                        throw new ArgumentException("UnsupportedBlock:" + name);

                    // Compares against the definition's actual current state, not the cache, so a
                    // drawing edited outside this code is still corrected.
                    bool modeChanged = definition.Annotative != states;
                    string definitionHandle = definition.Handle.ToString();
                    SyncState stored;
                    cache.TryGetValue(name, out stored);
                    bool arrowChanged = arrowType >= 0
                        && (stored == null || stored.ArrowType != arrowType);
                    List<ObjectId> references;
                    // Skips only when nothing would change and the record matches this definition.
                    // The stored handle must equal the current one, so a block redefined under the
                    // same name is reprocessed, and the stored mode must equal the requested one.
                    if (!modeChanged
                        && !arrowChanged
                        && stored != null
                        && stored.Handle == definitionHandle
                        && stored.Annotative == annotative)
                        continue;

                    // Direct references only. Erased ids are dropped so the count used for
                    // progress matches the references actually processed below.
                    ObjectIdCollection collectedReferences = definition.GetBlockReferenceIds(true, true);
                    references = new List<ObjectId>();
                    foreach (ObjectId referenceId in collectedReferences)
                    {
                        if (!referenceId.IsErased)
                            references.Add(referenceId);
                    }
                    // Stores the requested arrow type, or, when arrowType is -1, the previously
                    // stored one (-1 if there is no record).
                    work.Add(new SyncWork(name, definition, modeChanged,
                        arrowType >= 0 ? arrowType : (stored == null ? -1 : stored.ArrowType),
                        references));
                    total += references.Count;
                }

                // The total is only known after the scan. For example, two definitions with 3 and
                // 5 live references give 8 progress steps.
                progress.SetTotal(total);
                long done = 0;
                foreach (SyncWork item in work)
                {
                    BlockTableRecord definition = item.Definition;
                    // Attribute definitions are read once per definition and reused for every
                    // reference.
                    var sharedAttributes = BlockAttributeSynchronizer.ReadDefinitions(definition, transaction);
                    Dictionary<ObjectId, Scale3d> annotativeScales = new Dictionary<ObjectId, Scale3d>();
                    // Nominal scales are captured only for an annotative-to-non-annotative switch.
                    // This must run before the flag change below, because the condition reads the
                    // definition's current Annotative state, which would no longer be True
                    // afterwards.
                    if (item.ModeChanged
                        && !annotative
                        && definition.Annotative == AnnotativeStates.True)
                    {
                        foreach (ObjectId id in item.References)
                        {
                            BlockReference reference = (BlockReference)transaction.GetObject(id, OpenMode.ForRead);
                            annotativeScales.Add(id, ReadNominalScale(reference));
                        }
                    }
                    if (item.ModeChanged)
                    {
                        if (!definition.IsWriteEnabled)
                            definition.UpgradeOpen();
                        definition.Annotative = states;
                    }
                    foreach (ObjectId id in item.References)
                    {
                        BlockReference reference = (BlockReference)transaction.GetObject(id, OpenMode.ForRead);
                        Scale3d scale;
                        // Only references captured above get their scale factors replaced by the
                        // nominal value. Objects are upgraded to write only when they actually
                        // change.
                        if (annotativeScales.TryGetValue(id, out scale))
                        {
                            if (!reference.IsWriteEnabled)
                                reference.UpgradeOpen();
                            reference.ScaleFactors = scale;
                        }
                        // In annotative mode, each reference gets the drawing's current annotation
                        // scale as a context when it does not already have it.
                        if (annotative
                            && !reference.HasContext(database.Cannoscale))
                        {
                            if (!reference.IsWriteEnabled)
                                reference.UpgradeOpen();
                            reference.AddContext(database.Cannoscale);
                        }
                        // Attribute synchronization runs for every reference of a processed
                        // definition, whether or not its mode or scale changed.
                        BlockAttributeSynchronizer.Synchronize(
                            reference, sharedAttributes,
                            database, transaction);
                        progress.Report(++done);
                    }
                    // Records the definition's current handle so the next call can detect a
                    // redefinition.
                    cache[item.Name] = new SyncState
                    {
                        Handle = definition.Handle.ToString(),
                        Annotative = annotative,
                        ArrowType = item.ArrowType
                    };
                }
                // The cache is rewritten only when some block was processed. Entries for blocks
                // not touched in this call are written back unchanged.
                if (work.Count > 0)
                    WriteCache(database, transaction, cache);
                transaction.Commit();
            }
        }

        /// <summary>
        /// Resolves the native function through Win32 and works on x64 only. The module name comes
        /// from the major version of the managed Database assembly; for example, major 24 gives
        /// acdb24.dll. GetModuleHandle only finds an already loaded module, and a missing module or
        /// export throws ArgumentException.
        /// </summary>
        private static ReadNativeScale ResolveNominalScaleReader()
        {
            if (RuntimeInformation.ProcessArchitecture != Architecture.X64)
                throw new ArgumentException("NominalBlockScaleUnavailable");

            int acadVersion = (typeof(Database).Assembly.GetName().Version
                ?? throw new ArgumentException("NominalBlockScaleUnavailable")).Major;
            IntPtr module = GetModuleHandle("acdb" + acadVersion + ".dll");
            IntPtr export = module == IntPtr.Zero ? IntPtr.Zero
                : GetProcAddress(module, "?nonAnnotationScaleFactors@AcDbBlockReference@@QEBA?AVAcGeScale3d@@XZ");
            if (export == IntPtr.Zero)
                throw new ArgumentException("NominalBlockScaleUnavailable");

            return Marshal.GetDelegateForFunctionPointer<ReadNativeScale>(export);
        }

        /// <summary>
        /// Calls the native function with the reference's unmanaged object pointer. The scale comes
        /// back through the out parameter, and the returned IntPtr is ignored.
        /// </summary>
        private static Scale3d ReadNominalScale(BlockReference reference)
        {
            NativeScale scale;
            NominalScaleReader.Value(reference.UnmanagedObject, out scale);
            return new Scale3d(scale.X, scale.Y, scale.Z);
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr ReadNativeScale(IntPtr reference, out NativeScale scale);

        /// <summary>
        /// Three doubles in sequence, copied into Scale3d in X, Y, Z order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct NativeScale
        {
            internal double X;
            internal double Y;
            internal double Z;
        }

        /// <summary>
        /// Per-block cache entry: the definition handle as text, the requested mode, and the arrow
        /// type in -1..1.
        /// </summary>
        private sealed class SyncState
        {
            public string Handle = string.Empty;
            public bool Annotative;
            public int ArrowType = -1;
        }

        /// <summary>
        /// Work item gathered during the scan. Its definition stays open in the same transaction
        /// until the update loop uses it.
        /// </summary>
        private sealed class SyncWork
        {
            public readonly string Name;
            public readonly BlockTableRecord Definition;
            public readonly bool ModeChanged;
            public readonly int ArrowType;
            public readonly List<ObjectId> References;
            public SyncWork(string name, BlockTableRecord definition,
                bool modeChanged, int arrowType,
                List<ObjectId> references)
            {
                Name = name;
                Definition = definition;
                ModeChanged = modeChanged;
                ArrowType = arrowType;
                References = references;
            }
        }

        /// <summary>
        /// Returns an empty, case-insensitive map when the dictionary, record or data is missing,
        /// when the header is not SyncVersion, or when the length is not 1 plus a multiple of 4
        /// (two entries give 9 values).
        /// </summary>
        private static Dictionary<string, SyncState> ReadCache(
            Database database, Transaction transaction)
        {
            Dictionary<string, SyncState> result =
                new Dictionary<string, SyncState>(
                    StringComparer.OrdinalIgnoreCase);
            DBDictionary named = (DBDictionary)transaction.GetObject(
                database.NamedObjectsDictionaryId, OpenMode.ForRead);
            if (!named.Contains(CacheDictionary))
                return result;

            DBDictionary cache = (DBDictionary)transaction.GetObject(
                named.GetAt(CacheDictionary), OpenMode.ForRead);
            if (!cache.Contains(CacheRecord))
                return result;

            Xrecord record = (Xrecord)transaction.GetObject(
                cache.GetAt(CacheRecord), OpenMode.ForRead);
            using (ResultBuffer data = record.Data)
            {
                TypedValue[] values = data == null ? null : data.AsArray();
                int count;
                object header;
                // 90 is the DXF Int32 code that WriteCache uses for the header.
                if (values == null || values.Length < 1
                    || values.Length % 4 != 1
                    || values[0].TypeCode != 90
                    || !((header = values[0].Value) is int)
                    || (count = (int)header) != SyncVersion)
                    return result;

                for (int i = 1; i < values.Length; i += 4)
                {
                    string name;
                    string handle;
                    short mode;
                    short arrow;
                    // Each group is name and handle (DXF text code 1), then mode 0/1 and arrow
                    // -1..1 (Int16 code 70), matching WriteCache. One malformed group or duplicate
                    // name discards the whole cache, so every requested block is reprocessed.
                    if (values[i].TypeCode != 1
                        || (name = values[i].Value as string) == null
                        || values[i + 1].TypeCode != 1
                        || (handle = values[i + 1].Value as string) == null
                        || values[i + 2].TypeCode != 70
                        || !((header = values[i + 2].Value) is short)
                        || (mode = (short)header) < 0
                        || mode > 1
                        || values[i + 3].TypeCode != 70
                        || !((header = values[i + 3].Value) is short)
                        || (arrow = (short)header) < -1
                        || arrow > 1
                        || string.IsNullOrWhiteSpace(name)
                        || string.IsNullOrWhiteSpace(handle)
                        || result.ContainsKey(name))
                        return new Dictionary<string, SyncState>(
                            StringComparer.OrdinalIgnoreCase);
                    result.Add(name, new SyncState { Handle = handle,
                        Annotative = mode == 1, ArrowType = arrow });
                }
            }
            return result;
        }

        /// <summary>
        /// Creates the container dictionary and the Xrecord on first use, upgrading a parent to
        /// write only when adding to it, then replaces the record's data with the full map.
        /// </summary>
        private static void WriteCache(Database database,
            Transaction transaction, Dictionary<string, SyncState> cache)
        {
            DBDictionary named = (DBDictionary)transaction.GetObject(
                database.NamedObjectsDictionaryId, OpenMode.ForRead);
            DBDictionary container;
            if (named.Contains(CacheDictionary))
                container = (DBDictionary)transaction.GetObject(
                    named.GetAt(CacheDictionary), OpenMode.ForRead);
            else
            {
                if (!named.IsWriteEnabled)
                    named.UpgradeOpen();
                container = new DBDictionary();
                named.SetAt(CacheDictionary, container);
                transaction.AddNewlyCreatedDBObject(container, true);
            }
            Xrecord record;
            if (container.Contains(CacheRecord))
                record = (Xrecord)transaction.GetObject(
                    container.GetAt(CacheRecord), OpenMode.ForWrite);
            else
            {
                if (!container.IsWriteEnabled)
                    container.UpgradeOpen();
                record = new Xrecord();
                container.SetAt(CacheRecord, record);
                transaction.AddNewlyCreatedDBObject(record, true);
            }

            // Layout read back by ReadCache: the version header, then four values per entry in the
            // map's enumeration order.
            List<TypedValue> values =
                new List<TypedValue> { new TypedValue((int)DxfCode.Int32, SyncVersion) };
            foreach (KeyValuePair<string, SyncState> pair in cache)
            {
                values.Add(new TypedValue((int)DxfCode.Text, pair.Key));
                values.Add(new TypedValue((int)DxfCode.Text,
                    pair.Value.Handle));
                values.Add(new TypedValue((int)DxfCode.Int16,
                    (short)(pair.Value.Annotative ? 1 : 0)));
                values.Add(new TypedValue((int)DxfCode.Int16,
                    (short)pair.Value.ArrowType));
            }
            using (ResultBuffer data = new ResultBuffer(values.ToArray()))
                record.Data = data;
        }
    }
}
