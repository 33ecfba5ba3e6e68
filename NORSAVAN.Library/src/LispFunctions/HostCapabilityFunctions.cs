/*
 * Tells LISP callers which CAD host runs the plugin by returning a fixed name.
 */
using Teigha.DatabaseServices;
using Teigha.Runtime;

namespace NORSAVAN.Library.LispFunctions
{
    public sealed class HostCapabilityFunctions
    {
        [LispFunction("NORSAVAN_HOST")]
        public string Host(ResultBuffer arguments) => "NanoCAD";
    }
}
