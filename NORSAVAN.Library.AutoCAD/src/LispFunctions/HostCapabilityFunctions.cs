/*
 * Registers the LISP function NORSAVAN_HOST, which ignores its arguments and returns "Civil3D"
 * when CadHostCapabilities.CivilSurfaces is true, otherwise "AutoCAD".
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

using NORSAVAN.Library.ViewModels.Common;


namespace NORSAVAN.Library.LispFunctions
{
    public sealed class HostCapabilityFunctions
    {
        [LispFunction("NORSAVAN_HOST")]
        public string Host(ResultBuffer arguments) => CadHostCapabilities.CivilSurfaces ? "Civil3D" : "AutoCAD";
    }
}
