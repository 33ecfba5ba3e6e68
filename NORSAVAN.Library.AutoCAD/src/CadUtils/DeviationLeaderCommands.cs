/*
 * Recognises the block names used for deviation variants and arrows, and makes sure an arrow block
 * definition exists in a drawing under its new name. Ensure maps the requested name to an older
 * mixed-case source name. It copies that definition and its nested definitions into a scratch
 * database. There the root copy gets the requested name and nested older arrow names get their new
 * ones, and then the root is cloned back into the drawing. DeviationAssembly only holds an anchor,
 * block and leader ids, and home positions and sides, with no behaviour of its own.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
namespace NORSAVAN.Library.CadUtils
{
    internal static class DeviationBlockNames
    {
        /// <summary>
        /// True when the name starts, ignoring case, with any of the four left or right prefixes,
        /// horizontal or vertical; null and empty give false.
        /// </summary>
        internal static bool IsVariant(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            foreach (string prefix in new[] { "NORSAVAN_LEFT_", "NORSAVAN_RIGHT_", "NORSAVAN_V_LEFT_", "NORSAVAN_V_RIGHT_" })
                if (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Narrower than IsVariant: only the two V_ prefixes match, so "NORSAVAN_V_LEFT_A" passes
        /// both checks while "NORSAVAN_LEFT_A" passes only IsVariant.
        /// </summary>
        internal static bool IsVerticalVariant(string name)
        {
            return name != null && (name.StartsWith("NORSAVAN_V_LEFT_", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("NORSAVAN_V_RIGHT_", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The dictionary ignores case, so "norsavan_arrow" also counts as a base arrow.
        /// </summary>
        internal static bool IsBaseArrow(string name) => name != null && ArrowSources.ContainsKey(name);

        /// <summary>
        /// Any name that is not a supported arrow, null included, throws instead of returning null,
        /// so Ensure stops before opening a transaction.
        /// </summary>
        internal static string LegacyArrowSource(string name)
        {
            if (name == null || !ArrowSources.TryGetValue(name, out string value))
                throw new ArgumentException("UnsupportedArrowName");
            return value;
        }

        /// <summary>
        /// Reverse lookup by a linear scan over the values, ignoring case. Null means the name is
        /// not an older arrow name, and Ensure then leaves that definition's name unchanged.
        /// </summary>
        internal static string ArrowTarget(string legacy)
        {
            foreach (KeyValuePair<string, string> pair in ArrowSources)
                if (string.Equals(pair.Value, legacy, StringComparison.OrdinalIgnoreCase)) return pair.Key;
            return null;
        }

        private static readonly Dictionary<string, string> ArrowSources = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["NORSAVAN_arrow"] = "NorsaVan_arrow",
            ["NORSAVAN_short_arrow"] = "NorsaVan_short_arrow",
            ["NORSAVAN_arrow_full"] = "NorsaVan_arrow_full",
            ["NORSAVAN_short_arrow_full"] = "NorsaVan_short_arrow_full",
            ["_NORSAVAN_arrow_"] = "_NorsaVan_arrow_",
            ["_NORSAVAN_short_arrow_"] = "_NorsaVan_short_arrow_",
            ["_NORSAVAN_arrow_full_"] = "_NorsaVan_arrow_full_",
            ["_NORSAVAN_short_arrow_full_"] = "_NorsaVan_short_arrow_full_"
        };
    }

    internal static class ArrowDefinitionService
    {
        /// <summary>
        /// Returns "OK" when the target already exists or after copying it, and
        /// "MissingSourceDefinition" when neither source form exists. Unknown names, layout or
        /// external-reference sources, and name clashes throw.
        /// </summary>
        internal static string Ensure(Database database, string targetName)
        {
            string source = DeviationBlockNames.LegacyArrowSource(targetName);
            ObjectId sourceId;
            using (Transaction transaction = database.TransactionManager.StartTransaction())
            {
                BlockTable table = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
                if (table.Has(targetName)) return "OK";
                // When the plain older name is missing, the underscored form is tried, e.g.
                // "NorsaVan_arrow" becomes "_NorsaVan_arrow_". Names that already start with "_" keep
                // their source as is.
                if (!table.Has(source) && !targetName.StartsWith("_", StringComparison.Ordinal)) source = "_" + source + "_";
                if (!table.Has(source)) return "MissingSourceDefinition";
                sourceId = table[source];
                BlockTableRecord record = (BlockTableRecord)transaction.GetObject(sourceId, OpenMode.ForRead);
                if (record.IsLayout || record.IsFromExternalReference) throw new ArgumentException("UnsupportedSourceDefinition");
            }

            // Renaming happens in a scratch database, so the source definition in the drawing
            // keeps its own name.
            using (Database scratch = new Database(true, true))
            {
                using (IdMapping mapping = new IdMapping())
                {
                    ObjectIdCollection ids = new ObjectIdCollection(new[] { sourceId });
                    database.WblockCloneObjects(ids, scratch.BlockTableId, mapping, DuplicateRecordCloning.Ignore, false);
                    // Id of the copied root inside the scratch database, kept for the clone back
                    // into the drawing.
                    ObjectId rootId = mapping[sourceId].Value;
                    using (Transaction transaction = scratch.TransactionManager.StartTransaction())
                    {
                        BlockTable table = (BlockTable)transaction.GetObject(scratch.BlockTableId, OpenMode.ForRead);
                        foreach (IdPair pair in mapping)
                        {
                            // Under Ignore, ids whose names already exist in the scratch database
                            // are mapped without being cloned, and those are left alone.
                            if (!pair.IsCloned) continue;
                            BlockTableRecord record = transaction.GetObject(pair.Value, OpenMode.ForRead) as BlockTableRecord;
                            // The mapping also holds entities and other objects; only non-layout
                            // block definitions are considered for renaming.
                            if (record == null || record.IsLayout) continue;
                            // The root definition takes the requested name. Nested definitions are
                            // renamed only when their name is an older arrow name, so a nested
                            // "NorsaVan_short_arrow" becomes "NORSAVAN_short_arrow".
                            string legacyName = pair.Key == sourceId ? targetName : DeviationBlockNames.ArrowTarget(record.Name);
                            if (legacyName == null) continue;
                            // A name already present in the scratch database throws instead of
                            // leaving two definitions under one name.
                            if (table.Has(legacyName)) throw new ArgumentException("ConflictingArrowDependency");
                            record.UpgradeOpen();
                            record.Name = legacyName;
                        }
                        transaction.Commit();
                    }
                    using (Transaction transaction = database.TransactionManager.StartTransaction())
                    using (IdMapping insert = new IdMapping())
                    {
                        // Under Ignore, a nested definition whose new name already exists in the
                        // drawing is not copied again, and the drawing keeps its existing one.
                        scratch.WblockCloneObjects(new ObjectIdCollection(new[] { rootId }), database.BlockTableId, insert, DuplicateRecordCloning.Ignore, false);
                        transaction.Commit();
                    }
                }
            }
            return "OK";
        }
    }


    internal sealed class DeviationAssembly
    {
        internal Point3d Anchor;
        /// <summary>
        /// Arrays start empty and Leader starts as ObjectId.Null, so a fresh instance holds no null
        /// references.
        /// </summary>
        internal ObjectId[] Blocks = Array.Empty<ObjectId>();
        internal ObjectId Leader = ObjectId.Null;
        internal Point3d[] HomePositions = Array.Empty<Point3d>();
        internal int[] HomeSides = Array.Empty<int>();
    }
}
