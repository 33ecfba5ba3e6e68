/*
 * Accepts only versions within installer limits: major and minor at most 255, build at most 65535,
 * and revision absent or 0.
 */
using System;

namespace NORSAVAN.Model.Managers
{
    internal static class MsiVersion
    {
        internal static bool TryParse(string value, out Version version)
        {
            if (!Version.TryParse(value, out version) ||
                version.Major > byte.MaxValue ||
                version.Minor > byte.MaxValue ||
                version.Build > ushort.MaxValue ||
                version.Revision > 0
            ) return false;
            version = new Version(version.Major, version.Minor, Math.Max(0, version.Build));
            return true;
        }
    }
}
