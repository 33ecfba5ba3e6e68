/*
 * Draws a preview of the right end of a rectangle outline with arrows, numeric labels, target
 * marks and optional elevation labels. Every dependency property is registered with AffectsRender,
 * so any change redraws it. OnRender runs RenderPreview inside a ColorUtils render scope.
 * RenderPreview draws the edges around the control's centre, then DrawTopFeature2 and
 * DrawBottomFeature2 place targets, arrows through CreateArrow and elevation text through
 * CreateAltitude. The label numbers are fixed, so the properties change only layout, formatting
 * and styling, not the values shown.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using NORSAVAN.Common.Extensions;
using NORSAVAN.Common.Reflection;
using NORSAVAN.Library.CadUtils;
using NORSAVAN.Model.Enums;
using NORSAVAN.Presentation.Extensions;
using System.Windows.Media;

namespace NORSAVAN.Library.Views.Line
{
    public class LineCanvas : Control
    {
        public static readonly DependencyProperty PrecisionProperty = DependencyProperty.Register("Precision", typeof(int), typeof(LineCanvas), new FrameworkPropertyMetadata(0) { AffectsRender = true });
        /// <summary>
        /// Kept as text; ArrowOffsetInternal turns null or unparsable text into 0, which means
        /// arrows are not offset.
        /// </summary>
        public static readonly DependencyProperty ArrowOffsetProperty = DependencyProperty.Register("ArrowOffset", typeof(string), typeof(LineCanvas), new FrameworkPropertyMetadata(null) { AffectsRender = true });
        /// <summary>
        /// CreateAltitude uses only the sign of the parsed value, to move the leader start by
        /// SideOffset.
        /// </summary>
        public static readonly DependencyProperty EffectiveElevationOffsetProperty = DependencyProperty.Register("EffectiveElevationOffset", typeof(string), typeof(LineCanvas), new FrameworkPropertyMetadata("0", FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty PlanTextBrushProperty = DependencyProperty.Register("PlanTextBrush", typeof(Brush), typeof(LineCanvas), new FrameworkPropertyMetadata(null) { AffectsRender = true });
        public static readonly DependencyProperty PlaceLabelOnTheSideProperty = DependencyProperty.Register("PlaceLabelOnTheSide", typeof(bool), typeof(LineCanvas), new FrameworkPropertyMetadata(false) { AffectsRender = true });
        /// <summary>
        /// Registered under the name ArrowType, so bindings and styles must use ArrowType rather
        /// than ArrowDesign.
        /// </summary>
        public static readonly DependencyProperty ArrowDesignProperty = DependencyProperty.Register("ArrowType", typeof(ArrowTypeEnum), typeof(LineCanvas), new FrameworkPropertyMetadata(ArrowTypeEnum.Transparent) { AffectsRender = true });
        public static readonly DependencyProperty HasElevationDeviationProperty = DependencyProperty.Register("HasElevationDeviation", typeof(bool), typeof(LineCanvas), new FrameworkPropertyMetadata(false) { AffectsRender = true });
        public static readonly DependencyProperty ElevationTextBrushProperty = DependencyProperty.Register("ElevationTextBrush", typeof(Brush), typeof(LineCanvas), new FrameworkPropertyMetadata(null) { AffectsRender = true });
        public static readonly DependencyProperty ZeroTypeProperty = DependencyProperty.Register("ZeroType", typeof(ZeroTypeEnum), typeof(LineCanvas), new FrameworkPropertyMetadata(default(ZeroTypeEnum)) { AffectsRender = true });
        public static readonly DependencyProperty LabelTypeProperty = DependencyProperty.Register("LabelType", typeof(LabelTypeEnum), typeof(LineCanvas), new FrameworkPropertyMetadata(default(LabelTypeEnum)) { AffectsRender = true });
        public static readonly DependencyProperty OnePointCornersProperty = DependencyProperty.Register("OnePointCorners", typeof(bool), typeof(LineCanvas), new FrameworkPropertyMetadata(false) { AffectsRender = true });
        public static readonly DependencyProperty ArrowMarkLocationProperty = DependencyProperty.Register("ArrowMarkLocation", typeof(ArrowMarkLocationEnum), typeof(LineCanvas), new FrameworkPropertyMetadata(ArrowMarkLocationEnum.Both) { AffectsRender = true });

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
        public Brush PlanTextBrush
        {
            // Returns the inverted colour from ColorUtils, not the stored brush; the stored value
            // must be a SolidColorBrush or the cast throws.
            get => ColorUtils.GetInvertedBrushColor((SolidColorBrush)GetValue(PlanTextBrushProperty));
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
            get => ColorUtils.GetInvertedBrushColor((SolidColorBrush)GetValue(ElevationTextBrushProperty));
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

        private readonly double LeftRightTextOffset;
        private readonly double SmallHorizontalTextOffset;
        private readonly double SmallVerticalTextOffset;
        private readonly double TopBottomTextOffset;
        /// <summary>
        /// The vertical edge sits at half the rendered width, so the corner is centred
        /// horizontally.
        /// </summary>
        private double RectangleWidth => ActualWidth / 2;
        private double ArrowLength => PlaceLabelOnTheSide ? ShortArrowLength : LongArrowLength;
        /// <summary>
        /// Callers compare this only with 0; for example "5" and "-5" both move the arrows by
        /// SideOffset, while "" gives no offset.
        /// </summary>
        private double ArrowOffsetInternal => double.TryParse(ArrowOffset, out double value) ? value : 0;
        private bool FillArrow => ArrowType == ArrowTypeEnum.Filled;
        private readonly Pen _rectanglePen = new(Brushes.Chartreuse, 1.5);
        private readonly Pen _arrowPen = new(ColorUtils.GetInvertedBrushColor(Brushes.Black), 1.5);
        private readonly Pen _targetPen = new(Brushes.Red, 1);
        /// <summary>
        /// Outline of the target mark; DrawTarget draws it at 75% scale with a red 1-unit pen.
        /// </summary>
        private readonly Geometry _target = Geometry.Parse("M14.5711 1.13601L13.864 0.428902L11.0197 3.27318C8.9858 1.57557 6.0142 1.57557 3.98032 3.27318L1.13604 0.428902L0.428932 1.13601L3.27321 3.98029C1.5756 6.01417 1.5756 8.98577 3.27321 11.0196L0.428932 13.8639L1.13604 14.571L3.98032 11.7268C6.0142 13.4244 8.9858 13.4244 11.0197 11.7268L13.864 14.571L14.5711 13.8639L11.7268 11.0196C13.4244 8.98577 13.4244 6.01417 11.7268 3.98029L14.5711 1.13601ZM10.309 3.98386C8.67108 2.67201 6.32893 2.67201 4.69099 3.98386L7.5 6.79286L10.309 3.98386ZM8.20711 7.49997L11.0161 4.69096C12.328 6.32889 12.328 8.67105 11.0161 10.309L8.20711 7.49997ZM6.79289 7.49997L3.98389 4.69096C2.67204 6.3289 2.67204 8.67105 3.98389 10.309L6.79289 7.49997ZM4.69099 11.0161L7.5 8.20708L10.309 11.0161C8.67108 12.3279 6.32892 12.3279 4.69099 11.0161Z");
        private readonly double RectangleHeight = 150;
        private readonly double SideOffset = 13;
        private readonly double TextAboveLineOffset = 22;
        private readonly double LongArrowLength = 58;
        private readonly double ShortArrowLength = 29;

        public LineCanvas()
        {
            FontSize = 19;
            Focusable = false;
            // With no error template, validation adorners are not drawn over the preview.
            Validation.SetErrorTemplate(this, null);
        }

        protected override void OnRender(DrawingContext dc)
        {
            // The scope returned by BeginRender is disposed only after all drawing finishes.
            using (ColorUtils.BeginRender())
            {
                RenderPreview(dc);
            }
        }

        private void RenderPreview(DrawingContext dc)
        {
            // The centre is moved 30 units down. With ActualHeight 300 and RectangleHeight 150, y
            // is 180, so the top edge is at 105 and the bottom edge at 255.
            int y = (int)(ActualHeight / 2) + 30;
            Point p0 = new(RectangleWidth, y - RectangleHeight / 2);
            Point p1 = new(RectangleWidth, y + RectangleHeight / 2);
            // p2 has the same coordinates as p0, the top-right corner.
            Point p2 = new(p1.X, p0.Y);
            // The label is measured here so the top edge can stop before the top arrow's side
            // label.
            var text = GetTextToDraw(3.2589754, PlanTextBrush);
            // With side labels and SecondAtBottom, the top edge stops before the corner. For
            // example, with RectangleWidth 200, a 60-unit label and a non-zero offset, it ends at
            // 200 − 29 − 60 − 13 − LeftRightTextOffset. Otherwise it reaches p1.X.
            dc.DrawLine(_rectanglePen, new(0, p0.Y), new(PlaceLabelOnTheSide && ArrowMarkLocation == ArrowMarkLocationEnum.SecondAtBottom ? p1.X - ArrowLength - LeftRightTextOffset - text.Width - (ArrowOffsetInternal == 0 ? 0 : SideOffset) : p1.X, p0.Y));
            if (PlaceLabelOnTheSide && ArrowOffsetInternal != 0 && ArrowMarkLocation == ArrowMarkLocationEnum.SecondAtBottom)
            {
                // Adds the 13-unit stub next to the corner that the gap above would otherwise
                // remove.
                dc.DrawLine(_rectanglePen, new(p1.X - SideOffset, p0.Y), p2);
            }
            // The width of this label sets where the vertical edge starts below.
            text = GetTextToDraw(2.4392475, PlanTextBrush);
            if (OnePointCorners && PlaceLabelOnTheSide && ArrowOffsetInternal != 0 && ArrowMarkLocation != ArrowMarkLocationEnum.OneAtTop)
            {
                // A short vertical stub down from the corner, matching the top-edge stub.
                dc.DrawLine(_rectanglePen, p2, new(p1.X, p0.Y + SideOffset));
            }
            // This start Y sits below the top corner, past the arrow and its label, when corners
            // are one-point with side labels; otherwise the vertical edge runs corner to corner.
            dc.DrawLine(_rectanglePen, new(p2.X, OnePointCorners && PlaceLabelOnTheSide && ArrowMarkLocation != ArrowMarkLocationEnum.OneAtTop ? p2.Y + ArrowLength + LeftRightTextOffset + text.Width + (ArrowOffsetInternal == 0 ? 0 : SideOffset) : p2.Y), p1);
            dc.DrawLine(_rectanglePen, new(0, p1.Y), p1);
            DrawTopFeature2(dc, p0);
            // The bottom feature is anchored 40 units above the bottom-right corner.
            DrawBottomFeature2(dc, new(p1.X, p1.Y - 40));
        }

        private void DrawTopFeature2(DrawingContext dc, Point center)
        {
            DrawTarget(dc, center.X, center.Y - 2);
            // The start moves back only for SecondAtBottom. With side labels and an offset it is
            // −55 along direction 0; CreateArrow then advances 13 and 29, so the tip ends at −13,
            // one SideOffset short of the corner. In other cases the arrow starts at the corner.
            CreateArrow(dc, center.GetPointOnDirection(0, ArrowOffsetInternal == 0 ? ArrowMarkLocation == ArrowMarkLocationEnum.SecondAtBottom ? -ArrowLength : 0 : ArrowMarkLocation == ArrowMarkLocationEnum.SecondAtBottom ? -ArrowLength - SideOffset * 2 : 0), center, 0, 3.2589754, TopBottomTextOffset);
            if (OnePointCorners)
            {
                // The start is placed along −90 while the arrow points at 90, so for OneAtTop it
                // is pulled back along the arrow's own line. Its text uses a top/bottom offset
                // reduced by 23.
                CreateArrow(dc, center.GetPointOnDirection(-90, ArrowOffsetInternal == 0 ? ArrowMarkLocation == ArrowMarkLocationEnum.OneAtTop ? ArrowLength : 0 : ArrowMarkLocation == ArrowMarkLocationEnum.OneAtTop ? ArrowLength + SideOffset * 2 : 0), center, 90, 2.4392475, TopBottomTextOffset - 23);
            }
            // normalX +1 places the elevation label on one side; SecondAtBottom mirrors it with
            // −1.
            if (ArrowMarkLocation != ArrowMarkLocationEnum.SecondAtBottom)
            {
                CreateAltitude(dc, center, 1, 0);
            }
            else
            {
                CreateAltitude(dc, center, -1, 0);
            }
        }

        private void DrawBottomFeature2(DrawingContext dc, Point center)
        {
            DrawTarget(dc, center.X - 10, center.Y - 5);
            // Points at 180°, and its start moves back only for OneAtTop, the opposite of the top
            // arrow's rule.
            CreateArrow(dc, center.GetPointOnDirection(0, ArrowOffsetInternal == 0 ? ArrowMarkLocation == ArrowMarkLocationEnum.OneAtTop ? ArrowLength : 0 : ArrowMarkLocation == ArrowMarkLocationEnum.OneAtTop ? ArrowLength + SideOffset * 2 : 0), center, 180, 2.715434, TopBottomTextOffset);
            // The elevation side flips relative to the top feature, so the two labels never share
            // a side.
            if (ArrowMarkLocation == ArrowMarkLocationEnum.OneAtTop)
            {
                CreateAltitude(dc, center, 1, 2.0493693);
            }
            else
            {
                CreateAltitude(dc, center, -1, 2.0493693);
            }
        }

        /// <summary>
        /// center2 is passed to side-label placement as a second reference point, and the text is
        /// rotated to the arrow angle.
        /// </summary>
        private void CreateArrow(DrawingContext dc, Point center, Point? center2, double angle, double value, double topbottom)
        {
            FormattedText t = GetTextToDraw(value, PlanTextBrush);
            // A non-zero offset moves the whole arrow SideOffset along its direction before its
            // length is laid out.
            Point p1 = ArrowOffsetInternal == 0 ? center : center.GetPointOnDirection(angle, SideOffset);
            Point p2 = p1.GetPointOnDirection(angle, ArrowLength);
            dc.DrawArrow(_arrowPen, p1, p2, p2, angle + 90, FillArrow);
            Point location = PlaceLabelOnTheSide 
                ? t.GetTextPositionOnArrowDirection(p1, p2, center, center2, SmallHorizontalTextOffset, SmallVerticalTextOffset) 
                : t.GetTextPositionOnArrow(p1, p2, LeftRightTextOffset, topbottom);
            dc.InsertText(t, location, angle);
        }

        private void CreateAltitude(DrawingContext dc, Point center, int normalX, double value)
        {
            if (!HasElevationDeviation)
            {
                return;
            }
            // Only values above 0.01 get a "+". For example, 2.0493693 becomes "+2" at Precision
            // 0, while 0 stays "0".
            string valueText = value > 0.01 ? "+" + GetValueWithPrecision(value, Precision) : GetValueWithPrecision(value, Precision);
            if (value == 0 && ZeroType != ZeroTypeEnum.Zero)
            {
                // For an exact zero, the first character of ZeroType's description is prefixed;
                // the description must not be empty or Substring throws.
                valueText = ZeroType.GetDescription().Substring(0, 1) + valueText;
            }
            FormattedText t = GetTextToDraw(valueText, ElevationTextBrush);
            bool side = normalX > 0;
            // The leader's elbow is 25 units to the side and 30 down. For example, center
            // (200,105) with normalX 1 gives pt0 (175,135).
            Point pt0 = new(center.X - 25 * normalX, center.Y + 30);
            Point pt1 = side ? pt0.GetPointOnDirection(180, t.Width) : pt0.GetPointOnDirection(0, t.Width);
            // The text starts at whichever end begins the underline and sits TextAboveLineOffset
            // (22) above it.
            Point pt2 = new(side ? pt1.X : pt0.X, pt0.Y - TextAboveLineOffset);
            // Leader lines are drawn only for HorizontalPosition; other label types show only the
            // text.
            if (LabelType == LabelTypeEnum.HorizontalPosition)
            {
                Point pt3 = center;
                if(EffectiveElevationOffset.TryToDouble(out double value2))
                {
                    // For example, "-3" with normalX 1 moves the start 13 units left; zero or
                    // unparsable text leaves it at center.
                    pt3.X = pt3.X + normalX * Math.Sign(value2) * SideOffset;
                }
                dc.DrawLine(_arrowPen, pt3, pt0);
                dc.DrawLine(_arrowPen, pt0, pt1);
            }
            dc.DrawText(t, pt2);
        }

        private void DrawTarget(DrawingContext dc, double offsetX, double offsetY)
        {
            // The translate is pushed before the scale, so the geometry is shrunk about its own
            // origin and that origin lands at (offsetX, offsetY). The pops undo both transforms in
            // reverse order.
            dc.PushTransform(new TranslateTransform(offsetX, offsetY));
            dc.PushTransform(new ScaleTransform(0.75, 0.75));
            dc.DrawDrawing(new GeometryDrawing(null, _targetPen, _target));
            dc.Pop();
            dc.Pop();
        }

        private FormattedText GetTextToDraw(double value, Brush brush) => GetTextToDraw(GetValueWithPrecision(value, Precision), brush);

        private FormattedText GetTextToDraw(string value, Brush brush)
        {
            // Uses Verdana, FontSize and the current DPI scale, so the measured Width matches the
            // drawn text that layout depends on.
            return new FormattedText(
                value,
                System.Globalization.CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight,
                new Typeface("Verdana"),
                FontSize,
                brush,
                VisualTreeHelper.GetDpi(this).PixelsPerDip);
        }

        private string GetValueWithPrecision(double value, int precision)
        {
            // Precision 0 floors instead of rounding, so 2.715434 becomes "2" and −0.5 becomes
            // "−1". Commas become dots, so comma-decimal cultures still display a dot.
            return (precision == 0 ? Math.Floor(value).ToString() : value.ToString("0." + '0'.Repeat(precision))).Replace(",", ".");
        }
    }
}
