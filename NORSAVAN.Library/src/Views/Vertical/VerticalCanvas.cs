/*
 * Draws a fixed preview of a corner: an L of two lines, a target symbol, up to three labelled
 * section arrows pointing right from the corner, and, when OnePointCorners is set, a second set of
 * upward arrows left of it. Every dependency property is registered with AffectsRender, so any
 * change reruns OnRender, which runs RenderPreview inside a ColorUtils.BeginRender scope.
 * RenderPreview computes one center point and passes it to the corner, right-feature and
 * top-feature drawers. Each feature picks per-row start points from HasMiddleMark, HasBottomMark
 * and PlaceLabelOnTheSide, then draws an arrow through DrawSectionArrow and a label through a mark
 * method. A label shows a fixed sample number formatted with Precision and, when ShowIndexes is
 * on, a boxed index of at most two characters.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NORSAVAN.Library.CadUtils;
using NORSAVAN.Model.Enums;
using NORSAVAN.Presentation.Extensions;
using NORSAVAN.Common.Extensions;

namespace NORSAVAN.Library.Views.Vertical
{
    using Point = System.Windows.Point;
    public class VerticalCanvas : Control
    {
        /// <summary>
        /// Number of decimals used for the sample values; 0 selects the Math.Floor path in
        /// GetValueWithPrecision.
        /// </summary>
        public static readonly DependencyProperty PrecisionProperty =
            DependencyProperty.Register("Precision", typeof(int), typeof(VerticalCanvas),
                new FrameworkPropertyMetadata(0) {AffectsRender = true});

        public int Precision
        {
            set => SetValue(PrecisionProperty, value);
            get => (int) GetValue(PrecisionProperty);
        }

        public static readonly DependencyProperty TopIndexValueProperty =
            DependencyProperty.Register("TopIndexValue", typeof(string), typeof(VerticalCanvas),
                new FrameworkPropertyMetadata((string) null) {AffectsRender = true});

        public string TopIndexValue
        {
            set => SetValue(TopIndexValueProperty, value);
            get => (string) GetValue(TopIndexValueProperty);
        }

        /// <summary>
        /// The getter casts the stored brush to SolidColorBrush and returns it through
        /// GetInvertedBrushColor, so the value read back is not the object that was set;
        /// MiddleBrush and BottonBrush work the same way.
        /// </summary>
        public static readonly DependencyProperty TopBrushProperty =
            DependencyProperty.Register("TopBrush", typeof(Brush), typeof(VerticalCanvas),
                new FrameworkPropertyMetadata((Brush) null) {AffectsRender = true});

        public Brush TopBrush
        {
            set => SetValue(TopBrushProperty, value);
            get => ((SolidColorBrush) GetValue(TopBrushProperty)).GetInvertedBrushColor();
        }

        /// <summary>
        /// Together with HasBottomMark, this sets how many rows each feature draws and where every
        /// row sits.
        /// </summary>
        public static readonly DependencyProperty HasMiddleMarkProperty =
            DependencyProperty.Register("HasMiddleMark", typeof(bool), typeof(VerticalCanvas),
                new FrameworkPropertyMetadata(false) {AffectsRender = true});

        public bool HasMiddleMark
        {
            set => SetValue(HasMiddleMarkProperty, value);
            get => (bool) GetValue(HasMiddleMarkProperty);
        }

        public static readonly DependencyProperty MiddleIndexValueProperty =
            DependencyProperty.Register("MiddleIndexValue", typeof(string), typeof(VerticalCanvas),
                new FrameworkPropertyMetadata((string) null) {AffectsRender = true});

        public string MiddleIndexValue
        {
            set => SetValue(MiddleIndexValueProperty, value);
            get => (string) GetValue(MiddleIndexValueProperty);
        }

        public static readonly DependencyProperty MiddleBrushProperty =
            DependencyProperty.Register("MiddleBrush", typeof(Brush), typeof(VerticalCanvas),
                new FrameworkPropertyMetadata((Brush) null) {AffectsRender = true});

        public Brush MiddleBrush
        {
            set => SetValue(MiddleBrushProperty, value);
            get => ((SolidColorBrush) GetValue(MiddleBrushProperty)).GetInvertedBrushColor();
        }

        public static readonly DependencyProperty HasBottomMarkProperty =
            DependencyProperty.Register("HasBottomMark", typeof(bool), typeof(VerticalCanvas),
                new FrameworkPropertyMetadata(false) {AffectsRender = true});

        public bool HasBottomMark
        {
            set => SetValue(HasBottomMarkProperty, value);
            get => (bool) GetValue(HasBottomMarkProperty);
        }

        public static readonly DependencyProperty BottomIndexValueProperty =
            DependencyProperty.Register("BottomIndexValue", typeof(string), typeof(VerticalCanvas),
                new FrameworkPropertyMetadata((string) null) {AffectsRender = true});

        public string BottomIndexValue
        {
            set => SetValue(BottomIndexValueProperty, value);
            get => (string) GetValue(BottomIndexValueProperty);
        }

        public static readonly DependencyProperty BottonBrushProperty =
            DependencyProperty.Register("BottonBrush", typeof(Brush), typeof(VerticalCanvas),
                new FrameworkPropertyMetadata((Brush) null) {AffectsRender = true});

        public Brush BottonBrush
        {
            set => SetValue(BottonBrushProperty, value);
            get => ((SolidColorBrush) GetValue(BottonBrushProperty)).GetInvertedBrushColor();
        }

        /// <summary>
        /// Registered under the name "ArrowType"; only ArrowTypeEnum.Painted changes drawing,
        /// through FillArrow.
        /// </summary>
        public static readonly DependencyProperty ArrowDesignProperty =
            DependencyProperty.Register("ArrowType", typeof(ArrowTypeEnum), typeof(VerticalCanvas),
                new FrameworkPropertyMetadata(ArrowTypeEnum.Open) {AffectsRender = true});

        public ArrowTypeEnum ArrowType
        {
            set => SetValue(ArrowDesignProperty, value);
            get => (ArrowTypeEnum) GetValue(ArrowDesignProperty);
        }


        public static readonly DependencyProperty OnePointCornersProperty =
            DependencyProperty.Register("OnePointCorners", typeof(bool),
                typeof(VerticalCanvas), new FrameworkPropertyMetadata(false) {AffectsRender = true});

        public bool OnePointCorners
        {
            set => SetValue(OnePointCornersProperty, value);
            get => (bool) GetValue(OnePointCornersProperty);
        }

        /// <summary>
        /// Switches between two layouts: arrows grouped and centered by DrawSectionArrow with short
        /// arrows, or long arrows with labels beside the arrow start.
        /// </summary>
        public static readonly DependencyProperty PlaceLabelOnTheSideProperty =
            DependencyProperty.Register("PlaceLabelOnTheSide", typeof(bool),
                typeof(VerticalCanvas), new FrameworkPropertyMetadata(false) {AffectsRender = true});

        public bool PlaceLabelOnTheSide
        {
            set => SetValue(PlaceLabelOnTheSideProperty, value);
            get => (bool) GetValue(PlaceLabelOnTheSideProperty);
        }

        /// <summary>
        /// When false, each mark draws only the sample value, with no box and no index text.
        /// </summary>
        public static readonly DependencyProperty ShowIndexesProperty =
            DependencyProperty.Register("ShowIndexes", typeof(bool), typeof(VerticalCanvas),
                new FrameworkPropertyMetadata(false) {AffectsRender = true});

        public bool ShowIndexes
        {
            set => SetValue(ShowIndexesProperty, value);
            get => (bool) GetValue(ShowIndexesProperty);
        }

        /// <summary>
        /// The arrow length is LongArrowLength, or ShortArrowLength when PlaceLabelOnTheSide is set
        /// (see ArrowLength).
        /// </summary>
        private const double LongArrowLength = 58;
        private const double ShortArrowLength = 29;
        /// <summary>
        /// Side of the square index box; it is also the unit that label rectangles are built from.
        /// </summary>
        private const double MarkWidth = 25;
        private const double SmallHorizontalTextOffset = 7;
        private const double LargeHorizontalTextOffset = 15;

        private readonly Pen _rectanglePen = new(Brushes.Chartreuse, 1.5);
        /// <summary>
        /// Used for both the section arrows and the index boxes.
        /// </summary>
        private readonly Pen _arrowPen = new(Brushes.Black.GetInvertedBrushColor(), 1.5);
        private readonly Pen _targetPen = new(Brushes.Red, 1);
        private readonly Geometry _target = Geometry.Parse(
            "M14.5711 1.13601L13.864 0.428902L11.0197 3.27318C8.9858 1.57557 6.0142 1.57557 3.98032 3.27318L1.13604 0.428902L0.428932 1.13601L3.27321 3.98029C1.5756 6.01417 1.5756 8.98577 3.27321 11.0196L0.428932 13.8639L1.13604 14.571L3.98032 11.7268C6.0142 13.4244 8.9858 13.4244 11.0197 11.7268L13.864 14.571L14.5711 13.8639L11.7268 11.0196C13.4244 8.98577 13.4244 6.01417 11.7268 3.98029L14.5711 1.13601ZM10.309 3.98386C8.67108 2.67201 6.32893 2.67201 4.69099 3.98386L7.5 6.79286L10.309 3.98386ZM8.20711 7.49997L11.0161 4.69096C12.328 6.32889 12.328 8.67105 11.0161 10.309L8.20711 7.49997ZM6.79289 7.49997L3.98389 4.69096C2.67204 6.3289 2.67204 8.67105 3.98389 10.309L6.79289 7.49997ZM4.69099 11.0161L7.5 8.20708L10.309 11.0161C8.67108 12.3279 6.32892 12.3279 4.69099 11.0161Z");

        /// <summary>
        /// Because the center X in RenderPreview is ActualWidth / 2 - 20, subtracting this width
        /// puts the horizontal corner line's far end at X = 0.
        /// </summary>
        private double RectangleWidth => ActualWidth / 2 - 20;
        /// <summary>
        /// With center Y at ActualHeight / 2 - 30, the vertical line ends at ActualHeight + 20, 20
        /// units past the control's bottom edge.
        /// </summary>
        private double RectangleHeight => ActualHeight / 2 + 50;

        private double ArrowLength => PlaceLabelOnTheSide ? ShortArrowLength : LongArrowLength;

        private bool FillArrow => ArrowType == ArrowTypeEnum.Painted;

        /// <summary>
        /// Clearing the error template keeps WPF validation from drawing an adorner over the
        /// preview.
        /// </summary>
        public VerticalCanvas()
        {
            FontSize = 19;
            Focusable = false;
            Validation.SetErrorTemplate(this, null);
        }

        protected override void OnRender(DrawingContext dc)
        {
            using (ColorUtils.BeginRender())
                RenderPreview(dc);
        }

        /// <summary>
        /// Any change to this center formula must also be made in DrawSectionArrow, which rebuilds
        /// the same point from ActualWidth and ActualHeight.
        /// </summary>
        private void RenderPreview(DrawingContext dc)
        {
            var rectangleCenter = new Point(ActualWidth / 2 - 20, ActualHeight / 2 - 30);
            DrawRectangle(dc, rectangleCenter);
            DrawRightFeature(dc, rectangleCenter);
            DrawTopFeature(dc, rectangleCenter);
        }

        #region Right feature

        /// <summary>
        /// Rows go downward from the center: top at +5; middle at +35 with side labels or +45
        /// otherwise; bottom at +65/+85 when a middle row exists, +45 with side labels, or +15
        /// otherwise.
        /// </summary>
        private void DrawRightFeature(DrawingContext dc, Point center)
        {
            DrawTarget(dc, center.X + 2, center.Y);
            DrawRightFeatureTopIndex(dc, new Point(center.X, center.Y + 5));
            if (HasMiddleMark)
                DrawRightFeatureMiddleIndex(dc, new Point(center.X, PlaceLabelOnTheSide ? center.Y + 35 : center.Y + 45));
            // The unbraced else branches belong to the inner HasMiddleMark check, so all three
            // bottom placements happen only when HasBottomMark is set.
            if (HasBottomMark)
                if (HasMiddleMark)
                    DrawRightFeatureBottomIndex(dc,
                        new Point(center.X, PlaceLabelOnTheSide ? center.Y + 65 : center.Y + 85));
                else if (PlaceLabelOnTheSide)
                    DrawRightFeatureBottomIndex(dc, new Point(center.X, center.Y + 45));
                else
                    DrawRightFeatureBottomIndex(dc, new Point(center.X, center.Y + LargeHorizontalTextOffset));
        }

        /// <summary>
        /// Row 0 arrow, horizontal, with its head at the far end; the end point is used only to
        /// place the label rectangle.
        /// </summary>
        private void DrawRightFeatureTopIndex(DrawingContext dc, Point start)
        {
            var end = new Point(start.X + ArrowLength, start.Y);
            var rect = CalculateHorizontalMarkRect(start, end);
            var underlyingText = GetTextToDraw(3.2589754, TopBrush);
            var indexText = GetIndexTextToDraw(GetShortText(TopIndexValue), TopBrush);
            DrawSectionArrow(dc, start, 0, false, true, 90);
            DrawRightFeatureMark(dc, rect, underlyingText, indexText);
        }

        private void DrawRightFeatureMiddleIndex(DrawingContext dc, Point start)
        {
            var end = new Point(start.X + ArrowLength, start.Y);
            var rect = CalculateHorizontalMarkRect(start, end);
            var underlyingText = GetTextToDraw(1.057903, MiddleBrush);
            var indexText = GetIndexTextToDraw(GetShortText(MiddleIndexValue), MiddleBrush);
            // With neither a bottom row nor side labels, no arrow is drawn for this row and only
            // the mark appears.
            if (HasBottomMark || PlaceLabelOnTheSide)
                DrawSectionArrow(dc, start, 1, false, true, 90);
            DrawRightFeatureMark(dc, rect, underlyingText, indexText);
        }

        /// <summary>
        /// The arrow head sits at the start point (headAtEnd false, angle 270), and the row index
        /// is 2 or 1 depending on whether a middle row occupies slot 1.
        /// </summary>
        private void DrawRightFeatureBottomIndex(DrawingContext dc, Point start)
        {
            var end = new Point(start.X + ArrowLength, start.Y);
            var underlyingText = GetTextToDraw(2.715434, BottonBrush);
            var indexText = GetTextToDraw(GetShortText(BottomIndexValue), BottonBrush);
            Rect rect;
            if (PlaceLabelOnTheSide)
            {
                rect = CalculateHorizontalMarkRect(start, end);
            }
            else
            {
                // Without side labels, the box is 15 right of the start. With a middle row it sits
                // just above the arrow (bottom edge at start.Y - 7). Otherwise it sits below
                // (bottom edge at start.Y + 32), so it spans start.Y + 7 to start.Y + 32.
                var labelStart = new Point(start.X + LargeHorizontalTextOffset,
                    HasMiddleMark ? start.Y - SmallHorizontalTextOffset : start.Y + MarkWidth + SmallHorizontalTextOffset);
                var labelEnd = new Point(labelStart.X + MarkWidth, labelStart.Y - MarkWidth);
                rect = new Rect(labelStart, labelEnd);
            }

            DrawSectionArrow(dc, start, HasMiddleMark ? 2 : 1, false, false, 270);
            DrawRightFeatureMark(dc, rect, underlyingText, indexText);
        }

        /// <summary>
        /// Returns a MarkWidth square whose bottom-left corner is labelStart; Rect(Point, Point)
        /// normalises the upward second point. Example without side labels: start (100,200) gives
        /// labelStart (115,193) and a rect over X 115 to 140, Y 168 to 193.
        /// </summary>
        private Rect CalculateHorizontalMarkRect(Point start, Point end)
        {
            Point labelStart;
            if (PlaceLabelOnTheSide)
            {
                // Side labels go just past the arrow end, lowered by half a box.
                labelStart = new Point(end.X + LargeHorizontalTextOffset - 10, start.Y + (MarkWidth / 2));
            }
            else
            {
                labelStart = new Point(start.X + LargeHorizontalTextOffset, start.Y - SmallHorizontalTextOffset);
            }

            var labelEnd = new Point(labelStart.X + MarkWidth, labelStart.Y - MarkWidth);
            return new Rect(labelStart, labelEnd);
        }

        /// <summary>
        /// The index is centered horizontally in the box. Only "‰" is also centered vertically;
        /// other index text is top-aligned. The value text goes 7 to the right of the box.
        /// </summary>
        private void DrawRightFeatureMark(DrawingContext dc, Rect rect, FormattedText valueText,
            FormattedText markText)
        {
            if (ShowIndexes)
            {
                var posArrows = new Point(rect.Left + (MarkWidth - markText.Width) / 2,
                    rect.Top + (markText.Text == "‰" ? (MarkWidth - markText.Height) / 2 : 0));
                dc.DrawRectangle(null, _arrowPen, rect);
                dc.DrawText(markText, posArrows);
                dc.DrawText(valueText, new Point(rect.Right + SmallHorizontalTextOffset, rect.Top));
            }
            else
            {
                dc.DrawText(valueText, new Point(rect.Left, rect.Top));
            }
        }

        #endregion

        #region Top feature

        /// <summary>
        /// Draws only when OnePointCorners is set. Rows are placed left of the center by
        /// subtracting an X offset; every combination of HasMiddleMark and HasBottomMark gets
        /// exactly one branch below.
        /// </summary>
        private void DrawTopFeature(DrawingContext dc, Point center)
        {
            if (!OnePointCorners) return;
            DrawTarget(dc, center.X - 10, center.Y + 2);
            int? topIndexOffset = null;
            int? middleIndexOffset = null;
            int? bottomIndexOffset = null;
            // With all three rows, the order is reversed from the right feature: top is farthest
            // left (65 or 85) and bottom is closest (5).
            if (HasMiddleMark && HasBottomMark)
            {
                topIndexOffset = PlaceLabelOnTheSide ? 65 : 85;
                middleIndexOffset = PlaceLabelOnTheSide ? 35 : 45;
                bottomIndexOffset = 5;
            }
            else if (!HasMiddleMark && !HasBottomMark)
            {
                topIndexOffset = 5;
            }
            else if (HasMiddleMark)
            {
                topIndexOffset = 35;
                // Without side labels, middle gets the same offset as top (35), so the two share
                // one arrow line and DrawTopFeatureMiddleIndex draws no arrow of its own.
                middleIndexOffset = PlaceLabelOnTheSide ? 5 : 35;
            }
            else if (HasBottomMark)
            {
                topIndexOffset = 35;
                bottomIndexOffset = PlaceLabelOnTheSide ? 5 : 35;
            }

            if (topIndexOffset.HasValue)
            {
                DrawTopFeatureTopIndex(dc, new Point(center.X - topIndexOffset.Value, center.Y));
            }

            if (middleIndexOffset.HasValue)
            {
                DrawTopFeatureMiddleIndex(dc, new Point(center.X - middleIndexOffset.Value, center.Y));
            }

            if (bottomIndexOffset.HasValue)
            {
                DrawTopFeatureBottomIndex(dc, new Point(center.X - bottomIndexOffset.Value, center.Y));
            }
        }

        /// <summary>
        /// Side labels center the box on the arrow's X above its tip region. placeBottom puts the
        /// box 7 right of the arrow. The default puts it 7 left, at start.X - 32. All three are 15
        /// (side: 32) above the start before the upward MarkWidth span.
        /// </summary>
        private Rect CalculateVerticalMarkRect(Point start, Point end, bool placeBottom = false)
        {
            Point labelStart;
            if (PlaceLabelOnTheSide)
            {
                labelStart = new Point(end.X - MarkWidth / 2, start.Y - MarkWidth - LargeHorizontalTextOffset + 8);
            }
            else if (placeBottom)
            {
                labelStart = new Point(start.X + SmallHorizontalTextOffset, start.Y - LargeHorizontalTextOffset);
            }
            else
            {
                labelStart = new Point(start.X - MarkWidth - SmallHorizontalTextOffset, start.Y - LargeHorizontalTextOffset);
            }

            var labelEnd = new Point(labelStart.X + MarkWidth, labelStart.Y - MarkWidth);
            return new Rect(labelStart, labelEnd);
        }

        private void DrawTopFeatureTopIndex(DrawingContext dc, Point start)
        {
            var end = new Point(start.X, start.Y - ArrowLength);
            var rect = CalculateVerticalMarkRect(start, end, false);
            var underlyingText = GetTextToDraw(7.254385, TopBrush);
            var indexText = GetIndexTextToDraw(GetShortText(TopIndexValue), TopBrush);
            // Same call shape as the right feature's top row, but vertical, with the head at
            // labelStart.
            DrawSectionArrow(dc, start, 0, true, false, 2700);
            DrawTopFeatureMark(dc, rect, underlyingText, indexText);
        }

        private void DrawTopFeatureMiddleIndex(DrawingContext dc, Point start)
        {
            var end = new Point(start.X, start.Y - ArrowLength);
            var underlyingText = GetTextToDraw(6.853593, MiddleBrush);
            var indexText = GetIndexTextToDraw(GetShortText(MiddleIndexValue), MiddleBrush);

            Rect rect;
            // Without a bottom row or side labels, this row shares the top row's X, so it draws no
            // arrow and puts its label on the opposite side (placeBottom).
            if (HasBottomMark || PlaceLabelOnTheSide)
            {
                rect = CalculateVerticalMarkRect(start, end, false);
                DrawSectionArrow(dc, start, 1, true, false, 2700);
            }
            else
            {
                rect = CalculateVerticalMarkRect(start, end, true);
            }

            DrawTopFeatureMark(dc, rect, underlyingText, indexText);
        }

        private void DrawTopFeatureBottomIndex(DrawingContext dc, Point start)
        {
            var end = new Point(start.X, start.Y - ArrowLength);
            var underlyingText = GetTextToDraw(5.458658, BottonBrush);
            var indexText = GetTextToDraw(GetShortText(BottomIndexValue), BottonBrush);

            Rect rect;
            // Mirrors the middle-row rule: alone and without side labels it shares the top row's
            // arrow line, so only a right-side label is drawn.
            if (HasMiddleMark || PlaceLabelOnTheSide)
            {
                rect = CalculateVerticalMarkRect(start, end, false);
                DrawSectionArrow(dc, start, HasMiddleMark ? 2 : 1, true, false, 2700);
            }
            else
            {
                rect = CalculateVerticalMarkRect(start, end, true);
            }

            DrawTopFeatureMark(dc, rect, underlyingText, indexText);
        }

        /// <summary>
        /// Same drawing as DrawRightFeatureMark, but rotated 270 degrees about the box center (rect
        /// corner plus half MarkWidth). The Pop at the end must stay paired with this
        /// PushTransform, or later drawing would remain rotated.
        /// </summary>
        private void DrawTopFeatureMark(DrawingContext dc, Rect rect, FormattedText valueText, FormattedText markText)
        {
            var rotationCenter = new Point(rect.Left + MarkWidth / 2, rect.Top + MarkWidth / 2);
            dc.PushTransform(new RotateTransform(270, rotationCenter.X, rotationCenter.Y));
            if (ShowIndexes)
            {
                var posArrows = new Point(rect.Left + (MarkWidth - markText.Width) / 2,
                    rect.Top + (markText.Text == "‰" ? (MarkWidth - markText.Height) / 2 : 0));
                dc.DrawRectangle(null, _arrowPen, rect);
                dc.DrawText(markText, posArrows);
                dc.DrawText(valueText, new Point(rect.Right + SmallHorizontalTextOffset, rect.Top));
            }
            else
            {
                dc.DrawText(valueText, new Point(rect.Left, rect.Top));
            }

            dc.Pop();
        }

        #endregion

        #region Draw Common

        /// <summary>
        /// Draws only two lines meeting at the center, one to the left and one downward, forming an
        /// open corner rather than a closed rectangle.
        /// </summary>
        private void DrawRectangle(DrawingContext dc, Point center)
        {
            dc.DrawLine(_rectanglePen, new Point(center.X - RectangleWidth, center.Y), center);
            dc.DrawLine(_rectanglePen, new Point(center.X, center.Y + RectangleHeight), center);
        }

        /// <summary>
        /// The scale is pushed inside the translate, so the path is scaled to 0.75 about its own
        /// origin first and then moved to the offset; both Pops undo the two pushes.
        /// </summary>
        private void DrawTarget(DrawingContext dc, double offsetX, double offsetY)
        {
            dc.PushTransform(new TranslateTransform(offsetX, offsetY));
            dc.PushTransform(new ScaleTransform(0.75, 0.75));
            dc.DrawDrawing(new GeometryDrawing(null, _targetPen, _target));
            dc.Pop();
            dc.Pop();
        }

        /// <summary>
        /// labelStart is a Point struct, so changes below stay local. With side labels, one axis of
        /// the caller's start is replaced by a grouped position, and the other axis is kept.
        /// </summary>
        private void DrawSectionArrow(DrawingContext dc, Point labelStart, int rowIndex, bool vertical,
            bool headAtEnd, double headAngle)
        {
            if (PlaceLabelOnTheSide)
            {
                const double offsetBetweenArrows = 14.17910447761194;
                var positionCount = 1 + (HasMiddleMark ? 1 : 0) + (HasBottomMark ? 1 : 0);
                // Centers the rows around the group midpoint. With 3 rows, indexes 0, 1 and 2 give
                // offsets of -1, 0 and +1 times the spacing; with 2 rows, indexes 0 and 1 give
                // -0.5 and +0.5.
                var arrowOffset = (rowIndex - (positionCount - 1) / 2.0) * offsetBetweenArrows;
                var rectangleStart = new Point(ActualWidth / 2 - 20, ActualHeight / 2 - 30);
                if (vertical)
                {
                    // Vertical groups shift left of the rectangle start by 35, 20 or 5 for 3, 2 or
                    // 1 rows.
                    var verticalArrowStartOffset = positionCount == 3 ? 35 : positionCount == 2 ? 20 : 5;
                    labelStart.X = rectangleStart.X - verticalArrowStartOffset + arrowOffset;    
                }
                else
                {
                    // Horizontal groups shift down by 35 (middle and bottom), 25 (bottom only), 20
                    // (middle only) or 5 (neither).
                    var horizontalArrowOffset = HasBottomMark ? HasMiddleMark ? 35 : 25 : HasMiddleMark ? 20 : 5;
                    labelStart.Y = rectangleStart.Y + horizontalArrowOffset + arrowOffset;
                }
            }
            // The arrow runs ArrowLength up when vertical, or to the right otherwise. headAtEnd
            // chooses which end gets the head, and FillArrow is passed for painted heads.
            var arrowEnd = vertical ? new Point(labelStart.X, labelStart.Y - ArrowLength) : new Point(labelStart.X + ArrowLength, labelStart.Y);
            dc.DrawArrow(_arrowPen, labelStart, arrowEnd, headAtEnd ? arrowEnd : labelStart, headAngle, FillArrow);
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Null or whitespace input and strings shorter than 2 are returned unchanged; "ABC"
        /// becomes "AB".
        /// </summary>
        private string GetShortText(string str) =>
            str.IsNullOrWhiteSpace() || str.Length < 2 ? str : str.Substring(0, 2);

        /// <summary>
        /// A "‰" index is drawn at 80% of FontSize (15.2 with the default 19) so it fits the box;
        /// any other value keeps full size.
        /// </summary>
        private FormattedText GetIndexTextToDraw(string value, Brush brush)
        {
            var text = GetTextToDraw(value, brush);
            if (value == "‰")
            {
                text.SetFontSize(FontSize * 0.8);
            }

            return text;
        }

        private FormattedText GetTextToDraw(double value, Brush brush) =>
            GetTextToDraw(GetValueWithPrecision(value, Precision), brush);

        /// <summary>
        /// Null text is drawn as an empty string, in Verdana at the control's FontSize, scaled for
        /// this visual's DPI.
        /// </summary>
        private FormattedText GetTextToDraw(string value, Brush brush) =>
            new(value ?? string.Empty, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                new Typeface("Verdana"), FontSize, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip);

        /// <summary>
        /// Precision 0 truncates with Math.Floor, so 3.2589754 gives "3". Otherwise a custom "0."
        /// pattern is used. Any comma from the current culture is replaced with a dot, so the
        /// decimal separator is always a dot.
        /// </summary>
        private string GetValueWithPrecision(double value, int precision) =>
            (precision == 0 ? Math.Floor(value).ToString() : value.ToString("0." + '0'.Repeat(precision))).Replace(",",".");

        #endregion
    }
}
