/*
 * Draws a fixed preview of dimension annotations on a WPF control. On each render, RenderPreview
 * works out a center point from the control's size and the CenterTopDimension flag. It then draws,
 * in order, two solid lines meeting at that point, two dashed reference lines offset by LineSize,
 * a scaled target shape, a horizontal dimension above the center and, only when OnePointCorners is
 * set, a matching vertical one to its right. Labels are literal sample numbers wrapped in prefix
 * and postfix text cut to four characters, coloured by the design and actual brushes and stacked
 * by DimensionOrder. Every dependency property is registered as affecting render, so any change
 * redraws the preview.
 */
using NORSAVAN.Common.Extensions;
using NORSAVAN.Library.CadUtils;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace NORSAVAN.Library.Views.Dimension
{
    using Point = System.Windows.Point;
    public class DimensionCanvas : Control
    {
        /// <summary>
        /// Length of each dimension line, and also how far the dashed reference lines sit from the
        /// center.
        /// </summary>
        private const double LineSize = 120;
        /// <summary>
        /// Distance between the center and each dimension line.
        /// </summary>
        private const double LineHeight = 30;

        public static readonly DependencyProperty CenterTopDimensionProperty = DependencyProperty.Register("CenterTopDimension", typeof(bool), typeof(DimensionCanvas), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty OnePointCornersProperty = DependencyProperty.Register("OnePointCorners", typeof(bool), typeof(DimensionCanvas), new FrameworkPropertyMetadata(false) { AffectsRender = true });
        public static readonly DependencyProperty HasDesignDimensionProperty = DependencyProperty.Register("HasDesignDimension", typeof(bool), typeof(DimensionCanvas), new FrameworkPropertyMetadata(false) { AffectsRender = true });

        /// <summary>
        /// No default value is given, so an unset DimensionOrder reads as 0, which puts the design
        /// label in the upper slot.
        /// </summary>
        public static readonly DependencyProperty DimensionOrderProperty = DependencyProperty.Register("DimensionOrder", typeof(int), typeof(DimensionCanvas), new FrameworkPropertyMetadata() { AffectsRender = true });
        public static readonly DependencyProperty DesignDimensionPrefixProperty = DependencyProperty.Register("DesignDimensionPrefix", typeof(string), typeof(DimensionCanvas), new FrameworkPropertyMetadata() { AffectsRender = true });
        public static readonly DependencyProperty DesignDimensionPostfixProperty = DependencyProperty.Register("DesignDimensionPostfix", typeof(string), typeof(DimensionCanvas), new FrameworkPropertyMetadata() { AffectsRender = true });
        public static readonly DependencyProperty DesignDimensionBrushProperty = DependencyProperty.Register("DesignDimensionBrush", typeof(Brush), typeof(DimensionCanvas), new FrameworkPropertyMetadata() { AffectsRender = true });

        public static readonly DependencyProperty HasActualDimensionProperty = DependencyProperty.Register("HasActualDimension", typeof(bool), typeof(DimensionCanvas), new FrameworkPropertyMetadata(false) { AffectsRender = true });
        public static readonly DependencyProperty ActualDimensionPrefixProperty = DependencyProperty.Register("ActualDimensionPrefix", typeof(string), typeof(DimensionCanvas), new FrameworkPropertyMetadata() { AffectsRender = true });
        public static readonly DependencyProperty ActualDimensionPostfixProperty = DependencyProperty.Register("ActualDimensionPostfix", typeof(string), typeof(DimensionCanvas), new FrameworkPropertyMetadata() { AffectsRender = true });
        public static readonly DependencyProperty ActualDimensionBrushProperty = DependencyProperty.Register("ActualDimensionBrush", typeof(Brush), typeof(DimensionCanvas), new FrameworkPropertyMetadata() { AffectsRender = true });

        public bool CenterTopDimension
        {
            get { return (bool)this.GetValue(CenterTopDimensionProperty); }
            set { this.SetValue(CenterTopDimensionProperty, value); }
        }

        public bool OnePointCorners
        {
            get { return (bool)this.GetValue(OnePointCornersProperty); }
            set { this.SetValue(OnePointCornersProperty, value); }
        }

        public int DimensionOrder
        {
            get { return (int)this.GetValue(DimensionOrderProperty); }
            set { this.SetValue(DimensionOrderProperty, value); }
        }

        #region Design Dimension
        public bool HasDesignDimension
        {
            get { return (bool)this.GetValue(HasDesignDimensionProperty); }
            set { this.SetValue(HasDesignDimensionProperty, value); }
        }

        public string DesignDimensionPrefix
        {
            get { return (string)this.GetValue(DesignDimensionPrefixProperty); }
            set { this.SetValue(DesignDimensionPrefixProperty, value); }
        }

        public string DesignDimensionPostfix
        {
            get { return (string)this.GetValue(DesignDimensionPostfixProperty); }
            set { this.SetValue(DesignDimensionPostfixProperty, value); }
        }

        public Brush DesignDimensionBrush
        {
            // The stored value is cast to SolidColorBrush, so assigning any other brush type makes
            // this getter throw InvalidCastException. Callers get the GetInvertedBrushColor
            // result, not the stored brush.
            get { return ((SolidColorBrush)this.GetValue(DesignDimensionBrushProperty)).GetInvertedBrushColor(); }
            set { this.SetValue(DesignDimensionBrushProperty, value); }
        }
        #endregion

        #region Actual Dimension
        public bool HasActualDimension
        {
            get { return (bool)this.GetValue(HasActualDimensionProperty); }
            set { this.SetValue(HasActualDimensionProperty, value); }
        }

        public string ActualDimensionPrefix
        {
            get { return (string)this.GetValue(ActualDimensionPrefixProperty); }
            set { this.SetValue(ActualDimensionPrefixProperty, value); }
        }

        public string ActualDimensionPostfix
        {
            get { return (string)this.GetValue(ActualDimensionPostfixProperty); }
            set { this.SetValue(ActualDimensionPostfixProperty, value); }
        }
        public Brush ActualDimensionBrush
        {
            // Same SolidColorBrush cast and GetInvertedBrushColor conversion as
            // DesignDimensionBrush.
            get { return ((SolidColorBrush)this.GetValue(ActualDimensionBrushProperty)).GetInvertedBrushColor(); }
            set { this.SetValue(ActualDimensionBrushProperty, value); }
        }
        #endregion

        /// <summary>
        /// Recomputed at the start of every render from ActualWidth. It serves as both the center's
        /// X and the length of the horizontal green line.
        /// </summary>
        private double RectangleWidth { get; set; }

        /// <summary>
        /// Recomputed each render from ActualHeight; it is the length of the vertical green line
        /// below the center.
        /// </summary>
        private double RectangleHeight { get; set; }

        private readonly Pen _greenPen = new Pen(Brushes.Chartreuse, 1.5);

        /// <summary>
        /// WPF scales dash lengths by pen thickness, so the 10, 5, 5, 5 pattern repeats every 37.5
        /// units at thickness 1.5.
        /// </summary>
        private readonly Pen _bluePen = new Pen(Brushes.Blue, 1.5)
        {
            DashStyle = new DashStyle()
            {
                Dashes = new DoubleCollection(new double[] { 10, 5, 5, 5 }),
                Offset = 5
            }
        };

        private readonly Pen _arrowPen = new Pen(Brushes.Black.GetInvertedBrushColor(), 1.5);

        private readonly Pen _targetPen = new Pen(Brushes.Red, 1);

        /// <summary>
        /// Target shape in its own coordinate space; DrawTarget scales it and moves it next to the
        /// center.
        /// </summary>
        private readonly Geometry _target = Geometry.Parse("M14.5711 1.13601L13.864 0.428902L11.0197 3.27318C8.9858 1.57557 6.0142 1.57557 3.98032 3.27318L1.13604 0.428902L0.428932 1.13601L3.27321 3.98029C1.5756 6.01417 1.5756 8.98577 3.27321 11.0196L0.428932 13.8639L1.13604 14.571L3.98032 11.7268C6.0142 13.4244 8.9858 13.4244 11.0197 11.7268L13.864 14.571L14.5711 13.8639L11.7268 11.0196C13.4244 8.98577 13.4244 6.01417 11.7268 3.98029L14.5711 1.13601ZM10.309 3.98386C8.67108 2.67201 6.32893 2.67201 4.69099 3.98386L7.5 6.79286L10.309 3.98386ZM8.20711 7.49997L11.0161 4.69096C12.328 6.32889 12.328 8.67105 11.0161 10.309L8.20711 7.49997ZM6.79289 7.49997L3.98389 4.69096C2.67204 6.3289 2.67204 8.67105 3.98389 10.309L6.79289 7.49997ZM4.69099 11.0161L7.5 8.20708L10.309 11.0161C8.67108 12.3279 6.32892 12.3279 4.69099 11.0161Z");

        public DimensionCanvas()
        {
            FontSize = 19;
            Focusable = false;
            // Clearing the error template keeps WPF from drawing its validation adorner around the
            // control.
            Validation.SetErrorTemplate(this, null);
        }

        protected override void OnRender(DrawingContext dc)
        {
            // Drawing runs inside the scope returned by ColorUtils.BeginRender, which is disposed
            // once RenderPreview returns.
            using (ColorUtils.BeginRender())
                RenderPreview(dc);
        }

        private void RenderPreview(DrawingContext dc)
        {
            // Example: with a 400 by 300 control and CenterTopDimension off, the width is
            // 200+20=220 and the height is 150+50=200; with the flag on, the width is 260.
            RectangleWidth = (ActualWidth / 2) + (CenterTopDimension ? 60 : 20);
            RectangleHeight = (ActualHeight / 2) + 50;

            // The center Y sits 30 above the vertical middle, or, with CenterTopDimension, 15 plus
            // half the font size below it: 150+15+9.5=174.5 at the default FontSize of 19.
            Point center = new Point(RectangleWidth, (ActualHeight / 2) + (CenterTopDimension ? 15 + FontSize / 2 : -30));

            // Later calls paint over earlier ones, so the dimension lines and labels end up on top
            // of the reference lines and the target.
            DrawGreenRectangle(dc, center);
            DrawBlueRectangle(dc, center);
            DrawTarget(dc, center.X + 2, center.Y);
            DrawTopFeature(dc, center);
            DrawRightFeature(dc, center);
        }

        private void DrawTopFeature(DrawingContext dc, Point center)
        {
            // Both points lie LineHeight above the center and LineSize apart; for center (220,120)
            // they are (100,90) and (220,90).
            Point topLeft = new Point(center.X - LineSize, center.Y - LineHeight);
            Point topMiddle = new Point(center.X, center.Y - LineHeight);

            // Both extension lines rise from the center's Y to 20 past the dimension line, which
            // is 50 above the center.
            dc.DrawLine(_arrowPen, center, new Point(center.X, topMiddle.Y - 20));
            dc.DrawLine(_arrowPen, topMiddle, topLeft);
            dc.DrawLine(_arrowPen, new Point(topLeft.X, center.Y), new Point(topLeft.X, topLeft.Y - 20));

            DrawAngleLine(dc, topLeft);
            DrawAngleLine(dc, topMiddle);

            // Labels are centered on the midpoint of the 120-unit line.
            double destX = topMiddle.X - 60;

            double valueYOne = topMiddle.Y - 27;
            double valueYTwo = topMiddle.Y + 2;

            // DimensionOrder 0 puts the design label 27 above the line and the actual label 2
            // below it. A value of 1 swaps them, and any other value places both in the lower
            // slot.
            double valueYDesign = DimensionOrder == 0 ? valueYOne : valueYTwo;
            double valueYActual = DimensionOrder == 1 ? valueYOne : valueYTwo;

            if (HasDesignDimension)
            {
                // Prefix and postfix are cut to four characters around a fixed sample value, and
                // the text is centered horizontally on destX.
                FormattedText text = GetTextToDraw($"{GetShortText(DesignDimensionPrefix)}300{GetShortText(DesignDimensionPostfix)}", DesignDimensionBrush);
                dc.DrawText(text, new Point(destX - (text.Width / 2), valueYDesign));
            }

            if (HasActualDimension)
            {
                FormattedText text = GetTextToDraw($"{GetShortText(ActualDimensionPrefix)}308{GetShortText(ActualDimensionPostfix)}", ActualDimensionBrush);
                dc.DrawText(text, new Point(destX - (text.Width / 2), valueYActual));
            }
        }

        private void DrawRightFeature(DrawingContext dc, Point center)
        {
            // The vertical dimension is drawn only when OnePointCorners is set.
            if (!OnePointCorners)
                return;

            // A quarter-turned mirror of the top feature: both points lie LineHeight right of the
            // center, with topLeft LineSize below it.
            Point topLeft = new Point(center.X + LineHeight, center.Y + LineSize);
            Point topMiddle = new Point(center.X + LineHeight, center.Y);

            dc.DrawLine(_arrowPen, center, new Point(topMiddle.X + 20, topMiddle.Y));
            dc.DrawLine(_arrowPen, topMiddle, topLeft);
            dc.DrawLine(_arrowPen, new Point(center.X, topLeft.Y), new Point(topLeft.X + 20, topLeft.Y));

            // Rotating 90 degrees about each point aligns the diagonal tick with the vertical
            // dimension line. Each push is popped before the next draw, so the rotations do not
            // stack.
            dc.PushTransform(new RotateTransform(90, topLeft.X, topLeft.Y));
            DrawAngleLine(dc, topLeft);
            dc.Pop();

            dc.PushTransform(new RotateTransform(90, topMiddle.X, topMiddle.Y));
            DrawAngleLine(dc, topMiddle);
            dc.Pop();

            // Labels are centered on the line's midpoint, 60 below the center.
            double destY = topMiddle.Y + 60;

            double valueXOne = topMiddle.X - 27;
            double valueXTwo = topMiddle.X + 2;

            // Same slot rule as the top feature, except the slots sit 27 left of the line or 2
            // right of it.
            double valueXDesign = DimensionOrder == 0 ? valueXOne : valueXTwo;
            double valueXActual = DimensionOrder == 1 ? valueXOne : valueXTwo;

            if (HasDesignDimension)
            {
                FormattedText text = GetTextToDraw($"{GetShortText(DesignDimensionPrefix)}300{GetShortText(DesignDimensionPostfix)}", DesignDimensionBrush);
                // Rotating 270 degrees about (valueX, destY) makes the text read bottom to top,
                // and offsetting by half its width centers it on destY along the line.
                dc.PushTransform(new RotateTransform(270, valueXDesign, destY));
                dc.DrawText(text, new Point(valueXDesign - (text.Width / 2), destY));
                dc.Pop();
            }

            if (HasActualDimension)
            {
                FormattedText text = GetTextToDraw($"{GetShortText(ActualDimensionPrefix)}297{GetShortText(ActualDimensionPostfix)}", ActualDimensionBrush);
                dc.PushTransform(new RotateTransform(270, valueXActual, destY));
                dc.DrawText(text, new Point(valueXActual - (text.Width / 2), destY));
                dc.Pop();
            }
        }

        private void DrawGreenRectangle(DrawingContext dc, Point center)
        {
            // Because center.X equals RectangleWidth, this line always starts at X = 0, the
            // control's left edge.
            dc.DrawLine(_greenPen, new Point(center.X - RectangleWidth, center.Y), center);
            // Runs RectangleHeight down from the center; with height 300 and center Y 120 it ends
            // at 320, past the bottom edge.
            dc.DrawLine(_greenPen, new Point(center.X, center.Y + RectangleHeight), center);
        }

        private void DrawBlueRectangle(DrawingContext dc, Point center)
        {
            // Dashed lines sit LineSize below and left of the center. The horizontal one spans the
            // full width, and the vertical one overshoots the top and bottom by 15.
            dc.DrawLine(_bluePen, new Point(0, center.Y + LineSize), new Point(ActualWidth, center.Y + LineSize));
            dc.DrawLine(_bluePen, new Point(center.X - LineSize, -15), new Point(center.X - LineSize, ActualHeight + 15));
        }

        private void DrawTarget(DrawingContext dc, double offsetX, double offsetY)
        {
            // The scale is pushed after the translation, so the shape is shrunk to 75% about its
            // own origin and then moved to the offset. The two Pops undo both pushes.
            dc.PushTransform(new TranslateTransform(offsetX, offsetY));
            dc.PushTransform(new ScaleTransform(0.75, 0.75));
            dc.DrawDrawing(new GeometryDrawing(null, _targetPen, _target));
            dc.Pop();
            dc.Pop();
        }

        private void DrawAngleLine(DrawingContext dc, Point center)
        {
            // A 20-unit diagonal through the point, running lower left to upper right, used as the
            // tick at each end of a dimension line.
            dc.DrawLine(_arrowPen, new Point(center.X - 10, center.Y + 10), new Point(center.X + 10, center.Y - 10));
        }

        private string GetShortText(string str)
        {
            // Strings under four characters, and those the IsNullOrWhiteSpace check accepts, come
            // back unchanged; longer ones are cut, so "abcdef" becomes "abcd". A null result
            // interpolates as empty text.
            if (str.IsNullOrWhiteSpace() || str.Length < 4)
                return str;

            return str.Substring(0, 4);
        }

        private FormattedText GetTextToDraw(string value, Brush brush)
        {
            // Null text becomes empty; the text is laid out in Verdana at the control's FontSize,
            // using the current UI culture and this visual's DPI scale.
            return new FormattedText(value ?? string.Empty, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, new Typeface("Verdana"), FontSize, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        }
    }
}
