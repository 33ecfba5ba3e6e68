using NORSAVAN.Common.Extensions;
using NORSAVAN.Library.CadUtils;
using NORSAVAN.Model.Enums;
using NORSAVAN.Presentation.Extensions;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace NORSAVAN.Library.Views.Vertical
{
    /// <summary>
    /// Preview control that draws itself entirely in OnRender, with no template content. Every
    /// dependency property below sets AffectsRender, so changing any of them triggers a redraw.
    /// </summary>
    public class VerticalCanvas : Control
    {
        /// <summary>
        /// Number of decimals used for the sample values. At 0 the value is floored rather than
        /// rounded, so 3.2589754 is shown as "3".
        /// </summary>
        public static readonly DependencyProperty PrecisionProperty = DependencyProperty.Register
        (
            nameof(Precision),
            typeof(int),
            typeof(VerticalCanvas),
            new FrameworkPropertyMetadata(0)
            {
                AffectsRender = true
            }
        );

        public static readonly DependencyProperty TopIndexValueProperty = DependencyProperty.Register
        (
            nameof(TopIndexValue),
            typeof(string),
            typeof(VerticalCanvas),
            new FrameworkPropertyMetadata(null)
            {
                AffectsRender = true
            }
        );

        public static readonly DependencyProperty TopBrushProperty = DependencyProperty.Register
        (
            nameof(TopBrush),
            typeof(Brush),
            typeof(VerticalCanvas),
            new FrameworkPropertyMetadata(null)
            {
                AffectsRender = true
            }
        );

        public static readonly DependencyProperty HasMiddleMarkProperty = DependencyProperty.Register
        (
            nameof(HasMiddleMark),
            typeof(bool),
            typeof(VerticalCanvas),
            new FrameworkPropertyMetadata(false)
            {
                AffectsRender = true
            }
        );

        public static readonly DependencyProperty MiddleIndexValueProperty = DependencyProperty.Register
        (
            nameof(MiddleIndexValue),
            typeof(string),
            typeof(VerticalCanvas),
            new FrameworkPropertyMetadata(null)
            {
                AffectsRender = true
            }
        );

        public static readonly DependencyProperty MiddleBrushProperty = DependencyProperty.Register
        (
            nameof(MiddleBrush),
            typeof(Brush),
            typeof(VerticalCanvas),
            new FrameworkPropertyMetadata(null)
            {
                AffectsRender = true
            }
        );

        public static readonly DependencyProperty HasBottomMarkProperty = DependencyProperty.Register
        (
            nameof(HasBottomMark),
            typeof(bool),
            typeof(VerticalCanvas),
            new FrameworkPropertyMetadata(false)
            {
                AffectsRender = true
            }
        );

        public static readonly DependencyProperty BottomIndexValueProperty = DependencyProperty.Register
        (
            nameof(BottomIndexValue),
            typeof(string),
            typeof(VerticalCanvas),
            new FrameworkPropertyMetadata(null)
            {
                AffectsRender = true
            }
        );

        /// <summary>
        /// This field and its property keep the spelling "Botton". XAML bindings must use that
        /// exact name.
        /// </summary>
        public static readonly DependencyProperty BottonBrushProperty = DependencyProperty.Register
        (
            nameof(BottonBrush),
            typeof(Brush),
            typeof(VerticalCanvas),
            new FrameworkPropertyMetadata(null)
            {
                AffectsRender = true
            }
        );

        /// <summary>
        /// The field name and the registered name differ: the property is registered as
        /// "ArrowType", so bindings and styles refer to ArrowType, not ArrowDesign.
        /// </summary>
        public static readonly DependencyProperty ArrowDesignProperty = DependencyProperty.Register
        (
            nameof(ArrowType),
            typeof(ArrowTypeEnum),
            typeof(VerticalCanvas),
            new FrameworkPropertyMetadata(default(ArrowTypeEnum))
            {
                AffectsRender = true
            }
        );

        public static readonly DependencyProperty OnePointCornersProperty = DependencyProperty.Register
        (
            nameof(OnePointCorners),
            typeof(bool),
            typeof(VerticalCanvas),
            new FrameworkPropertyMetadata(false)
            {
                AffectsRender = true
            }
        );

        public static readonly DependencyProperty PlaceLabelOnTheSideProperty = DependencyProperty.Register
        (
            nameof(PlaceLabelOnTheSide),
            typeof(bool),
            typeof(VerticalCanvas),
            new FrameworkPropertyMetadata(false)
            {
                AffectsRender = true
            }
        );

        public static readonly DependencyProperty ShowIndexesProperty = DependencyProperty.Register
        (
            nameof(ShowIndexes),
            typeof(bool),
            typeof(VerticalCanvas),
            new FrameworkPropertyMetadata(false)
            {
                AffectsRender = true
            }
        );

        private const double LongArrowLength = 58;

        private const double ShortArrowLength = 29;

        private const double MarkWidth = 25;

        private const double SmallHorizontalTextOffset = 7;

        private const double LargeHorizontalTextOffset = 15;

        private readonly Pen _rectanglePen = new Pen(Brushes.Chartreuse, 1.5);

        /// <summary>
        /// Arrows and mark frames are drawn with the inverted colour of black, as computed by
        /// GetInvertedBrushColor.
        /// </summary>
        private readonly Pen _arrowPen = new Pen(Brushes.Black.GetInvertedBrushColor(), 1.5);

        private readonly Pen _targetPen = new Pen(Brushes.Red, 1.0);

        /// <summary>
        /// Path data for the target symbol, about 15 units square. DrawTarget draws it at 0.75
        /// scale.
        /// </summary>
        private readonly Geometry _target = Geometry.Parse("M14.5711 1.13601L13.864 0.428902L11.0197 3.27318C8.9858 1.57557 6.0142 1.57557 3.98032 3.27318L1.13604 0.428902L0.428932 1.13601L3.27321 3.98029C1.5756 6.01417 1.5756 8.98577 3.27321 11.0196L0.428932 13.8639L1.13604 14.571L3.98032 11.7268C6.0142 13.4244 8.9858 13.4244 11.0197 11.7268L13.864 14.571L14.5711 13.8639L11.7268 11.0196C13.4244 8.98577 13.4244 6.01417 11.7268 3.98029L14.5711 1.13601ZM10.309 3.98386C8.67108 2.67201 6.32893 2.67201 4.69099 3.98386L7.5 6.79286L10.309 3.98386ZM8.20711 7.49997L11.0161 4.69096C12.328 6.32889 12.328 8.67105 11.0161 10.309L8.20711 7.49997ZM6.79289 7.49997L3.98389 4.69096C2.67204 6.3289 2.67204 8.67105 3.98389 10.309L6.79289 7.49997ZM4.69099 11.0161L7.5 8.20708L10.309 11.0161C8.67108 12.3279 6.32892 12.3279 4.69099 11.0161Z");

        public int Precision
        {
            get { return (int)GetValue(PrecisionProperty); }
            set { SetValue(PrecisionProperty, value); }
        }

        public string TopIndexValue
        {
            get { return (string)GetValue(TopIndexValueProperty); }
            set { SetValue(TopIndexValueProperty, value); }
        }

        /// <summary>
        /// The getter casts the stored value to SolidColorBrush and returns its inverted colour. A
        /// null or non-solid brush therefore fails here, on read, not when it is set.
        /// </summary>
        public Brush TopBrush
        {
            get { return ((SolidColorBrush)GetValue(TopBrushProperty)).GetInvertedBrushColor(); }
            set { SetValue(TopBrushProperty, value); }
        }

        public bool HasMiddleMark
        {
            get { return (bool)GetValue(HasMiddleMarkProperty); }
            set { SetValue(HasMiddleMarkProperty, value); }
        }

        public string MiddleIndexValue
        {
            get { return (string)GetValue(MiddleIndexValueProperty); }
            set { SetValue(MiddleIndexValueProperty, value); }
        }

        public Brush MiddleBrush
        {
            get { return ((SolidColorBrush)GetValue(MiddleBrushProperty)).GetInvertedBrushColor(); }
            set { SetValue(MiddleBrushProperty, value); }
        }

        public bool HasBottomMark
        {
            get { return (bool)GetValue(HasBottomMarkProperty); }
            set { SetValue(HasBottomMarkProperty, value); }
        }

        public string BottomIndexValue
        {
            get { return (string)GetValue(BottomIndexValueProperty); }
            set { SetValue(BottomIndexValueProperty, value); }
        }

        public Brush BottonBrush
        {
            get { return ((SolidColorBrush)GetValue(BottonBrushProperty)).GetInvertedBrushColor(); }
            set { SetValue(BottonBrushProperty, value); }
        }

        public ArrowTypeEnum ArrowType
        {
            get { return (ArrowTypeEnum)GetValue(ArrowDesignProperty); }
            set { SetValue(ArrowDesignProperty, value); }
        }

        public bool OnePointCorners
        {
            get { return (bool)GetValue(OnePointCornersProperty); }
            set { SetValue(OnePointCornersProperty, value); }
        }

        public bool PlaceLabelOnTheSide
        {
            get { return (bool)GetValue(PlaceLabelOnTheSideProperty); }
            set { SetValue(PlaceLabelOnTheSideProperty, value); }
        }

        public bool ShowIndexes
        {
            get { return (bool)GetValue(ShowIndexesProperty); }
            set { SetValue(ShowIndexesProperty, value); }
        }

        /// <summary>
        /// Length of the horizontal guide line, drawn leftwards from the preview centre.
        /// </summary>
        private double RectangleWidth
        {
            get 
            {
                return ActualWidth / 2 - 20;
            }
        }

        /// <summary>
        /// Length of the vertical guide line, drawn downwards from the centre. Because it adds 50,
        /// it always runs past the bottom edge.
        /// </summary>
        private double RectangleHeight
        {
            get
            {
                return ActualHeight / 2 + 50;
            }
        }

        /// <summary>
        /// Side labels use the short arrow, which leaves room for the mark beside the arrow tip.
        /// </summary>
        private double ArrowLength 
        {
            get 
            {
                return PlaceLabelOnTheSide ? ShortArrowLength : LongArrowLength;
            }
        }

        private bool FillArrow
        {
            get
            {
                return ArrowType == ArrowTypeEnum.Closed;
            }
        }

        public VerticalCanvas()
        {
            // The mark box is MarkWidth 25 units wide. The text layout offsets assume this 19-unit
            // font.
            FontSize = 19;
            Focusable = false;
            Validation.SetErrorTemplate(this, null);
        }

        protected override void OnRender(DrawingContext dc)
        {
            // Only the rendering runs inside this scope. This keeps any colour state set by
            // BeginRender limited to a single render pass.
            using (ColorUtils.BeginRender())
            {
                RenderPreview(dc);
            }
        }

        private void RenderPreview(DrawingContext dc)
        {
            // Both features share this anchor point. DrawSectionArrow recomputes the same point
            // itself, so the two formulas must be changed together.
            var center = new Point(ActualWidth / 2 - 20, ActualHeight / 2 - 30);
            DrawRectangle(dc, center);
            DrawRightFeature(dc, center);
            DrawTopFeature(dc, center);
        }

        private void DrawTarget(DrawingContext dc, double offsetX, double offsetY)
        {
            dc.PushTransform(new TranslateTransform(offsetX, offsetY));
            dc.PushTransform(new ScaleTransform(0.75, 0.75));
            dc.DrawDrawing(new GeometryDrawing(null, _targetPen, _target));
            dc.Pop();
            dc.Pop();
        }

        /// <summary>
        /// rowIndex is the mark's position in the stack: 0 for top, 1 for the next one, 2 for
        /// bottom. It only matters for side placement, where the arrows are spread evenly around
        /// the centre.
        /// </summary>
        private void DrawSectionArrow(DrawingContext dc, Point labelStart, int rowIndex, bool vertical, bool headAtEnd, double headAngle)
        {
            var lineStart = labelStart;
            if (PlaceLabelOnTheSide)
            {
                var markCount = 1 + (HasMiddleMark ? 1 : 0) + (HasBottomMark ? 1 : 0);
                // The spacing is centred on the middle row. For example, with 3 marks and row 2:
                // (2 - 1) * 14.179 ≈ +14.18; row 0 gives about -14.18.
                var spacing = (rowIndex - (markCount - 1) / 2.0) * 14.17910447761194;
                var actualCenter = new Point(ActualWidth / 2 - 20, ActualHeight / 2 - 30);
                if (vertical)
                {
                    // The base shift grows with the number of marks, so a wider stack of arrows
                    // stays to the left of the target.
                    var offsetX = markCount == 3 ? 35 : (markCount == 2 ? 20 : 5);
                    lineStart.X = actualCenter.X - offsetX + spacing;
                }
                else
                {
                    // This uses the same base shifts as the vertical case (5, 20, 35), plus a 25
                    // shift when only the bottom mark exists.
                    var offsetY = HasBottomMark ? (HasMiddleMark ? 35 : 25) : (HasMiddleMark ? 20 : 5);
                    lineStart.Y = actualCenter.Y + offsetY + spacing;
                }
            }

            var lineEnd = vertical
                ? new Point(lineStart.X, lineStart.Y - ArrowLength)
                : new Point(lineStart.X + ArrowLength, lineStart.Y);

            // The head is placed at the far end when it points outwards, or at the start when it
            // points back toward the target.
            var headStart = headAtEnd ? lineEnd : lineStart;
            dc.DrawArrow(_arrowPen, lineStart, lineEnd, headStart, headAngle, FillArrow);
        }

        #region Draw right feature

        private void DrawRightFeature(DrawingContext dc, Point center)
        {
            DrawTarget(dc, center.X + 2, center.Y);
            DrawRightFeatureTopIndex(dc, new Point(center.X, center.Y + 5));
            if (HasMiddleMark)
            {
                // The row gaps are 30 for side labels and 40 otherwise, so the bottom mark ends up
                // at +65 or +85.
                DrawRightFeatureMiddleIndex(dc, new Point(center.X, PlaceLabelOnTheSide ? center.Y + 35 : center.Y + 45));
            }

            if (HasBottomMark)
            {
                if (HasMiddleMark)
                {
                    DrawRightFeatureBottomIndex(dc, new Point(center.X, PlaceLabelOnTheSide ? center.Y + 65 : center.Y + 85));
                }
                else if (PlaceLabelOnTheSide)
                {
                    DrawRightFeatureBottomIndex(dc, new Point(center.X, center.Y + 45));
                }
                else
                {
                    // With no middle mark and no side labels, the bottom mark sits just below the
                    // top mark. DrawRightFeatureBottomIndex then puts its box below the line
                    // instead of above it.
                    DrawRightFeatureBottomIndex(dc, new Point(center.X, center.Y + LargeHorizontalTextOffset));
                }
            }
        }

        private void DrawRightFeatureTopIndex(DrawingContext dc, Point start)
        {
            var end = new Point(start.X + ArrowLength, start.Y);
            var markRect = CalculateHorizontalMarkRect(start, end);
            var valueText = GetTextToDraw(3.2589754, TopBrush);
            var markText = GetIndexTextToDraw(GetShortText(TopIndexValue), TopBrush);

            DrawSectionArrow(dc, start, 0, vertical: false, headAtEnd: true, headAngle: 90);
            DrawRightFeatureMark(dc, markRect, valueText, markText);
        }

        private void DrawRightFeatureMiddleIndex(DrawingContext dc, Point start)
        {
            var end = new Point(start.X + ArrowLength, start.Y);
            var markRect = CalculateHorizontalMarkRect(start, end);
            var valueText = GetTextToDraw(1.057903, MiddleBrush);
            var markText = GetIndexTextToDraw(GetShortText(MiddleIndexValue), MiddleBrush);

            // A lone middle mark under inline labels gets no arrow of its own, only the label.
            if (HasBottomMark || PlaceLabelOnTheSide)
            {
                DrawSectionArrow(dc, start, 1, vertical: false, headAtEnd: true, headAngle: 90);
            }

            DrawRightFeatureMark(dc, markRect, valueText, markText);
        }

        private void DrawRightFeatureBottomIndex(DrawingContext dc, Point start)
        {
            var end = new Point(start.X + ArrowLength, start.Y);
            var valueText = GetTextToDraw(2.715434, BottonBrush);
            // Unlike the top and middle marks, this mark does not go through GetIndexTextToDraw,
            // so a "‰" here is not shrunk.
            var markText = GetTextToDraw(GetShortText(BottomIndexValue), BottonBrush);
            Rect markRect;
            if (PlaceLabelOnTheSide)
            {
                markRect = CalculateHorizontalMarkRect(start, end);
            }
            else
            {
                // Top here has a larger Y than bottom. The Rect constructor normalises this, so
                // the box extends upward from topLeft.
                var topLeft = new Point(start.X + LargeHorizontalTextOffset, HasMiddleMark ? start.Y - SmallHorizontalTextOffset : start.Y + MarkWidth + SmallHorizontalTextOffset);
                var bottomRight = new Point(topLeft.X + MarkWidth, topLeft.Y - MarkWidth);
                markRect = new Rect(topLeft, bottomRight);
            }

            DrawSectionArrow(dc, start, HasMiddleMark ? 2 : 1, vertical: false, headAtEnd: false, headAngle: 270);
            DrawRightFeatureMark(dc, markRect, valueText, markText);
        }

        private Rect CalculateHorizontalMarkRect(Point start, Point end)
        {
            // Side labels start just beyond the arrow tip. Inline labels start 15 units right of
            // the arrow start.
            var topLeft = PlaceLabelOnTheSide ? new Point(end.X + LargeHorizontalTextOffset - 10, start.Y + 12.5) : new Point(start.X + LargeHorizontalTextOffset, start.Y - SmallHorizontalTextOffset);
            var bottomRight = new Point(topLeft.X + MarkWidth, topLeft.Y - MarkWidth);
            return new Rect(topLeft, bottomRight);
        }

        private void DrawRightFeatureMark(DrawingContext dc, Rect rect, FormattedText valueText, FormattedText markText)
        {
            if (ShowIndexes)
            {
                // Marks are centred horizontally in the box. Only "‰" is also centred vertically,
                // because it is drawn at 0.8 of the font size.
                var markPoint = new Point(rect.Left + (MarkWidth - markText.Width) / 2, rect.Top + (markText.Text == "‰" ? (MarkWidth - markText.Height) / 2 : 0));
                dc.DrawRectangle(null, _arrowPen, rect);
                dc.DrawText(markText, markPoint);
                dc.DrawText(valueText, new Point(rect.Right + SmallHorizontalTextOffset, rect.Top));
            }
            else
            {
                // Without the index box, the value takes the box's position.
                dc.DrawText(valueText, new Point(rect.Left, rect.Top));
            }
        }

        #endregion

        #region Draw top feature

        private void DrawTopFeature(DrawingContext dc, Point center)
        {
            // The top feature is only drawn when OnePointCorners is set. Otherwise only the right
            // feature appears.
            if (OnePointCorners)
            {
                DrawTarget(dc, center.X - 10, center.Y + 2);

                // These are leftward offsets from the centre. A null offset means that mark is not
                // drawn. The stacks mirror the right feature's 5/35/65 side spacing and 45/85
                // inline spacing.
                int? topLeftOffsetX = null;
                int? middleLeftOffsetX = null;
                int? bottomLeftOffsetX = null;
                if (HasMiddleMark && HasBottomMark)
                {
                    topLeftOffsetX = PlaceLabelOnTheSide ? 65 : 85;
                    middleLeftOffsetX = PlaceLabelOnTheSide ? 35 : 45;
                    bottomLeftOffsetX = 5;
                }
                else if (!HasMiddleMark && !HasBottomMark)
                {
                    topLeftOffsetX = 5;
                }
                else
                {
                    if (HasMiddleMark)
                    {
                        topLeftOffsetX = 35;
                        middleLeftOffsetX = PlaceLabelOnTheSide ? 5 : 35;
                    }
                    else if (HasBottomMark)
                    {
                        topLeftOffsetX = 35;
                        bottomLeftOffsetX = PlaceLabelOnTheSide ? 5 : 35;
                    }
                }

                if (topLeftOffsetX.HasValue)
                {
                    DrawTopFeatureTopIndex(dc, new Point(center.X - topLeftOffsetX.Value, center.Y));
                }

                if (middleLeftOffsetX.HasValue)
                {
                    DrawTopFeatureMiddleIndex(dc, new Point(center.X - middleLeftOffsetX.Value, center.Y));
                }

                if (bottomLeftOffsetX.HasValue)
                {
                    DrawTopFeatureBottomIndex(dc, new Point(center.X - bottomLeftOffsetX.Value, center.Y));
                }
            }
        }

        private Rect CalculateVerticalMarkRect(Point start, Point end, bool placeBottom = false)
        {
            Point topLeft;
            if (PlaceLabelOnTheSide)
            {
                // Side labels are centred on the arrow tip and placed above it.
                topLeft = new Point(end.X - 12.5, start.Y - MarkWidth - LargeHorizontalTextOffset + 8);
            }
            else if (placeBottom)
            {
                topLeft = new Point(start.X + SmallHorizontalTextOffset, start.Y - LargeHorizontalTextOffset);
            }
            else
            {
                topLeft = new Point(start.X - MarkWidth - SmallHorizontalTextOffset, start.Y - LargeHorizontalTextOffset);
            }

            var bottomRight = new Point(topLeft.X + MarkWidth, topLeft.Y - MarkWidth);
            return new Rect(topLeft, bottomRight);
        }

        private void DrawTopFeatureTopIndex(DrawingContext dc, Point start)
        {
            var end = new Point(start.X, start.Y - ArrowLength);
            var markRect = CalculateVerticalMarkRect(start, end);
            var valueText = GetTextToDraw(7.254385, TopBrush);
            var markText = GetIndexTextToDraw(GetShortText(TopIndexValue), TopBrush);

            // 2700 degrees equals 180 modulo 360: DrawArrow rotates the upward head by it, so the
            // head at the start points down, back toward the target.
            DrawSectionArrow(dc, start, 0, vertical: true, headAtEnd: false, headAngle: 2700);
            DrawTopFeatureMark(dc, markRect, valueText, markText);
        }

        private void DrawTopFeatureMiddleIndex(DrawingContext dc, Point start)
        {
            var end = new Point(start.X, start.Y - ArrowLength);
            var valueText = GetTextToDraw(6.853593, MiddleBrush);
            var markText = GetIndexTextToDraw(GetShortText(MiddleIndexValue), MiddleBrush);
            Rect markRect;
            if (HasBottomMark || PlaceLabelOnTheSide)
            {
                markRect = CalculateVerticalMarkRect(start, end);
                DrawSectionArrow(dc, start, 1, vertical: true, headAtEnd: false, headAngle: 2700);
            }
            else
            {
                markRect = CalculateVerticalMarkRect(start, end, true);
            }

            DrawTopFeatureMark(dc, markRect, valueText, markText);
        }

        private void DrawTopFeatureBottomIndex(DrawingContext dc, Point start)
        {
            var end = new Point(start.X, start.Y - ArrowLength);
            var valueText = GetTextToDraw(5.458658, BottonBrush);
            var markText = GetTextToDraw(GetShortText(BottomIndexValue), BottonBrush);
            Rect markRect;
            if (HasMiddleMark || PlaceLabelOnTheSide)
            {
                markRect = CalculateVerticalMarkRect(start, end);
                DrawSectionArrow(dc, start, HasMiddleMark ? 2 : 1, vertical: true, headAtEnd: false, headAngle: 2700);
            }
            else
            {
                markRect = CalculateVerticalMarkRect(start, end, true);
            }

            DrawTopFeatureMark(dc, markRect, valueText, markText);
        }

        private void DrawTopFeatureMark(DrawingContext dc, Rect rect, FormattedText valueText, FormattedText markText)
        {
            var center = new Point(rect.Left + MarkWidth / 2, rect.Top + MarkWidth / 2);
            // The vertical marks reuse the horizontal layout, rotated -90° about the box centre.
            // This Push must be balanced by the Pop at the end of the method.
            dc.PushTransform(new RotateTransform(270, center.X, center.Y));
            if (ShowIndexes)
            {
                var markPoint = new Point(rect.Left + (MarkWidth - markText.Width) / 2, rect.Top + (markText.Text == "‰" ? (MarkWidth - markText.Height) / 2 : 0));
                dc.DrawRectangle(null, _arrowPen, rect);
                dc.DrawText(markText, markPoint);
                dc.DrawText(valueText, new Point(rect.Right + SmallHorizontalTextOffset, rect.Top));
            }
            else
            {
                dc.DrawText(valueText, new Point(rect.Left, rect.Top));
            }

            dc.Pop();
        }

        #endregion

        #region Draw rectangle

        private void DrawRectangle(DrawingContext dc, Point center)
        {
            dc.DrawLine(_rectanglePen, new Point(center.X - RectangleWidth, center.Y), center);
            dc.DrawLine(_rectanglePen, new Point(center.X, center.Y + RectangleHeight), center);
        }

        #endregion

        #region Text utils

        /// <summary>
        /// Marks show at most two characters. Null, whitespace and one-character values are
        /// returned unchanged.
        /// </summary>
        private string GetShortText(string str)
        {
            if (str.IsNullOrWhiteSpace() || str.Length < 2)
            {
                return str;
            }

            return str.Substring(0, 2);
        }

        private FormattedText GetIndexTextToDraw(string value, Brush brush)
        {
            var text = GetTextToDraw(value, brush);
            if (value == "‰")
            {
                text.SetFontSize(FontSize * 0.8);
            }

            return text;
        }

        private FormattedText GetTextToDraw(double value, Brush brush)
        {
            return GetTextToDraw(GetValueWithPrecision(value, Precision), brush);
        }

        /// <summary>
        /// Null is drawn as empty text. Passing PixelsPerDip keeps the text sharp on high-DPI
        /// screens.
        /// </summary>
        private FormattedText GetTextToDraw(string value, Brush brush)
        {
            return new FormattedText(
                value ?? string.Empty,
                CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight,
                new Typeface("Verdana"),
                FontSize,
                brush,
                VisualTreeHelper.GetDpi(this).PixelsPerDip);
        }

        private string GetValueWithPrecision(double value, int precision)
        {
            // Uses the current culture's formatting. A decimal comma is replaced with a point, so
            // "3,26" becomes "3.26". With precision 2 the format string is "0.00".
            return (precision == 0 ? Math.Floor(value).ToString() : value.ToString($"0.{'0'.Repeat(precision)}")).Replace(",", ".");
        }

        #endregion
    }
}
