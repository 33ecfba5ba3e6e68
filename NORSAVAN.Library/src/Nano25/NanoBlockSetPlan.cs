using System;
using System.Runtime.InteropServices;
using Teigha.DatabaseServices;

namespace NORSAVAN.Library.Nano25
{
    internal sealed class NanoBlockSetPlan
    {
        internal Database Database;
        internal string Mode = "Normal";
        internal string Token = string.Empty;
        /// <summary>
        /// Derived from Token, so with an empty Token the prefix is "NORSAVAN_NC25_STAGE__".
        /// </summary>
        internal string Prefix => "NORSAVAN_NC25_STAGE_" + Token + "_";
        internal string[] Names = Array.Empty<string>();
        internal ObjectId[] Originals = Array.Empty<ObjectId>();
    }
}
