/*
 * Classifies the block names used for deviation arrows. It recognises variant names by prefix,
 * ignoring case, and maps base arrow names to their legacy spellings and back.
 */
using System;
using System.Collections.Generic;

namespace NORSAVAN.Library.CadUtils
{
    internal static class DeviationBlockNames
    {
        /// <summary>
        /// Keys are the base arrow names and values their legacy spellings; lookups by key ignore
        /// case.
        /// </summary>
        private static readonly Dictionary<string, string> ArrowSources =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "NORSAVAN_arrow", "NorsaVan_arrow" },
            { "NORSAVAN_short_arrow", "NorsaVan_short_arrow" },
            { "NORSAVAN_arrow_full", "NorsaVan_arrow_full" },
            { "NORSAVAN_short_arrow_full", "NorsaVan_short_arrow_full" },
            { "_NORSAVAN_arrow_", "_NorsaVan_arrow_" },
            { "_NORSAVAN_short_arrow_", "_NorsaVan_short_arrow_" },
            { "_NORSAVAN_arrow_full_", "_NorsaVan_arrow_full_" },
            { "_NORSAVAN_short_arrow_full_", "_NorsaVan_short_arrow_full_" }
        };

        internal static bool IsVariant(string name)
        {
            if (string.IsNullOrEmpty(name))
                return false;
            // Vertical prefixes also begin with "NORSAVAN_", not with "NORSAVAN_LEFT_", so each form
            // needs its own entry.
            foreach (string prefix in new[] { "NORSAVAN_LEFT_", "NORSAVAN_RIGHT_", "NORSAVAN_V_LEFT_", "NORSAVAN_V_RIGHT_" })
            {
                if (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Null and empty names return false.
        /// </summary>
        internal static bool IsVerticalVariant(string name)
        {
            return name != null && (name.StartsWith("NORSAVAN_V_LEFT_", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("NORSAVAN_V_RIGHT_", StringComparison.OrdinalIgnoreCase));
        }

        internal static bool IsBaseArrow(string name)
        {
            return name != null && ArrowSources.ContainsKey(name);
        }

        internal static string LegacyArrowSource(string name)
        {
            string source;
            // A null or unknown name throws instead of returning null.
            if (name == null || !ArrowSources.TryGetValue(name, out source))
                throw new ArgumentException("UnsupportedArrowName");
            return source;
        }

        /// <summary>
        /// Reverse lookup by a linear scan of the values, ignoring case. Unlike LegacyArrowSource,
        /// it returns null when nothing matches.
        /// </summary>
        internal static string ArrowTarget(string legacy)
        {
            foreach (KeyValuePair<string, string> pair in ArrowSources)
            {
                if (string.Equals(pair.Value, legacy, StringComparison.OrdinalIgnoreCase))
                    return pair.Key;
            }
            return null;
        }
    }
}
