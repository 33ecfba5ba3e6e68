/*
 * Maps the support and annotative flags of every definition in a set to one mode string, rejecting
 * sets that fit no mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NORSAVAN.Library.Nano25
{
    /// <summary>
    /// Decides the single block-conversion policy for a block set.
    /// </summary>
    internal static class NanoBlockSetPolicy
    {
        /// <summary>
        /// Examples: no annotative items gives Normal, even if some are unsupported. Any annotative
        /// item plus an unsupported plain one gives Convert. All supported and all annotative gives
        /// Reuse. All supported with a mix throws MixedAnnotativeBlockSet.
        /// </summary>
        internal static string Decide(IEnumerable<(bool Supported, bool Annotative)> definitions)
        {
            var set = definitions.ToArray();
            if (set.Length == 0)
                throw new ArgumentException("EmptyBlockSet");
            if (set.Any(item => !item.Supported && item.Annotative))
                throw new ArgumentException("InvalidBlockSetState");
            var annotative = set.Count(item => item.Annotative);
            if (annotative == 0) return "Normal";
            if (set.Any(item => !item.Supported)) return "Convert";
            if (annotative != set.Length) throw new ArgumentException("MixedAnnotativeBlockSet");
            return "Reuse";
        }
    }
}
