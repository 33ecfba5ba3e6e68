/*
 * Draws a fixed 81×81 canvas swatch: a background fill, then, when the border is enabled, either a
 * square grid of lines every 16 units or, when rotated, a lattice of diagonal lines with two bold
 * corner-to-corner strokes. Four dependency properties feed OnRender. Each is registered with
 * AffectsRender, so changing any of them re-runs the drawing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace NORSAVAN.Presentation.Controls
{
	public class CanvasBackgroundItem : Control
	{
	    /// <summary>
	    /// Null by default; a null brush leaves the square unfilled, and a null border brush gives
	    /// pens that draw nothing.
	    /// </summary>
	    public static readonly DependencyProperty CanvasBackgroundColorProperty = DependencyProperty.Register("CanvasBackgroundColor",
	        typeof (Brush), typeof (CanvasBackgroundItem), new FrameworkPropertyMetadata(null) {AffectsRender = true});

		public Brush CanvasBackgroundColor
		{
			get { return (Brush)GetValue(CanvasBackgroundColorProperty); }
			set { SetValue(CanvasBackgroundColorProperty, value); }
		}

	    public static readonly DependencyProperty CanvasBorderColorProperty = DependencyProperty.Register("CanvasBorderColor",
	        typeof (Brush), typeof (CanvasBackgroundItem), new FrameworkPropertyMetadata(null) {AffectsRender = true});

		public Brush CanvasBorderColor
		{
			get { return (Brush)GetValue(CanvasBorderColorProperty); }
			set { SetValue(CanvasBorderColorProperty, value); }
		}

	    /// <summary>
	    /// Defaults to true; when false, OnRender stops right after the background fill.
	    /// </summary>
	    public static readonly DependencyProperty IsCanvasBorderVisibleProperty = DependencyProperty.Register("IsCanvasBorderVisible",
	        typeof (bool), typeof (CanvasBackgroundItem), new FrameworkPropertyMetadata(true) {AffectsRender = true});

		public bool IsCanvasBorderVisible
		{
			get { return (bool)GetValue(IsCanvasBorderVisibleProperty); }
			set { SetValue(IsCanvasBorderVisibleProperty, value); }
		}

        /// <summary>
        /// The object initializer runs after the constructor, so DefaultValue = false replaces the
        /// true passed in, and the effective default is false.
        /// </summary>
        public static readonly DependencyProperty CanvasRotatedProperty = DependencyProperty.Register("CanvasRotated",
	        typeof (bool), typeof (CanvasBackgroundItem), new FrameworkPropertyMetadata(true) { AffectsRender = true, DefaultValue=false });

	    public bool CanvasRotated
	    {
	        get { return (bool) GetValue(CanvasRotatedProperty); }
	        set { SetValue(CanvasRotatedProperty, value); }
	    }

	    protected override void OnRender(DrawingContext dc)
		{
		    const double height = 81.0;

            // Forces the control to 81×81 on every render and overwrites any Width or Height set
            // from outside; the drawing below relies on Width also being 81.
            Width = Height = height;
		    dc.DrawRectangle(CanvasBackgroundColor, null, new Rect(0, 0, Width, Height));

			if (!IsCanvasBorderVisible)
			{
				return;
			}

		    // One-unit pen shared by the thin lines of both patterns.
		    var pen = new Pen(CanvasBorderColor, 1);

            if (CanvasRotated)
            {
                // Subtracting unit adds 0.5 and adding it takes 0.5 away. For example, Width *
                // 0.75 - unit is 61.25, and height * 0.25 + unit is 19.75.
                const double unit = -0.5;
                var boldPen = new Pen(CanvasBorderColor, 2.0);
                // Short vertical ticks, 1.5 long, at the four corners, on the half-unit columns
                // 0.5 and 80.5.
                dc.DrawLine(pen, new Point(0.5, 0.0), new Point(0.5, 1.5));
                dc.DrawLine(pen, new Point(height - 0.5, 0.0), new Point(height - 0.5, 1.5));
                dc.DrawLine(pen, new Point(height - 0.5, Width), new Point(height - 0.5, Width - 1.5));
                dc.DrawLine(pen, new Point(0.5, Width), new Point(0.5,Width - 1.5));

                // Three thin lines parallel to the main diagonal, on its lower-left side, at
                // quarter steps; the first runs from (0.5, 61.25) to (19.75, 80.5).
                dc.DrawLine(pen, new Point(0.5, Width * 0.75 - unit), new Point(height * 0.25 + unit, Width - 0.5));
                dc.DrawLine(pen, new Point(0.5, Width * 0.5 - unit), new Point(height * 0.5 + unit, Width - 0.5));
                dc.DrawLine(pen, new Point(0.5, Width * 0.25 - unit), new Point(height * 0.75 + unit, Width - 0.5));
                // Bold main diagonal from top-left to bottom-right, inset 0.7 from the corners.
                dc.DrawLine(boldPen, new Point(0.7, 0.7), new Point(height - 0.7, Width - 0.7));
                // Matching three lines on the upper-right side of the main diagonal, e.g. from
                // (20.75, 0.5) to (80.5, 60.25).
                dc.DrawLine(pen, new Point(height * 0.25 - unit, 0.5), new Point(height - 0.5, Width * 0.75 + unit));
                dc.DrawLine(pen, new Point(height * 0.5 - unit, 0.5), new Point(height - 0.5, Width * 0.5 + unit));
                dc.DrawLine(pen, new Point(height * 0.75 - unit, 0.5), new Point(height - 0.5, Width * 0.25 + unit));
                // Three lines parallel to the anti-diagonal, in the upper-left corner region.
                dc.DrawLine(pen, new Point(0.5, Width * 0.25 + unit), new Point(height * 0.25 + unit, 0.5));
                dc.DrawLine(pen, new Point(0.5, Width * 0.5 + unit), new Point(height * 0.5 + unit, 0.5));
                dc.DrawLine(pen, new Point(0.5, Width * 0.75 + unit), new Point(height * 0.75 + unit, 0.5));
                // Bold anti-diagonal from bottom-left to top-right, inset 1.0 from the corners.
                dc.DrawLine(boldPen, new Point(1.0, Width - 1.0), new Point(height - 1.0, 1.0));
                // Matching three lines on the lower-right side of the anti-diagonal.
                dc.DrawLine(pen, new Point(height * 0.25 - unit, Width - 0.5), new Point(height - 0.5, Width * 0.25 - unit));
                dc.DrawLine(pen, new Point(height * 0.5 - unit, Width - 0.5), new Point(height - 0.5, Width * 0.5 - unit));
                dc.DrawLine(pen, new Point(height * 0.75 - unit, Width - 0.5), new Point(height - 0.5, Width * 0.75 - unit));
            }
            else
            {
                // Starting at 0.5 and stepping by 16 gives lines at 0.5, 16.5, 32.5, 48.5, 64.5
                // and 80.5: six horizontal lines, and six vertical ones in the next loop. The
                // half-unit offset centres each 1-wide line on a pixel row.
                for (double x = 0.5; x < height; x += 16.0)
                {
                    dc.DrawLine(pen, new Point(0.0, x), new Point(height, x));
                }
                for (double x = 0.5; x < Width; x += 16.0)
                {
                    dc.DrawLine(pen, new Point(x, 0.0), new Point(x, Width));
                }
            }
		}
    }
}
