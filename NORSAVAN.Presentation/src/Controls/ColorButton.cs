/*
 * A button that keeps a Brush in step with its RGBColor: each change to Color runs the metadata
 * callback, which calls OnColorChanged to convert the color and write the result into Brush.
 */
namespace NORSAVAN.Presentation.Controls;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NORSAVAN.Common.Media;
using NORSAVAN.Presentation.Converters;

public class ColorButton : Button
{
    /// <summary>
    /// Static, so one converter instance is shared by every ColorButton.
    /// </summary>
    private static readonly RGBColorToBrushConverter _converter = new();

    public static readonly DependencyProperty ColorProperty = DependencyProperty.Register(
        nameof(Color),
        typeof(RGBColor),
        typeof(ColorButton),
        new PropertyMetadata((s, e) => ((ColorButton)s).OnColorChanged())
    );

    /// <summary>
    /// Brush is set by OnColorChanged after every Color change, so a value set directly is
    /// replaced on the next Color change.
    /// </summary>
    public static readonly DependencyProperty BrushProperty = DependencyProperty.Register(
        nameof(Brush),
        typeof(Brush),
        typeof(ColorButton)
    );

    public RGBColor Color
    {
        get => (RGBColor)this.GetValue(ColorProperty);
        set => this.SetValue(ColorProperty, value);
    }

    public Brush Brush
    {
        get => (Brush)this.GetValue(BrushProperty);
        set => this.SetValue(BrushProperty, value);
    }

    private void OnColorChanged()
    {
        // Only the color is handed over; target type, parameter and culture are null, so the
        // result depends on the color alone.
        this.Brush = (Brush)_converter.Convert(this.Color, null!, null!, null!);
    }
}
