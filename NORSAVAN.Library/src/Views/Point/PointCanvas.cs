/*
 * Draws a fixed preview of two point markers, one above and one below the control's centre, each
 * built from the _target glyph, a circle, labelled arrows and an optional elevation label. Every
 * dependency property is registered to affect rendering, so any change re-runs OnRender, which
 * opens a ColorUtils render scope around RenderPreview. RenderPreview derives the two marker
 * centres from the control size and SplitLabels and passes them to DrawTopFeatureV2 and
 * DrawBottomFeatureV2. Those two methods choose angles and label positions from ArrowDirection and
 * call the shared helpers CreateArrow, CreateAltitude, DrawCircle and DrawTarget with literal
 * values, which are formatted through Precision.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NORSAVAN.Common.Extensions;
using NORSAVAN.Common.Reflection;
using NORSAVAN.Library.CadUtils;
using NORSAVAN.Model.Enums;
using NORSAVAN.Presentation.Controls;
using NORSAVAN.Presentation.Extensions;
using Color = System.Windows.Media.Color;

namespace NORSAVAN.Library.Views.Point
{
    using Point = System.Windows.Point;

    public class PointCanvas : Control
    {
        #region DEPENDENCY PROPS

        /// <summary>
        /// Number of decimals used by GetValueWithPrecision for every arrow and elevation label; 0
        /// switches to whole-number rounding.
        /// </summary>
        public static readonly DependencyProperty PrecisionProperty = DependencyProperty.Register(nameof(Precision),
            typeof(int), typeof(PointCanvas), new FrameworkPropertyMetadata(0) { AffectsRender = true });

        public int Precision
        {
            get => (int)GetValue(PrecisionProperty);
            set => SetValue(PrecisionProperty, value);
        }
        
        public static readonly DependencyProperty SplitLabelsProperty = DependencyProperty.Register(nameof(SplitLabels),
                    typeof(bool), typeof(PointCanvas), new FrameworkPropertyMetadata(false) { AffectsRender = true });

        public bool SplitLabels
        {
            get => (bool)GetValue(SplitLabelsProperty);
            set => SetValue(SplitLabelsProperty, value);
        }
        
        /// <summary>
        /// Kept as text and parsed by ArrowOffsetInternal, so a value that does not parse acts as 0
        /// rather than failing the binding.
        /// </summary>
        public static readonly DependencyProperty ArrowOffsetProperty = DependencyProperty.Register(nameof(ArrowOffset),
            typeof(string), typeof(PointCanvas), new FrameworkPropertyMetadata(null) { AffectsRender = true });

        public string ArrowOffset
        {
            get => (string)GetValue(ArrowOffsetProperty);
            set => SetValue(ArrowOffsetProperty, value);
        }
        
        /// <summary>
        /// Only its sign and whether it is non-zero matter: CreateAltitude uses them to start the
        /// callout leader on the circle edge instead of the centre.
        /// </summary>
        public static readonly DependencyProperty EffectiveElevationOffsetProperty = DependencyProperty.Register(nameof(EffectiveElevationOffset),
                    typeof(string), typeof(PointCanvas), new FrameworkPropertyMetadata("0", FrameworkPropertyMetadataOptions.AffectsRender));

        public string EffectiveElevationOffset
        {
            get => (string)GetValue(EffectiveElevationOffsetProperty);
            set => SetValue(EffectiveElevationOffsetProperty, value);
        }
        
        public static readonly DependencyProperty PlanTextBrushProperty = DependencyProperty.Register(nameof(PlanTextBrush),
                            typeof(Brush), typeof(PointCanvas), new FrameworkPropertyMetadata(null) { AffectsRender = true });

        public Brush PlanTextBrush
        {
            // Reading through this wrapper casts the stored value to SolidColorBrush, so a
            // non-solid brush throws InvalidCastException, and it returns the result of
            // GetInvertedBrushColor rather than the brush that was set. Bindings read GetValue
            // directly and are unaffected.
            get => ((SolidColorBrush)GetValue(PlanTextBrushProperty)).GetInvertedBrushColor();
            set => SetValue(PlanTextBrushProperty, value);
        }
        
        public static readonly DependencyProperty PlaceLabelOnTheSideProperty = DependencyProperty.Register(nameof(PlaceLabelOnTheSide),
            typeof(bool), typeof(PointCanvas), new FrameworkPropertyMetadata(false) { AffectsRender = true });

        public bool PlaceLabelOnTheSide
        {
            get => (bool)GetValue(PlaceLabelOnTheSideProperty);
            set => SetValue(PlaceLabelOnTheSideProperty, value);
        }
        
        public static readonly DependencyProperty ArrowDirectionProperty = DependencyProperty.Register(nameof(ArrowDirection),
            typeof(ArrowDirectionEnum), typeof(PointCanvas), new FrameworkPropertyMetadata(ArrowDirectionEnum.AlongTheAxes) { AffectsRender = true });

        public ArrowDirectionEnum ArrowDirection
        {
            get => (ArrowDirectionEnum)GetValue(ArrowDirectionProperty);
            set => SetValue(ArrowDirectionProperty, value);
        }
        
        public static readonly DependencyProperty ArrowTypeProperty = DependencyProperty.Register(nameof(ArrowType),
            typeof(ArrowTypeEnum), typeof(PointCanvas), new FrameworkPropertyMetadata(ArrowTypeEnum.Open) { AffectsRender = true });

        public ArrowTypeEnum ArrowType
        {
            get => (ArrowTypeEnum)GetValue(ArrowTypeProperty);
            set => SetValue(ArrowTypeProperty, value);
        }
        
        public static readonly DependencyProperty HasElevationDeviationProperty = DependencyProperty.Register(nameof(HasElevationDeviation),
            typeof(bool), typeof(PointCanvas), new FrameworkPropertyMetadata(false) { AffectsRender = true });

        public bool HasElevationDeviation
        {
            get => (bool)GetValue(HasElevationDeviationProperty);
            set => SetValue(HasElevationDeviationProperty, value);
        }
        
        public static readonly DependencyProperty ElevationTextBrushProperty = DependencyProperty.Register(nameof(ElevationTextBrush),
                    typeof(Brush), typeof(PointCanvas), new FrameworkPropertyMetadata(null) { AffectsRender = true });

        public Brush ElevationTextBrush
        {
            // Same cast and inversion as PlanTextBrush, applied to the elevation label text.
            get => ((SolidColorBrush)GetValue(ElevationTextBrushProperty)).GetInvertedBrushColor();
            set => SetValue(ElevationTextBrushProperty, value);
        }

        public static readonly DependencyProperty ZeroTypeProperty = DependencyProperty.Register(nameof(ZeroType),
            typeof(ZeroTypeEnum), typeof(PointCanvas), new FrameworkPropertyMetadata(default(ZeroTypeEnum)){ AffectsRender = true });

        public ZeroTypeEnum ZeroType
        {
            get => (ZeroTypeEnum)GetValue(ZeroTypeProperty);
            set => SetValue(ZeroTypeProperty, value);
        }

        public static readonly DependencyProperty LabelTypeProperty = DependencyProperty.Register(nameof(LabelType),
            typeof(LabelTypeEnum), typeof(PointCanvas), new FrameworkPropertyMetadata(LabelTypeEnum.Text) { AffectsRender = true });
        
        public LabelTypeEnum LabelType
        {
            get => (LabelTypeEnum)GetValue(LabelTypeProperty);
            set => SetValue(LabelTypeProperty, value);
        }

        /// <summary>
        /// Side labels get the short 29-unit arrow, so both arrows and labels fit; otherwise the
        /// arrow is 58 units long.
        /// </summary>
        private double ArrowLength => PlaceLabelOnTheSide ? ShortArrowLength : LongArrowLength;
        
        /// <summary>
        /// Falls back to 0 whenever TryToDouble reports failure; CreateArrow treats exactly 0 as
        /// "start at the centre".
        /// </summary>
        private double ArrowOffsetInternal
        {
            get
            {
                double value;
                return ArrowOffset.TryToDouble(out value) ? value : 0;
            }
        }

        /// <summary>
        /// Only the Painted type fills the arrow head; every other ArrowTypeEnum value draws it
        /// open.
        /// </summary>
        private bool FillArrow => ArrowType == ArrowTypeEnum.Painted;

        #endregion
        
        #region CONSTS

        /// <summary>
        /// Pens are created once per instance and reused on every render pass.
        /// </summary>
        private readonly Pen _circlePen = new Pen(Brushes.Chartreuse, 2);
        private readonly Pen _arrowPen = new Pen(ColorUtils.GetInvertedBrushColor(Brushes.Black), 1.5);
        private readonly Pen _targetPen = new Pen(Brushes.Red, 1);
        /// <summary>
        /// Path data drawn by DrawTarget at three-quarter scale beside each marker.
        /// </summary>
        private readonly Geometry _target = Geometry.Parse("M14.5711 1.13601L13.864 0.428902L11.0197 3.27318C8.9858 1.57557 6.0142 1.57557 3.98032 3.27318L1.13604 0.428902L0.428932 1.13601L3.27321 3.98029C1.5756 6.01417 1.5756 8.98577 3.27321 11.0196L0.428932 13.8639L1.13604 14.571L3.98032 11.7268C6.0142 13.4244 8.9858 13.4244 11.0197 11.7268L13.864 14.571L14.5711 13.8639L11.7268 11.0196C13.4244 8.98577 13.4244 6.01417 11.7268 3.98029L14.5711 1.13601ZM10.309 3.98386C8.67108 2.67201 6.32893 2.67201 4.69099 3.98386L7.5 6.79286L10.309 3.98386ZM8.20711 7.49997L11.0161 4.69096C12.328 6.32889 12.328 8.67105 11.0161 10.309L8.20711 7.49997ZM6.79289 7.49997L3.98389 4.69096C2.67204 6.3289 2.67204 8.67105 3.98389 10.309L6.79289 7.49997ZM4.69099 11.0161L7.5 8.20708L10.309 11.0161C8.67108 12.3279 6.32892 12.3279 4.69099 11.0161Z");
        
        private readonly double SmallHorizontalTextOffset;
        private readonly double SmallVerticalTextOffset;
        private readonly double TopBottomTextOffset;
        private readonly double CircleRadius = 13;
		private readonly double TextAboveLineOffset = 22;
        private readonly double LongArrowLength = 58;
        private readonly double ShortArrowLength = 29;
        private readonly double LeftRightTextOffset = 5;

        #endregion
        
        /// <summary>
        /// A fixed FontSize of 19 sizes all label text. Clearing the error template stops a
        /// validation adorner from being drawn over the preview.
        /// </summary>
        public PointCanvas()
        {
            FontSize = 19;
            Focusable = false;
            SetValue(Validation.ErrorTemplateProperty, null);
        }
        
        /// <summary>
        /// The scope from BeginRender is disposed when RenderPreview returns, including when it
        /// throws.
        /// </summary>
        protected override void OnRender(DrawingContext dc)
        {
            using (ColorUtils.BeginRender())
                RenderPreview(dc);
        }
        
        private void RenderPreview(DrawingContext dc)
        {
            // Centres are truncated to whole pixels, e.g. an ActualWidth of 301 gives centerX 150.
            int centerX = (int)(ActualWidth / 2);
            int centerY = (int)(ActualHeight / 2);
            
            // Tells the background host whether the canvas is shown rotated, which only the
            // AlongTheUserAxes direction does.
            if (Tag is CanvasBackgroundItem canvasBackgroundItem)
            {
                if (ArrowDirection == ArrowDirectionEnum.AlongTheUserAxes)
                {
                    canvasBackgroundItem.CanvasRotated = true;
                }
                else
                {
                    canvasBackgroundItem.CanvasRotated = false;
                }
            }

            // SplitLabels pulls the markers together because their labels move outward: centres
            // sit 28 (13 + 15) above and below the middle instead of 103 (13 + 90).
            int distance = SplitLabels ? 15 : 90;
            Point top = new Point(centerX, centerY - (this.CircleRadius + distance));
            Point bottom = new Point(centerX, centerY + (this.CircleRadius + distance));
            
            // AlongTheCurve adds a blue guide line through the middle, 150 each way along the -45/135
            // diagonal.
            if (ArrowDirection == ArrowDirectionEnum.AlongTheCurve)
            {
                Point middle = new Point(centerX, centerY);
                dc.DrawLine(new Pen(Brushes.Blue, 1.0), middle.GetPointOnDirection(-45, 150), middle.GetPointOnDirection(135, 150));
            }

            // Both markers are drawn with the same settings; only their angles, offsets and label
            // values differ.
            DrawTopFeatureV2(dc, top);
            DrawBottomFeatureV2(dc, bottom);
        }
        
        /// <summary>
        /// ToThePoint draws one arrow at 20 degrees; AlongTheAxes draws arrows at 0 and 90; any
        /// other direction draws diagonal arrows at -45 and 45. The target glyph is placed relative
        /// to the possibly shifted centre.
        /// </summary>
        private void DrawTopFeatureV2(DrawingContext dc, Point center)
        {
            // AlongTheUserAxes and AlongTheCurve shift the marker 20 along 135 degrees; both SplitLabels
            // branches move it the same way.
            if (ArrowDirection == ArrowDirectionEnum.AlongTheUserAxes || ArrowDirection == ArrowDirectionEnum.AlongTheCurve)
            {
                center = SplitLabels ? center.GetPointOnDirection(135, 20) : center.GetPointOnDirection(135, 20);
                DrawTarget(dc, center.X + 2, center.Y -7);
            }
            else
            {
                DrawTarget(dc, center.X, center.Y - 2);
            }

            DrawCircle(dc, center);

            if (ArrowDirection == ArrowDirectionEnum.ToThePoint)
            {
                // No second point is passed, so side-placed text is positioned from this arrow and
                // centre alone.
                CreateArrow(dc, center, null, 20, 4.0401114);
                CreateAltitude(dc, center, 40, -40, false, 0);
            }
            else if (ArrowDirection == ArrowDirectionEnum.AlongTheAxes)
            {
                CreateArrow(dc, center, null, 0, 3.2589754);
                // With SplitLabels the second arrow is started away from the circle, twice the
                // centre offset value plus ArrowLength along -90, and the real centre is passed as
                // center2 so side labels can still relate to the marker.
                var arrow2Start = SplitLabels ? center.GetPointOnDirection(-90, ArrowOffsetInternal.GetCenterOffsetValue(CircleRadius)*2 + ArrowLength) : center;
                CreateArrow(dc, arrow2Start, center, 90, 2.4392475);
                CreateAltitude(dc, center, 40, -40, false, 0);
            }
            else
            {
                // Non-split labels for the diagonal case go up-left with reverse set, so the
                // underline extends leftward from the leader end.
                if(SplitLabels) CreateAltitude(dc, center, 40, -50, false, 0);
                else CreateAltitude(dc, center, -40, -40, true, 0);
                
                // Each diagonal arrow is started from the opposite diagonal when split, so the
                // arrow runs back toward the marker.
                var arrow1Start = SplitLabels ? center.GetPointOnDirection(135, ArrowOffsetInternal.GetCenterOffsetValue(CircleRadius)*2 + ArrowLength) : center;
                CreateArrow(dc, arrow1Start, center, -45, 3.2589754);
                
                var arrow2Start = SplitLabels ? center.GetPointOnDirection(-135, ArrowOffsetInternal.GetCenterOffsetValue(CircleRadius)*2 + ArrowLength) : center;
                CreateArrow(dc, arrow2Start, center, 45, 2.4392475);
            }
        }
        
        /// <summary>
        /// Mirrors DrawTopFeatureV2 with downward angles: 0 and -90 for AlongTheAxes, -25 for
        /// ToThePoint, and -45 and -135 otherwise. It is the only feature whose elevation label
        /// shows a non-zero value.
        /// </summary>
        private void DrawBottomFeatureV2(DrawingContext dc, Point center)
        {
            if (ArrowDirection == ArrowDirectionEnum.AlongTheUserAxes || ArrowDirection == ArrowDirectionEnum.AlongTheCurve)
            {
                center = SplitLabels ? center.GetPointOnDirection(-45, 20) : center.GetPointOnDirection(-45, 20);
                DrawTarget(dc, center.X - 2, center.Y - 12);
            }
            else
            {
                DrawTarget(dc, center.X, center.Y - 10);
            }

            DrawCircle(dc, center);

            if (ArrowDirection == ArrowDirectionEnum.ToThePoint)
            {
                CreateArrow(dc, center, null, -25, 3.3605952);
                CreateAltitude(dc, center, 40, 40, false, 2.0493693);
            }
            else if (ArrowDirection == ArrowDirectionEnum.AlongTheAxes)
            {
                CreateArrow(dc, center, null, 0, 2.715434);
                
                var arrow2Start = SplitLabels ? center.GetPointOnDirection(90, ArrowOffsetInternal.GetCenterOffsetValue(CircleRadius)*2 + ArrowLength) : center;
                CreateArrow(dc, arrow2Start, center, -90, 2.0493693);
                CreateAltitude(dc, center, 40, 40, false, 2.0493693);
            }
            else
            {
                // Split labels for the diagonal case move the elevation label above the marker (dy
                // -30) instead of below it.
                if(SplitLabels) CreateAltitude(dc, center, 40, -30, false, 2.0493693);
                else CreateAltitude(dc, center, 40, 40, false, 2.0493693);

                var arrow1Start = SplitLabels ? center.GetPointOnDirection(135, ArrowOffsetInternal.GetCenterOffsetValue(CircleRadius)*2 + ArrowLength) : center;
                CreateArrow(dc, arrow1Start, center, -45, 3.2589754);
                
                var arrow2Start = SplitLabels ? center.GetPointOnDirection(45, ArrowOffsetInternal.GetCenterOffsetValue(CircleRadius)*2 + ArrowLength) : center;
                CreateArrow(dc, arrow2Start, center, -135, 2.4392475);
            }
        }

        #region ELEMENTS

        /// <summary>
        /// center2 is only forwarded to the side-label positioning; value is the number printed
        /// next to the arrow.
        /// </summary>
        private void CreateArrow(DrawingContext dc, Point center, Point? center2, double angle, double value)
        {
            var textToDraw = GetTextToDraw(value, PlanTextBrush);
            
            //start with the orthogonal length due to the circle.
            var arrowStart = ArrowOffsetInternal == 0 ? center : center.GetPointOnDirection(angle, CircleRadius);
                
            // The shaft length follows ArrowLength, so PlaceLabelOnTheSide also halves the arrow.
            var arrowEnd = arrowStart.GetPointOnDirection(angle, ArrowLength);
            // The head sits at arrowEnd and is turned by angle + 90 to lie across the shaft.
            dc.DrawArrow(_arrowPen, arrowStart, arrowEnd, arrowEnd, angle + 90, FillArrow);

            // Side placement uses the small offsets and both marker points; otherwise the label is
            // centred along the shaft with the left/right and top/bottom offsets.
            var textPosition = PlaceLabelOnTheSide
                ? textToDraw.GetTextPositionOnArrowDirection(arrowStart, arrowEnd, center, center2, SmallHorizontalTextOffset, SmallVerticalTextOffset)
                : textToDraw.GetTextPositionOnArrow(arrowStart, arrowEnd, LeftRightTextOffset, TopBottomTextOffset);

            // The text is rotated by the arrow angle so it reads along the shaft.
            dc.InsertText(textToDraw, textPosition, angle);
        }

        /// <summary>
        /// Draws the elevation-deviation label at (dx, dy) from the centre, with a leader and
        /// underline only for the Callout label type.
        /// </summary>
        private void CreateAltitude(DrawingContext dc, Point center, double dx, double dy, bool reverse, double value)
        {
            // Nothing is drawn, not even the leader, unless an elevation deviation is enabled.
            if (!HasElevationDeviation) return;
            
            // Only values above 0.01 get a plus sign, e.g. 2.0493693 at precision 2 becomes
            // "+2.05". Values between 0 and 0.01 print unsigned.
            var sValue = value > 0.01 ? "+" + GetValueWithPrecision(value, Precision) : GetValueWithPrecision(value, Precision);
                
            // An exact zero is prefixed with the first character of the ZeroType description
            // unless ZeroType is Zero.
            if(value == 0 && ZeroType != ZeroTypeEnum.Zero)
                sValue = ReflectionHelper.GetDescription(ZeroType, false).Substring(0, 1) + sValue;
            
            var textToDraw = GetTextToDraw(sValue, ElevationTextBrush);

            // The leader ends at (dx, dy) from the centre, and the underline runs the text's width
            // from there, leftward when reverse is set and rightward otherwise. The text's left
            // edge sits at the underline's left end, 22 units above it.
            Point horizontalEnd = new Point(center.X + dx, center.Y + dy);
            Point horizontalStart = reverse ? horizontalEnd.GetPointOnDirection(180, textToDraw.Width) : horizontalEnd.GetPointOnDirection(0, textToDraw.Width);

            Point topLeftCornerText = new Point(reverse ? horizontalStart.X : horizontalEnd.X, horizontalEnd.Y - TextAboveLineOffset);
           
            if (LabelType == LabelTypeEnum.Callout)
            {
                var arrowStart = center;
                // A non-zero offset moves the leader start one radius from the centre toward (dx,
                // dy), or away from it when the offset is negative. The Atan2 angle is in radians,
                // unlike the degree literals elsewhere, and is passed with the extra true
                // argument.
                if (EffectiveElevationOffset.TryToDouble(out var offset) && offset != 0)
                    arrowStart = center.GetPointOnDirection(Math.Atan2(dy, dx), Math.Sign(offset) * CircleRadius, true);

                dc.DrawLine(_arrowPen, arrowStart, horizontalEnd);
                dc.DrawLine(_arrowPen, horizontalEnd, horizontalStart);
            }

            // The text is drawn for both label types; Callout only adds the leader and underline.
            dc.DrawText(textToDraw, topLeftCornerText);
        }

        private void DrawCircle(DrawingContext dc, Point center)
        {
            // Transparent fill keeps the area inside the circle free of paint.
            dc.DrawEllipse(Brushes.Transparent, _circlePen, center, CircleRadius, CircleRadius);
        }

        /// <summary>
        /// Offsets place the glyph's own origin, not its centre, so callers add small per-direction
        /// corrections.
        /// </summary>
        private void DrawTarget(DrawingContext dc, double offsetX, double offsetY) 
        {
            dc.PushTransform(new TranslateTransform(offsetX, offsetY));
            // Pushed after the translation, the scale applies to the geometry first, so the offset
            // is not scaled.
            dc.PushTransform(new ScaleTransform(0.75, 0.75));
            dc.DrawDrawing(new GeometryDrawing(null, _targetPen, _target));
            // Both pushes are popped so later drawing is not translated or scaled.
            dc.Pop();
            dc.Pop();
        }

        #endregion
        
        #region UTILS

        private FormattedText GetTextToDraw(double value, Brush brush)
        {
            // Numeric labels share the same formatting path as the elevation text.
            return GetTextToDraw(GetValueWithPrecision(value, Precision), brush);
        }

        private FormattedText GetTextToDraw(string value, Brush brush)
        {
            // PixelsPerDip from the control's DPI keeps text sharp on scaled displays; the
            // typeface is always Verdana, whatever the control's FontFamily.
            return new FormattedText(value, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, new Typeface("Verdana"), FontSize, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        }

        private string GetValueWithPrecision(double value, int precision)
        {
            // Precision 0 uses Math.Round, which rounds halves to even (2.5 becomes "2");
            // otherwise the format is "0." followed by '0'.Repeat(precision). Commas are replaced
            // so cultures with a comma decimal separator still show a dot.
            return (precision == 0 ? Math.Round(value).ToString() : value.ToString("0." + '0'.Repeat(precision))).Replace(",",".");
        }

        #endregion
    }
}
