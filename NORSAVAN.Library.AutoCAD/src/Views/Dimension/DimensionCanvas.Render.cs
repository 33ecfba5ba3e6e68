/*
 * Draws a fixed sample of a dimension preview: green reference lines meeting at a computed center
 * point, dashed blue guides, a target glyph at that point, a top dimension and, optionally, a
 * right-side one. OnRender wraps the whole drawing in a ColorUtils render scope. RenderPreview
 * first stores RectangleWidth and RectangleHeight, which DrawGreenRectangle reads, so they must be
 * set before the drawing methods run. Labels show sample numbers framed by the shortened prefix
 * and postfix, placed and coloured from the control's dependency properties.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NORSAVAN.Common.Extensions;
using NORSAVAN.Library.CadUtils;

namespace NORSAVAN.Library.Views.Dimension;

public partial class DimensionCanvas : Control
{
    /// <summary>
    /// Recomputed on every render from the control's actual size; RectangleWidth equals the
    /// center's X, so the green horizontal line always starts at the left edge.
    /// </summary>
    private double RectangleWidth { get; set; }
    private double RectangleHeight { get; set; }
    /// <summary>
    /// LineSize is the length of each sample dimension line and the distance of the blue guides
    /// from the center; LineHeight is how far the dimension line sits from the center.
    /// </summary>
    private const double LineSize = 120;
    private const double LineHeight = 30;
    
    private readonly Pen _greenPen = new(Brushes.Chartreuse, 1.5);
    /// <summary>
    /// WPF dash lengths are multiples of the pen thickness, so at 1.5 the pattern is 15 on, 7.5
    /// off, 7.5 on, 7.5 off.
    /// </summary>
    private readonly Pen _bluePen = new(Brushes.Blue, 1.5)
    {
        DashStyle = new DashStyle() { Dashes = [10, 5, 5, 5], Offset = 5 }
    };
    private readonly Pen _arrowPen = new(ColorUtils.GetInvertedBrushColor(Brushes.Black), 1.5);
    private readonly Pen _targetPen = new(Brushes.Red, 1);
    private readonly Geometry _target = Geometry.Parse("M14.5711 1.13601L13.864 0.428902L11.0197 3.27318C8.9858 1.57557 6.0142 1.57557 3.98032 3.27318L1.13604 0.428902L0.428932 1.13601L3.27321 3.98029C1.5756 6.01417 1.5756 8.98577 3.27321 11.0196L0.428932 13.8639L1.13604 14.571L3.98032 11.7268C6.0142 13.4244 8.9858 13.4244 11.0197 11.7268L13.864 14.571L14.5711 13.8639L11.7268 11.0196C13.4244 8.98577 13.4244 6.01417 11.7268 3.98029L14.5711 1.13601ZM10.309 3.98386C8.67108 2.67201 6.32893 2.67201 4.69099 3.98386L7.5 6.79286L10.309 3.98386ZM8.20711 7.49997L11.0161 4.69096C12.328 6.32889 12.328 8.67105 11.0161 10.309L8.20711 7.49997ZM6.79289 7.49997L3.98389 4.69096C2.67204 6.3289 2.67204 8.67105 3.98389 10.309L6.79289 7.49997ZM4.69099 11.0161L7.5 8.20708L10.309 11.0161C8.67108 12.3279 6.32892 12.3279 4.69099 11.0161Z");

    protected override void OnRender(DrawingContext dc)
    {
        // The scope from BeginRender is disposed once the preview is drawn, including when drawing
        // throws.
        using (ColorUtils.BeginRender())
        {
            RenderPreview(dc);
        }
    }


    private void RenderPreview(DrawingContext dc)
    {
        // With ActualWidth 400, the center X is 260 when CenterTopDimension is set and 220
        // otherwise.
        RectangleWidth = ActualWidth / 2 + (CenterTopDimension ? LineSize / 2 : 20);
        RectangleHeight = ActualHeight / 2 + 50;

        // With the default FontSize 19, the center Y is ActualHeight/2 + 24.5 when
        // CenterTopDimension is set, otherwise ActualHeight/2 - 30, leaving room above for the top
        // labels.
        var center = new Point(RectangleWidth,
            ActualHeight / 2 + (CenterTopDimension ? LineHeight / 2 + FontSize / 2 : -LineHeight));
        // Order matters: the guides are drawn first so the target and dimension lines are painted
        // over them.
        DrawGreenRectangle(dc, center);
        DrawBlueRectangle(dc, center);
        DrawTarget(dc, center.X + 2, center.Y);
        DrawTopFeature(dc, center);
        DrawRightFeature(dc, center);
    }

    private void DrawTopFeature(DrawingContext dc, Point center)
    {
        var topLeft = new Point(center.X - LineSize, center.Y - LineHeight);
        var topRight = new Point(center.X, center.Y - LineHeight);
        // Two extension lines rise 20 past the dimension line, which runs 120 units left from the
        // center at 30 above it.
        dc.DrawLine(_arrowPen, center, new Point(center.X, topRight.Y - 20));
        dc.DrawLine(_arrowPen, topRight, topLeft);
        dc.DrawLine(_arrowPen, new Point(topLeft.X, center.Y), new Point(topLeft.X, topLeft.Y - 20));

        DrawAngleLine(dc, topLeft);
        DrawAngleLine(dc, topRight);

        var x = topRight.X - LineSize / 2;
        var y1 = topRight.Y - 27;
        var y2 = topRight.Y + 2;

        // DimensionOrder 0 puts the design text 27 above the line and the actual text 2 below; 1
        // swaps them; any other value puts both below.
        var designY = DimensionOrder == 0 ? y1 : y2;
        var actualY = DimensionOrder == 1 ? y1 : y2;

        if (HasDesignDimension)
        {
            var designText = GetTextToDraw(
                $"{GetShortText(DesignDimensionPrefix)}300{GetShortText(DesignDimensionPostfix)}", DesignDimensionBrush);
            // Subtracting half the text width centers the label on the line's midpoint, 60 left of
            // the center.
            dc.DrawText(designText, new Point(x - designText.Width / 2, designY));
        }

        if (HasActualDimension)
        {
            var actualText = GetTextToDraw(
                $"{GetShortText(ActualDimensionPrefix)}308{GetShortText(ActualDimensionPostfix)}" , ActualDimensionBrush);
            dc.DrawText(actualText, new Point(x - actualText.Width / 2, actualY));
        }

    }

    private void DrawRightFeature(DrawingContext dc, Point center)
    {
        if (!OnePointCorners)
        {
            return;
        }

        var bottomRight = new Point(center.X + LineHeight, center.Y + LineSize);
        var topRight = new Point(center.X + LineHeight, center.Y);
        dc.DrawLine(_arrowPen, center, new Point(topRight.X + 20, topRight.Y));
        dc.DrawLine(_arrowPen, topRight, bottomRight);
        dc.DrawLine(_arrowPen, new Point(center.X, bottomRight.Y), new Point(bottomRight.X + 20, bottomRight.Y));

        // Rotating the tick by 90 degrees about each end turns it into the opposite diagonal,
        // matching the vertical dimension line.
        dc.PushTransform(new RotateTransform(90, bottomRight.X, bottomRight.Y));
        DrawAngleLine(dc, bottomRight);
        dc.Pop();
        dc.PushTransform(new RotateTransform(90, topRight.X, topRight.Y));
        DrawAngleLine(dc, topRight);
        dc.Pop();

        // Labels follow the same DimensionOrder rule as the top dimension but along X: 27 left or
        // 2 right of the vertical line, centered on its midpoint 60 below the center.
        var y = topRight.Y + LineSize / 2;
        var x1 = topRight.X - 27;
        var x2 = topRight.X + 2;

        var designX = DimensionOrder == 0 ? x1 : x2;
        var actualX = DimensionOrder == 1 ? x1 : x2;

        if (HasDesignDimension)
        {
            var designText = GetTextToDraw(
                $"{GetShortText(DesignDimensionPrefix)}300{GetShortText(DesignDimensionPostfix)}",
                DesignDimensionBrush);
            // A 270 degree rotation about the anchor makes the label read bottom to top beside the
            // vertical line.
            dc.PushTransform(new RotateTransform(270, designX, y));
            dc.DrawText(designText, new Point(designX - designText.Width / 2, y));
            dc.Pop();
        }

        if (HasActualDimension)
        {
            var actualText = GetTextToDraw(
                $"{GetShortText(ActualDimensionPrefix)}297{GetShortText(ActualDimensionPostfix)}" ,
                ActualDimensionBrush);
            dc.PushTransform(new RotateTransform(270, actualX, y));
            dc.DrawText(actualText, new Point(actualX - actualText.Width / 2, y));
            dc.Pop();
        }
    }

    private void DrawGreenRectangle(DrawingContext dc, Point center)
    {
        dc.DrawLine(_greenPen, new Point(center.X - RectangleWidth, center.Y), center);
        dc.DrawLine(_greenPen, new Point(center.X, center.Y + RectangleHeight), center);
    }

    private void DrawBlueRectangle(DrawingContext dc, Point center)
    {
        // Dashed guides sit 120 units from the center: a horizontal line across the full width and
        // a vertical line that overshoots the top and bottom by 15.
        dc.DrawLine(_bluePen, new Point(0, center.Y + LineSize), new Point(ActualWidth, center.Y + LineSize));
        dc.DrawLine(_bluePen, new Point(center.X - LineSize, -15),
            new Point(center.X - LineSize, ActualHeight + 15));
    }

    private void DrawTarget(DrawingContext dc, double offsetX, double offsetY)
    {
        // The scale is pushed after the translation, so the glyph is shrunk to 75% around its own
        // origin and then placed at the offset; the two Pops undo both in reverse.
        dc.PushTransform(new TranslateTransform(offsetX, offsetY));
        dc.PushTransform(new ScaleTransform(0.75, 0.75));
        dc.DrawDrawing(new GeometryDrawing(null, _targetPen, _target));
        dc.Pop();
        dc.Pop();
    }

    private void DrawAngleLine(DrawingContext dc, Point center)
    {
        // Short diagonal tick spanning 10 units each way on both axes around the given point.
        dc.DrawLine(_arrowPen,
            new Point(center.X - 10, center.Y + 10),
            new Point(center.X + 10, center.Y - 10));
    }

    string GetShortText(string str)
    {
        // Null, blank or strings under five characters pass through unchanged; longer ones are cut
        // to four, so "ABCDEF" becomes "ABCD". A null result interpolates as empty text.
        if (str.IsNullOrWhiteSpace() || str.Length < 5)
        {
            return str;
        }

        return str.Substring(0, 4);
    }

    /// <summary>
    /// Null text becomes empty; the label uses Verdana at the control's FontSize and the DPI scale
    /// of this visual, so it is measured for the current display.
    /// </summary>
    private FormattedText GetTextToDraw(string value, Brush brush) => new(
        value ?? string.Empty,
        CultureInfo.CurrentUICulture,
        FlowDirection.LeftToRight,
        new Typeface("Verdana"),
        FontSize,
        brush,
        VisualTreeHelper.GetDpi(this).PixelsPerDip);
}
