using System;
using Teigha.DatabaseServices;

namespace NORSAVAN.Library.Nano25;

/// <summary>
/// Explicitly asks CAD to paint an opaque label window in the current drawing color.
///
/// nanoCAD preserves a true MText background-fill flag. Setting the color without
/// the flag leaves geometry underneath the window visible.
/// </summary>
internal static class NanoLabelBackground
{
    internal static void UseDrawingBackground(MText text)
    {
        if (text is null) throw new ArgumentNullException(nameof(text));
        // The fill flag is set and the fill color is left as the drawing's background.
        text.BackgroundFill = true;
        text.UseBackgroundColor = true;
    }

    internal static void ApplyTo(Entity entity)
    {
        if (entity is MText text)
        {
            UseDrawingBackground(text);
            return;
        }

        if (entity is MLeader leader && leader.ContentType == ContentType.MTextContent)
        {
            // Reading MText yields a separate text object, so edits to it must be assigned back
            // and the copy disposed.
            using var embedded = leader.MText;
            // Raised as ArgumentException so callers return "MLeaderTextMissing" as their status
            // code.
            if (embedded is null) throw new System.ArgumentException("MLeaderTextMissing");
            UseDrawingBackground(embedded);
            // Writing the owner forces CAD to save the edited embedded text.
            leader.MText = embedded;
        }
    }
}
