/*
 * Reports whether a Civil 3D application object with an active document is present, finding the
 * CivilApplication type by scanning loaded assemblies through reflection rather than referencing
 * it at compile time.
 */
using System;
using System.Reflection;

namespace NORSAVAN.Library.ViewModels.Common;

internal static class CadHostCapabilities
{
    internal static bool CivilSurfaces
    {
        get
        {
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
            {
                var civilApplication = a.GetType("Autodesk.Civil.ApplicationServices.CivilApplication", false);
                if (civilApplication == null) continue;
                try
                {
                    // The first assembly that defines the type decides the answer: a missing
                    // ActiveDocument property or a null value gives false, and a getter that
                    // throws is caught as TargetInvocationException.
                    return civilApplication.GetProperty("ActiveDocument")?.GetValue(null, null) != null;
                }
                catch (TargetInvocationException)
                {
                    return false;
                }
            }
            return false;
        }
    }
}
