using System.Reflection;

namespace NORSAVAN.Library.Nano25;

/// <summary>
/// CAD keys retain the nanoCAD-specific command semantics.
/// </summary>
internal static class NanoProfileParameters
{
    /// <summary>
    /// AnnotativeBlocks is always reported as 0 on this platform, whatever the profile holds.
    /// </summary>
    internal static object GetCommandValue(PropertyInfo property, object profile)
        => property.Name == "AnnotativeBlocks"
            ? 0
            : property.GetValue(profile, null)!;
}
