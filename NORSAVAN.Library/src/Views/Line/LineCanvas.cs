/*
 * Draws a fixed preview of line-marking options: an outline open on the left with its corner at
 * half the control's width, target symbols, dimension arrows with sample numbers, and optional
 * elevation labels. Most dependency properties use AffectsRender, so changing them re-runs
 * OnRender, which wraps RenderPreview in a ColorUtils render scope. RenderPreview places the edges
 * from the actual size, trimming them where side labels would overlap, then passes the top and
 * bottom corners to DrawTopFeature2 and DrawBottomFeature2. Those call CreateArrow and
 * CreateAltitude, which format numbers through GetValueWithPrecision.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NORSAVAN.Common.Extensions;
using NORSAVAN.Model.Enums;
using NORSAVAN.Library.CadUtils;
using NORSAVAN.Common.Reflection;
using NORSAVAN.Presentation.Extensions;
namespace NORSAVAN.Library.Views.Line
{
    using Point = System.Windows.Point;
    public class LineCanvas : Control
    {
        /// <summary>
        /// Number of decimal places for every drawn number; 0 switches to rounding down to a whole
        /// number, see GetValueWithPrecision.
        /// </summary>
        public static readonly DependencyProperty PrecisionProperty = DependencyProperty.Register(
            nameof(Precision), typeof(int), typeof(LineCanvas), new FrameworkPropertyMetadata(0) { AffectsRender = true });

        /// <summary>
        /// Read only through ArrowOffsetInternal, which parses it with the current culture; drawing
        /// tests only whether the result is zero, so null or unparsable text counts as zero and "5"
        /// draws like "40".
        /// </summary>
        public static readonly DependencyProperty ArrowOffsetProperty = DependencyProperty.Register(
            nameof(ArrowOffset), typeof(string), typeof(LineCanvas), new FrameworkPropertyMetadata(null) { AffectsRender = true });

        /// <summary>
        /// Not registered with AffectsRender, so changing it alone does not redraw; CreateAltitude
        /// uses only the sign of its parsed value.
        /// </summary>
        public static readonly DependencyProperty EffectiveElevationOffsetProperty = DependencyProperty.Register(
            nameof(EffectiveElevationOffset), typeof(string), typeof(LineCanvas), new FrameworkPropertyMetadata("0", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static readonly DependencyProperty PlanTextBrushProperty = DependencyProperty.Register(
            nameof(PlanTextBrush), typeof(Brush), typeof(LineCanvas), new FrameworkPropertyMetadata(null) { AffectsRender = true });

        /// <summary>
        /// Side labels cut the arrow length from 58 to 29, switch CreateArrow to direction-based
        /// text placement and enable the edge trimming in RenderPreview.
        /// </summary>
        public static readonly DependencyProperty PlaceLabelOnTheSideProperty = DependencyProperty.Register(
            nameof(PlaceLabelOnTheSide), typeof(bool), typeof(LineCanvas), new FrameworkPropertyMetadata(false) { AffectsRender = true });

        /// <summary>
        /// Registered under the name ArrowType, matching the wrapper property, so bindings use
        /// ArrowType rather than the field's name.
        /// </summary>
        public static readonly DependencyProperty ArrowDesignProperty = DependencyProperty.Register(
            nameof(ArrowType), typeof(ArrowTypeEnum), typeof(LineCanvas), new FrameworkPropertyMetadata(ArrowTypeEnum.Open) { AffectsRender = true });

        public static readonly DependencyProperty HasElevationDeviationProperty = DependencyProperty.Register(
            nameof(HasElevationDeviation), typeof(bool), typeof(LineCanvas), new FrameworkPropertyMetadata(false) { AffectsRender = true });

        public static readonly DependencyProperty ElevationTextBrushProperty = DependencyProperty.Register(
            nameof(ElevationTextBrush), typeof(Brush), typeof(LineCanvas), new FrameworkPropertyMetadata(null) { AffectsRender = true });

        /// <summary>
        /// For an elevation of exactly zero, any value other than Zero prefixes the first character
        /// of its description.
        /// </summary>
        public static readonly DependencyProperty ZeroTypeProperty = DependencyProperty.Register(
            nameof(ZeroType), typeof(ZeroTypeEnum), typeof(LineCanvas), new FrameworkPropertyMetadata(default(ZeroTypeEnum)) { AffectsRender = true });

        public static readonly DependencyProperty LabelTypeProperty = DependencyProperty.Register(
            nameof(LabelType), typeof(LabelTypeEnum), typeof(LineCanvas), new FrameworkPropertyMetadata(default(LabelTypeEnum)) { AffectsRender = true });

        /// <summary>
        /// Adds a vertical arrow at the top corner and lets RenderPreview shorten the right edge
        /// around it.
        /// </summary>
        public static readonly DependencyProperty OnePointCornersProperty = DependencyProperty.Register(
            nameof(OnePointCorners), typeof(bool), typeof(LineCanvas), new FrameworkPropertyMetadata(false) { AffectsRender = true });

        /// <summary>
        /// The drawing code tests Inside, Outside and ToThePoint; a value matching none of its
        /// branches takes the last fallback, a zero shift.
        /// </summary>
        public static readonly DependencyProperty ArrowMarkLocationProperty = DependencyProperty.Register(
            nameof(ArrowMarkLocation), typeof(ArrowMarkLocationEnum), typeof(LineCanvas), new FrameworkPropertyMetadata(default(ArrowMarkLocationEnum)) { AffectsRender = true });
        public int Precision
        {
            get => (int)GetValue(PrecisionProperty);
            set => SetValue(PrecisionProperty, value);
        }

        public string ArrowOffset
        {
            get => (string)GetValue(ArrowOffsetProperty);
            set => SetValue(ArrowOffsetProperty, value);
        }

        public string EffectiveElevationOffset
        {
            get => (string)GetValue(EffectiveElevationOffsetProperty);
            set => SetValue(EffectiveElevationOffsetProperty, value);
        }

        /// <summary>
        /// Returns the stored brush passed through GetInvertedBrushColor, not the brush that was
        /// set; the cast requires a SolidColorBrush. ElevationTextBrush works the same way.
        /// </summary>
        public Brush PlanTextBrush
        {
            get => ((SolidColorBrush)GetValue(PlanTextBrushProperty)).GetInvertedBrushColor();
            set => SetValue(PlanTextBrushProperty, value);
        }

        public bool PlaceLabelOnTheSide
        {
            get => (bool)GetValue(PlaceLabelOnTheSideProperty);
            set => SetValue(PlaceLabelOnTheSideProperty, value);
        }

        public ArrowTypeEnum ArrowType
        {
            get => (ArrowTypeEnum)GetValue(ArrowDesignProperty);
            set => SetValue(ArrowDesignProperty, value);
        }

        public bool HasElevationDeviation
        {
            get => (bool)GetValue(HasElevationDeviationProperty);
            set => SetValue(HasElevationDeviationProperty, value);
        }

        public Brush ElevationTextBrush
        {
            get => ((SolidColorBrush)GetValue(ElevationTextBrushProperty)).GetInvertedBrushColor();
            set => SetValue(ElevationTextBrushProperty, value);
        }

        public ZeroTypeEnum ZeroType
        {
            get => (ZeroTypeEnum)GetValue(ZeroTypeProperty);
            set => SetValue(ZeroTypeProperty, value);
        }

        public LabelTypeEnum LabelType
        {
            get => (LabelTypeEnum)GetValue(LabelTypeProperty);
            set => SetValue(LabelTypeProperty, value);
        }

        public bool OnePointCorners
        {
            get => (bool)GetValue(OnePointCornersProperty);
            set => SetValue(OnePointCornersProperty, value);
        }

        public ArrowMarkLocationEnum ArrowMarkLocation
        {
            get => (ArrowMarkLocationEnum)GetValue(ArrowMarkLocationProperty);
            set => SetValue(ArrowMarkLocationProperty, value);
        }

        private readonly Pen _rectanglePen = new Pen(Brushes.Chartreuse, 1.5);
        private readonly Pen _arrowPen = new Pen(Brushes.Black.GetInvertedBrushColor(), 1.5);
        private readonly Pen _targetPen = new Pen(Brushes.Red, 1);
        /// <summary>
        /// Outline of the target symbol, stroked with _targetPen and drawn by DrawTarget at
        /// three-quarter size.
        /// </summary>
        private readonly Geometry _target = Geometry.Parse("M14.5711 1.13601L13.864 0.428902L11.0197 3.27318C8.9858 1.57557 6.0142 1.57557 3.98032 3.27318L1.13604 0.428902L0.428932 1.13601L3.27321 3.98029C1.5756 6.01417 1.5756 8.98577 3.27321 11.0196L0.428932 13.8639L1.13604 14.571L3.98032 11.7268C6.0142 13.4244 8.9858 13.4244 11.0197 11.7268L13.864 14.571L14.5711 13.8639L11.7268 11.0196C13.4244 8.98577 13.4244 6.01417 11.7268 3.98029L14.5711 1.13601ZM10.309 3.98386C8.67108 2.67201 6.32893 2.67201 4.69099 3.98386L7.5 6.79286L10.309 3.98386ZM8.20711 7.49997L11.0161 4.69096C12.328 6.32889 12.328 8.67105 11.0161 10.309L8.20711 7.49997ZM6.79289 7.49997L3.98389 4.69096C2.67204 6.3289 2.67204 8.67105 3.98389 10.309L6.79289 7.49997ZM4.69099 11.0161L7.5 8.20708L10.309 11.0161C8.67108 12.3279 6.32892 12.3279 4.69099 11.0161Z");
        /// <summary>
        /// The outline's right corner sits at half the current width; the horizontal edges run from
        /// x = 0 to it.
        /// </summary>
        private double RectangleWidth => ActualWidth / 2;
        private readonly double RectangleHeight = 150;
        /// <summary>
        /// Gap added around arrows and edge stubs only when ArrowOffset parses to a nonzero value.
        /// </summary>
        private readonly double SideOffset = 13;
        private readonly double TextAboveLineOffset = 22;
        private readonly double LongArrowLength = 58;
        private readonly double ShortArrowLength = 29;
        private readonly double LeftRightTextOffset = 0;
        private readonly double SmallHorizontalTextOffset = 0;
        private readonly double SmallVerticalTextOffset = 0;
        private readonly double TopBottomTextOffset = 0;
        private double ArrowLength => PlaceLabelOnTheSide ? ShortArrowLength : LongArrowLength;
        private double ArrowOffsetInternal => double.TryParse(ArrowOffset, out double offset) ? offset : 0;
        private bool FillArrow => ArrowType == ArrowTypeEnum.Painted;
        public LineCanvas()
        {
            FontSize = 19;
            Focusable = false;
            // Removing the error template stops WPF from drawing its validation adorner around the
            // control.
            Validation.SetErrorTemplate(this, null);
        }

        protected override void OnRender(DrawingContext dc)
        {
            using (ColorUtils.BeginRender())
            {
                RenderPreview(dc);
            }
        }

        private void RenderPreview(DrawingContext dc)
        {
            // The outline is centred 30 below the middle, and the int cast truncates. Example:
            // height 400 and width 600 give mid 230, edges at y 155 and 305, corner at x 300.
            int mid = (int)(ActualHeight / 2) + 30;
            Point topLeft = new Point(RectangleWidth, mid - RectangleHeight / 2);
            Point bottomRight = new Point(RectangleWidth, mid + RectangleHeight / 2);
            // topRight has the same coordinates as topLeft, since both use RectangleWidth and the
            // top row.
            Point topRight = new Point(bottomRight.X, topLeft.Y);

            // Formatted only for its width, which the trimming subtracts; the top arrow formats
            // the same sample again when drawing.
            FormattedText firstElevation = GetTextToDraw(3.2589754, PlanTextBrush);

            // With side labels and Inside marks, the top edge stops short of the arrow and its label so
            // they do not overlap; the extra SideOffset gap applies only when an offset is set.
            double maxOffset = PlaceLabelOnTheSide && ArrowMarkLocation == ArrowMarkLocationEnum.Inside ? bottomRight.X - ArrowLength - LeftRightTextOffset - firstElevation.Width - (ArrowOffsetInternal == 0 ? 0 : SideOffset) : bottomRight.X;
            dc.DrawLine(_rectanglePen, new Point(0, topLeft.Y), new Point(maxOffset, topLeft.Y));

            // Example with offset "5", side labels and Inside: the top edge ends at 300 - 29 - w -
            // 13, this stub covers 287 to 300, and the arrow and its label of width w fill the
            // gap.
            if (PlaceLabelOnTheSide && ArrowOffsetInternal != 0 && ArrowMarkLocation == ArrowMarkLocationEnum.Inside)
            {
                dc.DrawLine(_rectanglePen, new Point(bottomRight.X - SideOffset, topLeft.Y), topRight);
            }

            FormattedText secondElevation = GetTextToDraw(2.4392475, PlanTextBrush);
            // Unlike the stub above, this one is drawn for ToThePoint as well as Inside: it drops
            // SideOffset down from the corner.
            if (OnePointCorners && PlaceLabelOnTheSide && ArrowOffsetInternal != 0 && ArrowMarkLocation != ArrowMarkLocationEnum.Outside)
            {
                dc.DrawLine(_rectanglePen, topRight, new Point(bottomRight.X, topLeft.Y + SideOffset));
            }

            // With one-point corners and side labels, the right edge starts below the arrow and its
            // label; otherwise it runs from the top corner.
            var minOffset = OnePointCorners && PlaceLabelOnTheSide && ArrowMarkLocation != ArrowMarkLocationEnum.Outside
                ? topRight.Y + ArrowLength + LeftRightTextOffset + secondElevation.Width + (ArrowOffsetInternal == 0 ? 0 : SideOffset)
                : topRight.Y;
            dc.DrawLine(_rectanglePen, new Point(topRight.X, minOffset), bottomRight);

            dc.DrawLine(_rectanglePen, new Point(0, bottomRight.Y), bottomRight);

            DrawTopFeature2(dc, topLeft);
            // The bottom feature is anchored 40 above the bottom corner, not at it.
            DrawBottomFeature2(dc, new Point(bottomRight.X, bottomRight.Y - 40));
        }

        private void DrawTopFeature2(DrawingContext dc, Point center)
        {
            // DrawTarget only translates, so the symbol's origin lands 2 above the corner. Only
            // Inside shifts the arrow: with side labels and an offset, the origin sits 55 back and
            // CreateArrow starts at 42 back, ending 13 short of the corner, the same gap the edge
            // stub leaves.
            DrawTarget(dc, center.X, center.Y - 2);
            // The arrow origin moves back by the arrow length, or by length plus both side gaps,
            // so that for Inside the arrow tip finishes at the corner; ToThePoint and Outside draw
            // from the corner itself.
            CreateArrow(dc,
                center.GetPointOnDirection(0, ArrowOffsetInternal == 0 && ArrowMarkLocation == ArrowMarkLocationEnum.Inside ? -ArrowLength
                                         : ArrowOffsetInternal == 0 && ArrowMarkLocation == ArrowMarkLocationEnum.ToThePoint ? 0
                                         : ArrowOffsetInternal != 0 && ArrowMarkLocation == ArrowMarkLocationEnum.ToThePoint ? 0
                                         : ArrowOffsetInternal != 0 && ArrowMarkLocation == ArrowMarkLocationEnum.Inside ? -ArrowLength - SideOffset * 2
                                         : 0),
                        center,
                        0,
                        3.2589754,
                        TopBottomTextOffset);

            // The vertical arrow at angle 90 uses the second sample and a label offset of -23;
            // only Outside moves its origin along -90, by the arrow length plus 26 with an offset.
            if (OnePointCorners)
            {
                CreateArrow(dc,
                    center.GetPointOnDirection(-90, ArrowOffsetInternal == 0 && ArrowMarkLocation == ArrowMarkLocationEnum.Outside ? ArrowLength
                                             : ArrowOffsetInternal == 0 && ArrowMarkLocation == ArrowMarkLocationEnum.ToThePoint ? 0
                                             : ArrowOffsetInternal != 0 && ArrowMarkLocation == ArrowMarkLocationEnum.Outside ? ArrowLength + SideOffset * 2
                                             : ArrowOffsetInternal != 0 && ArrowMarkLocation == ArrowMarkLocationEnum.ToThePoint ? 0
                                             : 0),
                    center,
                    90,
                    2.4392475,
                    TopBottomTextOffset - 23);
            }

            // The elevation label points left for Inside and right otherwise, keeping it on the side
            // away from the arrow.
            if (ArrowMarkLocation == ArrowMarkLocationEnum.Inside)
            {
                // The top label uses value 0, so it reads as zero, prefixed as ZeroType dictates.
                CreateAltitude(dc, center, -1, 0);
            }
            else
            {
                CreateAltitude(dc, center, 1, 0);
            }
        }

        private void DrawBottomFeature2(DrawingContext dc, Point center)
        {
            // The bottom target is drawn 10 left of and 5 above the anchor.
            DrawTarget(dc, center.X - 10, center.Y - 5);
            // Pointing along 180, for Outside the origin moves along 0 by the arrow length, plus
            // 26 with an offset, so the tip ends at the anchor, or 13 short of it; other locations
            // start at the anchor.
            CreateArrow(dc,
                center.GetPointOnDirection(0, ArrowOffsetInternal == 0 && ArrowMarkLocation == ArrowMarkLocationEnum.Outside ? ArrowLength
                                            : ArrowOffsetInternal == 0 && ArrowMarkLocation == ArrowMarkLocationEnum.ToThePoint ? 0
                                            : ArrowOffsetInternal != 0 && ArrowMarkLocation == ArrowMarkLocationEnum.Outside ? ArrowLength + SideOffset * 2
                                            : ArrowOffsetInternal != 0 && ArrowMarkLocation == ArrowMarkLocationEnum.ToThePoint ? 0
                                            : 0),
                    center,
                    180,
                    2.715434,
                    TopBottomTextOffset);
            // Chosen by Outside here but by Inside at the top, so ToThePoint gives normalX 1 at
            // the top and -1 at the bottom.
            if (ArrowMarkLocation == ArrowMarkLocationEnum.Outside)
            {
                CreateAltitude(dc, center, 1, 2.0493693);
            }
            else
            {
                CreateAltitude(dc, center, -1, 2.0493693);
            }
        }

        /// <summary>
        /// Draws one dimension arrow with its sample label. center is the caller's shifted origin
        /// and center2 the feature's anchor. The start is the origin, or SideOffset along angle
        /// with an offset, and the head sits ArrowLength further, rotated by angle + 90 and filled
        /// only for Painted. The text is drawn rotated by angle.
        /// </summary>
        private void CreateArrow(DrawingContext dc, Point center, Point? center2, double angle, double value, double topbottom)
        {
            var dimension = GetTextToDraw(value, PlanTextBrush);

            var arrowStart = ArrowOffsetInternal == 0 ? center :center.GetPointOnDirection(angle, SideOffset);
            var arrowEnd = arrowStart.GetPointOnDirection(angle, ArrowLength);

            dc.DrawArrow(_arrowPen, arrowStart, arrowEnd, arrowEnd, angle + 90, FillArrow);
            var position = PlaceLabelOnTheSide
                ? dimension.GetTextPositionOnArrowDirection(arrowStart, arrowEnd, center, center2, SmallHorizontalTextOffset, SmallVerticalTextOffset)
                : dimension.GetTextPositionOnArrow(arrowStart, arrowEnd, LeftRightTextOffset, topbottom);
            dc.InsertText(dimension, position, angle);
        }

        /// <summary>
        /// Draws an elevation label for value with an optional callout; normalX, 1 or -1, puts the
        /// bend 25 across toward -normalX and 30 below center. With Precision 2, 2.0493693 becomes
        /// "+2.05"; values from 0 to 0.01 get no plus.
        /// </summary>
        private void CreateAltitude(DrawingContext dc, Point center, int normalX, double value)
        {
            if (!HasElevationDeviation)
            {
                return;
            }

            string hValue = value > 0.01 ? "+" + GetValueWithPrecision(value, Precision) : GetValueWithPrecision(value, Precision);

            // Only an exact zero is prefixed; with Precision 0 it reads as the prefix character
            // followed by "0".
            if (value == 0 && ZeroType != ZeroTypeEnum.Zero)
            {
                hValue = ZeroType.GetDescription(false).Substring(0, 1) + hValue;
            }

            var dimension = GetTextToDraw(hValue, ElevationTextBrush);

            var isUp = normalX > 0;

            var start = new Point(center.X - 25 * normalX, center.Y + 30);
            var end = isUp ? start.GetPointOnDirection(180, dimension.Width) : start.GetPointOnDirection(0, dimension.Width);
            // The text's top-left goes 22 above the line, at end.X when isUp and start.X
            // otherwise, so it spans the segment between the two points.
            var textPosition = new Point(isUp ? end.X : start.X, start.Y - TextAboveLineOffset);

            // The leader lines are drawn only for Callout labels; other label types show the text
            // alone.
            if (LabelType == LabelTypeEnum.Callout)
            {
                var elevationStart = center;
                // Math.Sign reduces the offset to -1, 0 or 1, so a zero offset or a failed parse
                // leaves the leader at center; normalX -1 with offset 2.5 subtracts 13 from X.
                if (EffectiveElevationOffset.TryToDouble(out double offset))
                {
                    elevationStart.X += normalX * Math.Sign(offset) * SideOffset;
                }

                dc.DrawLine(_arrowPen, elevationStart, start);
                dc.DrawLine(_arrowPen, start, end);
            }

            dc.DrawText(dimension, textPosition);
        }

        private void DrawTarget(DrawingContext dc, double offsetX, double offsetY)
        {
            // The scale is pushed after the translation, so the symbol shrinks about its own
            // origin while the offset stays unscaled; both Pops restore the context.
            dc.PushTransform(new TranslateTransform(offsetX, offsetY));
            dc.PushTransform(new ScaleTransform(0.75, 0.75));

            dc.DrawDrawing(new GeometryDrawing(null, _targetPen, _target));

            dc.Pop();
            dc.Pop();
        }

        private FormattedText GetTextToDraw(double value, Brush brush)
        {
            return GetTextToDraw(GetValueWithPrecision(value, Precision), brush);
        }

        private FormattedText GetTextToDraw(string value, Brush brush)
        {
            // Text uses Verdana, the current UI culture, the control's FontSize and its DPI scale,
            // so measured widths match what is drawn.
            return new FormattedText(value, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, new Typeface("Verdana"),
                FontSize, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        }

        private string GetValueWithPrecision(double value, int precision)
        {
            // Precision 0 floors instead of rounding: 3.2589754 gives "3" and 2.715434 gives "2".
            // Otherwise the format rounds, so Precision 2 gives "3.26".
            var result = precision == 0 ? Math.Floor(value).ToString() : value.ToString("0." + '0'.Repeat(precision));
            // Commas become dots so cultures with a comma decimal separator still show a dot.
            return result.Replace(",", ".");
        }
    }
}
