/*
 * Renders a preview of two stacked point symbols for a WPF view. The dependency properties feed
 * OnRender. RenderPreview fixes an upper and a lower anchor and hands each to its feature method.
 * Those methods shift the anchor for Bottom and Left, draw the target and circle, and then add
 * arrows through CreateArrow and elevation labels through CreateAltitude, using the direction to
 * choose angles. Both paths share the pens, the parsed geometry, the size fields and
 * GetValueWithPrecision, so one change to these moves both symbols.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NORSAVAN.Common.Extensions;
using NORSAVAN.Common.Reflection;
using NORSAVAN.Library.CadUtils;
using NORSAVAN.Presentation.Controls;
using NORSAVAN.Presentation.Extensions;
using NORSAVAN.Model.Enums;

namespace NORSAVAN.Library.Views.Point
{
    using Point = System.Windows.Point;

    public class PointCanvas : Control
    {
        /// <summary>
        /// Every dependency property below is registered with AffectsRender, so setting any of them
        /// invalidates the visual and OnRender runs again.
        /// </summary>
        public static readonly DependencyProperty PrecisionProperty =
            DependencyProperty.Register(nameof(Precision), typeof(int), typeof(PointCanvas),
                                        new FrameworkPropertyMetadata(0) { AffectsRender = true });

        public static readonly DependencyProperty SplitLabelsProperty =
            DependencyProperty.Register(nameof(SplitLabels), typeof(bool), typeof(PointCanvas),
                                        new FrameworkPropertyMetadata(false) { AffectsRender = true });

        /// <summary>
        /// Held as a string and parsed only when read through ArrowOffsetInternal.
        /// </summary>
        public static readonly DependencyProperty ArrowOffsetProperty =
            DependencyProperty.Register(nameof(ArrowOffset), typeof(string), typeof(PointCanvas),
                                        new FrameworkPropertyMetadata(null) { AffectsRender = true });

        /// <summary>
        /// Defaults to "0", which makes a parented elevation leader start at the circle's centre
        /// rather than at its rim.
        /// </summary>
        public static readonly DependencyProperty EffectiveElevationOffsetProperty =
            DependencyProperty.Register(nameof(EffectiveElevationOffset), typeof(string), typeof(PointCanvas),
                                        new FrameworkPropertyMetadata("0", FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty PlanTextBrushProperty =
            DependencyProperty.Register(nameof(PlanTextBrush), typeof(Brush), typeof(PointCanvas),
                                        new FrameworkPropertyMetadata(null) { AffectsRender = true });

        public static readonly DependencyProperty PlaceLabelOnTheSideProperty =
            DependencyProperty.Register(nameof(PlaceLabelOnTheSide), typeof(bool), typeof(PointCanvas),
                                        new FrameworkPropertyMetadata(false) { AffectsRender = true });

        public static readonly DependencyProperty ArrowDirectionProperty =
            DependencyProperty.Register(nameof(ArrowDirection), typeof(ArrowDirectionEnum), typeof(PointCanvas),
                                        new FrameworkPropertyMetadata(ArrowDirectionEnum.Top) { AffectsRender = true });

        public static readonly DependencyProperty ArrowTypeProperty =
            DependencyProperty.Register(nameof(ArrowType), typeof(ArrowTypeEnum), typeof(PointCanvas),
                                        new FrameworkPropertyMetadata(ArrowTypeEnum.Default) { AffectsRender = true });

        public static readonly DependencyProperty HasElevationDeviationProperty =
            DependencyProperty.Register(nameof(HasElevationDeviation), typeof(bool), typeof(PointCanvas),
                                        new FrameworkPropertyMetadata(false) { AffectsRender = true });

        public static readonly DependencyProperty ElevationTextBrushProperty =
            DependencyProperty.Register(nameof(ElevationTextBrush), typeof(Brush), typeof(PointCanvas),
                                        new FrameworkPropertyMetadata(null) { AffectsRender = true });

        public static readonly DependencyProperty ZeroTypeProperty =
            DependencyProperty.Register(nameof(ZeroType), typeof(ZeroTypeEnum), typeof(PointCanvas),
                                        new FrameworkPropertyMetadata(ZeroTypeEnum.Coordinated) { AffectsRender = true });

        public static readonly DependencyProperty LabelTypeProperty =
            DependencyProperty.Register(nameof(LabelType), typeof(LabelTypeEnum), typeof(PointCanvas),
                                        new FrameworkPropertyMetadata(default(LabelTypeEnum)) { AffectsRender = true });

        private readonly Pen _circlePen = new(Brushes.Chartreuse, 2);
        /// <summary>
        /// Shared by the arrows and by the elevation leader and underline lines.
        /// </summary>
        private readonly Pen _arrowPen  = new(Brushes.Black.GetInvertedBrushColor(), 1.5);
        private readonly Pen _targetPen = new(Brushes.Red, 1);

        private readonly Geometry _target =
            Geometry.Parse(
                           "M14.5711 1.13601L13.864 0.428902L11.0197 3.27318C8.9858 1.57557 6.0142 1.57557 3.98032 3.27318L1.13604 0.428902L0.428932 1.13601L3.27321 3.98029C1.5756 6.01417 1.5756 8.98577 3.27321 11.0196L0.428932 13.8639L1.13604 14.571L3.98032 11.7268C6.0142 13.4244 8.9858 13.4244 11.0197 11.7268L13.864 14.571L14.5711 13.8639L11.7268 11.0196C13.4244 8.98577 13.4244 6.01417 11.7268 3.98029L14.5711 1.13601ZM10.309 3.98386C8.67108 2.67201 6.32893 2.67201 4.69099 3.98386L7.5 6.79286L10.309 3.98386ZM8.20711 7.49997L11.0161 4.69096C12.328 6.32889 12.328 8.67105 11.0161 10.309L8.20711 7.49997ZM6.79289 7.49997L3.98389 4.69096C2.67204 6.3289 2.67204 8.67105 3.98389 10.309L6.79289 7.49997ZM4.69099 11.0161L7.5 8.20708L10.309 11.0161C8.67108 12.3279 6.32892 12.3279 4.69099 11.0161Z");

        /// <summary>
        /// Used as the circle radius, as the step from the centre to an offset arrow's start, and
        /// as the rim distance for elevation leaders.
        /// </summary>
        private readonly double CircleRadius        = 13;
        private readonly double TextAboveLineOffset = 22;
        private readonly double LongArrowLength      = 58;
        private readonly double ShortArrowLength     = 29;
        private readonly double LeftRightTextOffset = 5;
        private readonly double SmallHorizontalTextOffset;
        private readonly double SmallVerticalTextOffset;
        private readonly double TopBottomTextOffset;

        /// <summary>
        /// GetTextToDraw reads the font size of 19 for every label. A null error template stops WPF
        /// validation from drawing an adorner around the control.
        /// </summary>
        public PointCanvas()
        {
            FontSize = 19;
            Focusable = false;
            Validation.SetErrorTemplate(this, null);
        }

        #region Propriedades

        public int Precision
        {
            get => (int)GetValue(PrecisionProperty);
            set => SetValue(PrecisionProperty, value);
        }

        public bool SplitLabels
        {
            get => (bool)GetValue(SplitLabelsProperty);
            set => SetValue(SplitLabelsProperty, value);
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
        /// The getter casts the stored value to SolidColorBrush and returns what
        /// GetInvertedBrushColor gives for it, so it does not return the brush that was set.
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

        public ArrowDirectionEnum ArrowDirection
        {
            get => (ArrowDirectionEnum)GetValue(ArrowDirectionProperty);
            set => SetValue(ArrowDirectionProperty, value);
        }

        public ArrowTypeEnum ArrowType
        {
            get => (ArrowTypeEnum)GetValue(ArrowTypeProperty);
            set => SetValue(ArrowTypeProperty, value);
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

        /// <summary>
        /// Arrows are 29 units long when labels sit beside them and 58 when labels sit on them.
        /// </summary>
        private double ArrowLength => PlaceLabelOnTheSide ? ShortArrowLength : LongArrowLength;

        /// <summary>
        /// Falls back to 0 when ArrowOffset is null or TryToDouble fails. A result of 0 makes
        /// CreateArrow start arrows at the circle's centre.
        /// </summary>
        private double ArrowOffsetInternal => ArrowOffset.TryToDouble(out var value) ? value : 0;

        private bool FillArrow => ArrowType == ArrowTypeEnum.Filled;
        #endregion

        /// <summary>
        /// RenderPreview runs inside the scope returned by ColorUtils.BeginRender. The using block
        /// disposes that scope after drawing, even if drawing throws.
        /// </summary>
        protected override void OnRender(DrawingContext dc)
        {
            using (ColorUtils.BeginRender()) RenderPreview(dc);
        }

        private void RenderPreview(DrawingContext dc)
        {
            // The cast to int truncates, so an odd width of 301 gives a centre x of 150.
            var centerx = (int)(ActualWidth / 2);
            var centery = (int)(ActualHeight / 2);

            // Tells the background item whether the canvas is rotated. Only the Bottom direction
            // counts as rotated, and every other direction resets the flag to false.
            if (Tag is CanvasBackgroundItem item)
            {
                if (ArrowDirection == ArrowDirectionEnum.Bottom)
                {
                    item.CanvasRotated = true;
                }
                else
                {
                    item.CanvasRotated = false;
                }
            }
            // Both anchors sit CircleRadius plus this offset from the middle. For a height of 400
            // with SplitLabels off, the top anchor is at y 200 − (13 + 90) = 97 and the bottom
            // anchor at 303.
            var labelOffset = SplitLabels ? 15 : 90;
            var topCenter = new Point(centerx, centery - (CircleRadius + labelOffset));
            var bottomCenter = new Point(centerx, centery + (CircleRadius + labelOffset));

            // Only the Left direction gets a blue guide line that runs 150 units each way from the
            // middle, along −45° and 135°.
            if (ArrowDirection == ArrowDirectionEnum.Left)
            {
                var center = new Point(centerx, centery);
                dc.DrawLine(new Pen(Brushes.Blue, 1),
                            center.GetPointOnDirection(-45, 150),
                            center.GetPointOnDirection(135, 150));
            }

            DrawTopFeatureV2(dc, topCenter);
            DrawBottomFeatureV2(dc, bottomCenter);
        }

        private void DrawTopFeatureV2(DrawingContext dc, Point center)
        {
            // For Bottom and Left, the anchor moves 20 units along 135° before anything is drawn,
            // so the circle, arrows and labels all use the moved point. The target's nudge then
            // differs from the unmoved case.
            if (ArrowDirection == ArrowDirectionEnum.Bottom || ArrowDirection == ArrowDirectionEnum.Left)
            {
                if (SplitLabels)
                    center = center.GetPointOnDirection(135, 20);
                else
                    center = center.GetPointOnDirection(135, 20);
                var newCenter = center;
                DrawTarget(dc, newCenter.X + 2, newCenter.Y - 7);
            }
            else
            {
                DrawTarget(dc, center.X, center.Y - 2);
            }
            DrawCircle(dc, center);


            // Right draws a single arrow at 20°, with a null second centre, plus an elevation
            // label at (40, −40), and then stops.
            if (ArrowDirection == ArrowDirectionEnum.Right)
            {
                CreateArrow(dc, center, null, 20, 4.0401114);
                CreateAltitude(dc, center, 40, -40, false, 0);
                return;
            }

            // Top draws one arrow at 0° and one at 90°. With SplitLabels on, the second arrow
            // starts back along −90° by twice the centre offset plus the arrow length, and passes
            // the circle centre as center2 for label placement.
            if (ArrowDirection == ArrowDirectionEnum.Top)
            {
                CreateArrow(dc, center, null, 0, 3.2589754);
                var arrowStart = SplitLabels ? center.GetPointOnDirection(-90, DrawingContextExtensions.GetCenterOffsetValue(ArrowOffsetInternal, CircleRadius) * 2 + ArrowLength) : center;
                CreateArrow(dc, arrowStart, center, 90, 2.4392475);
                CreateAltitude(dc, center, 40, -40, false, 0);
                return;
            }

            // This path handles every direction other than Right and Top. Without SplitLabels the
            // label sits up and to the left at (−40, −40), with reverse set so its underline runs
            // leftwards.
            if (SplitLabels)
            {
                CreateAltitude(dc, center, 40, -50, false, 0);
            }
            else
            {
                CreateAltitude(dc, center, -40, -40, true, 0);
            }
            // The two arrows point at −45° and 45°. With SplitLabels on, each starts displaced
            // from the circle along 135° or −135° respectively.
            var firstArrowStart = SplitLabels ? center.GetPointOnDirection(135, DrawingContextExtensions.GetCenterOffsetValue(ArrowOffsetInternal, CircleRadius) * 2 + ArrowLength) : center;
            CreateArrow(dc, firstArrowStart, center, -45, 3.2589754);
            var secondArrowStart = SplitLabels ? center.GetPointOnDirection(-135, DrawingContextExtensions.GetCenterOffsetValue(ArrowOffsetInternal, CircleRadius) * 2 + ArrowLength) : center;
            CreateArrow(dc, secondArrowStart, center, 45, 2.4392475);
        }

        private void DrawBottomFeatureV2(DrawingContext dc, Point center)
        {
            // Mirrors the top feature. For Bottom and Left the anchor moves 20 units along −45°
            // instead, and the target gets its own nudge.
            if (ArrowDirection == ArrowDirectionEnum.Bottom || ArrowDirection == ArrowDirectionEnum.Left)
            {
                if (SplitLabels)
                    center = center.GetPointOnDirection(-45, 20);
                else
                    center = center.GetPointOnDirection(-45, 20);
                var newCenter = center;
                DrawTarget(dc, newCenter.X - 2, newCenter.Y - 12);
            }
            else
            {
                DrawTarget(dc, center.X, center.Y - 10);
            }
            DrawCircle(dc, center);

            // Right draws a single arrow at −25° and an elevation label at (40, 40).
            if (ArrowDirection == ArrowDirectionEnum.Right)
            {
                CreateArrow(dc, center, null, -25, 3.3605952);
                CreateAltitude(dc, center, 40, 40, false, 2.0493693);
                return;
            }

            if (ArrowDirection == ArrowDirectionEnum.Top)
            {
                CreateArrow(dc, center, null, 0, 2.715434);
                var arrowStart = SplitLabels ? center.GetPointOnDirection(90, DrawingContextExtensions.GetCenterOffsetValue(ArrowOffsetInternal, CircleRadius) * 2 + ArrowLength) : center;
                CreateArrow(dc, arrowStart, center, -90, 2.0493693);
                CreateAltitude(dc, center, 40, 40, false, 2.0493693);
                return;
            }

            // The remaining directions get arrows at −45° and −135°. The split starts are
            // displaced along 135° and 45°, and the elevation label moves from (40, 40) up to (40,
            // −30) when labels are split.
            if (SplitLabels)
            {
                CreateAltitude(dc, center, 40, -30, false, 2.0493693);
            }
            else
            {
                CreateAltitude(dc, center, 40, 40, false, 2.0493693);
            }
            var firstArrowStart = SplitLabels ? center.GetPointOnDirection(135, DrawingContextExtensions.GetCenterOffsetValue(ArrowOffsetInternal, CircleRadius) * 2 + ArrowLength) : center;
            CreateArrow(dc, firstArrowStart, center, -45, 3.2589754);
            var secondArrowStart = SplitLabels ? center.GetPointOnDirection(45, DrawingContextExtensions.GetCenterOffsetValue(ArrowOffsetInternal, CircleRadius) * 2 + ArrowLength) : center;
            CreateArrow(dc, secondArrowStart, center, -135, 2.4392475);
        }

        /// <summary>
        /// Draws one arrow with its value as rotated text. center2 is only used when labels sit
        /// beside the arrow, and null means there is no second reference point.
        /// </summary>
        private void CreateArrow(DrawingContext dc, Point center, Point? center2, double angle, double value)
        {
            var textToDraw = GetTextToDraw(value, PlanTextBrush);

            // A non-zero ArrowOffset moves the arrow's start CircleRadius units along the angle.
            // Otherwise the arrow starts at the given point.
            var arrowStart = ArrowOffsetInternal == 0 ? center : center.GetPointOnDirection(angle, CircleRadius);
            var arrowEnd = arrowStart.GetPointOnDirection(angle, ArrowLength);

            // The head is drawn at arrowEnd, turned by angle + 90. FillArrow decides whether it is
            // filled, which happens only for ArrowTypeEnum.Filled.
            dc.DrawArrow(_arrowPen, arrowStart, arrowEnd, arrowEnd, angle + 90, FillArrow);

            var textCenter =
                PlaceLabelOnTheSide
                    ? textToDraw.GetTextPositionOnArrowDirection(arrowStart, arrowEnd, center, center2, SmallHorizontalTextOffset, SmallVerticalTextOffset)
                    : textToDraw.GetTextPositionOnArrow(arrowStart, arrowEnd, LeftRightTextOffset, TopBottomTextOffset);

            // The text uses the arrow's angle as its rotation, so labels follow the arrow's slope.
            dc.InsertText(textToDraw, textCenter, angle);
        }

        /// <summary>
        /// Draws an elevation label offset (dx, dy) from the centre on an underline as wide as the
        /// text. With reverse the underline runs leftwards, and the text still starts at its left
        /// end.
        /// </summary>
        private void CreateAltitude(DrawingContext dc, Point center, double dx, double dy, bool reverse, double value)
        {
            // Returns without drawing anything unless HasElevationDeviation is set.
            if (!HasElevationDeviation)
                return;

            // Only values above 0.01 get a "+". So 2.0493693 at precision 0 gives "+2", while
            // 0.005 gives "0" with no sign.
            var outputValue = value > 0.01 ? "+" + GetValueWithPrecision(value, Precision) : GetValueWithPrecision(value, Precision);

            // Only an exact 0 gets the ZeroType prefix, which is the first character of its
            // description. That prefix is skipped for Blank and for near-zero values such as
            // 0.005.
            if (value == 0 && ZeroType != ZeroTypeEnum.Blank)
            {
                outputValue = ReflectionHelper.GetDescription(ZeroType).Substring(0, 1) + outputValue;
            }

            var textToDraw = GetTextToDraw(outputValue, ElevationTextBrush);
            var splitStart = new Point(center.X + dx, center.Y + dy);
            var splitEnd = reverse ? splitStart.GetPointOnDirection(180, textToDraw.Width) : splitStart.GetPointOnDirection(0, textToDraw.Width);
            // The text's top-left is placed TextAboveLineOffset (22) above the underline, at
            // whichever end of the underline is further left.
            var textStart = new Point(reverse ? splitEnd.X : splitStart.X, splitStart.Y - TextAboveLineOffset);

            // Only Parented labels get a leader from the symbol plus an underline. Other label
            // types draw only the text.
            if (LabelType == LabelTypeEnum.Parented)
            {
                var lineStart = center;
                // A non-zero effective offset moves the leader's start to the rim, aiming from the
                // Math.Atan2(dy, dx) angle. For dx 40 and dy −40 that angle is −π/4. Math.Sign
                // makes the distance +13 or −13 according to the offset's sign.
                if (EffectiveElevationOffset.TryToDouble(out var offset) && offset != 0)
                {
                    lineStart = center.GetPointOnDirection(Math.Atan2(dy, dx), Math.Sign(offset) * CircleRadius, true);
                }
                dc.DrawLine(_arrowPen, lineStart, splitStart);
                dc.DrawLine(_arrowPen, splitStart, splitEnd);
            }

            dc.DrawText(textToDraw, textStart);
        }

        private void DrawCircle(DrawingContext dc, Point center)
        {
            dc.DrawEllipse(Brushes.Transparent, _circlePen, center, CircleRadius, CircleRadius);
        }

        /// <summary>
        /// The transforms are pushed as translate then scale. The geometry is therefore scaled to
        /// 0.75 about its own origin and then moved to (offsetX, offsetY). The two Pop calls must
        /// match the two pushes, or later drawing would inherit the transform.
        /// </summary>
        private void DrawTarget(DrawingContext dc, double offsetX, double offsetY)
        {
            dc.PushTransform(new TranslateTransform(offsetX, offsetY));
            dc.PushTransform(new ScaleTransform(0.75, 0.75));
            dc.DrawDrawing(new GeometryDrawing(null, _targetPen, _target));
            dc.Pop();
            dc.Pop();
        }

        private FormattedText GetTextToDraw(double value, Brush brush) => GetTextToDraw(GetValueWithPrecision(value, Precision), brush);

        /// <summary>
        /// Text is drawn in Verdana at the control's FontSize. PixelsPerDip comes from the
        /// control's current DPI.
        /// </summary>
        private FormattedText GetTextToDraw(string value, Brush brush)
            => new(value, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                   new Typeface("Verdana"), FontSize, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip);

        /// <summary>
        /// Precision 0 rounds with Math.Round, whose default banker's rounding turns 2.5 into 2.
        /// Other precisions use a custom pattern whose decimal zeros come from
        /// '0'.Repeat(precision). Commas are swapped for points, so cultures with a decimal comma
        /// still show a dot.
        /// </summary>
        private string GetValueWithPrecision(double value, int precision)
        {
            var number = precision == 0 ? Math.Round(value).ToString() : value.ToString($"0.{'0'.Repeat(precision)}");
            return number.Replace(",", ".");
        }
    }
}
