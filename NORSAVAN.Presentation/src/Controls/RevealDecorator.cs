/*
 * A decorator whose reported height is its child's natural height scaled by Progress. The child
 * itself is still measured and arranged at full height, so its layout stays the same while the
 * space the decorator takes changes.
 */
namespace NORSAVAN.Presentation.Controls;

using System;
using System.Windows;
using System.Windows.Controls;

public sealed class RevealDecorator : Decorator
{
    /// <summary>
    /// AffectsMeasure makes every Progress change rerun MeasureOverride, which recomputes the
    /// scaled height.
    /// </summary>
    public static readonly DependencyProperty ProgressProperty = DependencyProperty.Register(
        nameof(Progress), typeof(double), typeof(RevealDecorator), new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsMeasure)
    );

    public double Progress
    {
        get => (double)this.GetValue(ProgressProperty);
        set => this.SetValue(ProgressProperty, value);
    }

    protected override Size MeasureOverride(Size constraint)
    {
        if (this.Child is null)
        {
            return new Size();
        }

        // Offering infinite height yields the child's full natural height whatever space the
        // parent offers.
        this.Child.Measure(new Size(constraint.Width, double.PositiveInfinity));
        // A desired height of 200 with Progress 0.25 reports 50. Progress is not clamped, so
        // values outside 0 to 1 pass straight through.
        return new Size(this.Child.DesiredSize.Width, this.Child.DesiredSize.Height * this.Progress);
    }

    protected override Size ArrangeOverride(Size arrangeSize)
    {
        if (this.Child is not null)
        {
            // Using the larger of the slot and the desired height lays out a 200-high child at 200
            // even in a 50-high slot.
            this.Child.Arrange(new Rect(0, 0, arrangeSize.Width, Math.Max(arrangeSize.Height, this.Child.DesiredSize.Height)));
        }

        return arrangeSize;
    }
}
