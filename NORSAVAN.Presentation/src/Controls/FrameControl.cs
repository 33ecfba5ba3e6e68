/*
 * A user control whose only behavior is to look up its default style by its own type.
 */
namespace NORSAVAN.Presentation.Controls;

using System.Windows;
using System.Windows.Controls;

public class FrameControl : UserControl
{
    static FrameControl()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(FrameControl), new FrameworkPropertyMetadata(typeof(FrameControl)));
    }
}
