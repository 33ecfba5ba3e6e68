/*
 * Draws a fixed sample of a curve dimension so users can preview their design and actual dimension
 * settings. OnRender opens a ColorUtils render scope and calls RenderPreview, which derives a
 * center point from the control size. Around that point it places a target mark and two wavy
 * curves, links them with a dimension line and extension lines, and writes sample values whose
 * prefix, postfix, brush and row order come from the dependency properties. All of those
 * properties are registered with AffectsRender, so any change triggers a full redraw.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using NORSAVAN.Common.Extensions;
using NORSAVAN.Library.CadUtils;

namespace NORSAVAN.Library.Views.CurveDimension
{
    using Point = System.Windows.Point;
    public class CurveDimensionCanvas : Control
    {
        /// <summary>
        /// LineSize is the gap between the two waves and the dimension line's length. LineHeight
        /// sets the vertical spacing, including how far the line sits above the center.
        /// </summary>
        private const double LineSize = 120;
        private const double LineHeight = 30;
        public static readonly DependencyProperty HasDesignDimensionProperty = DependencyProperty.Register("HasDesignDimension", typeof(bool), typeof(CurveDimensionCanvas), new FrameworkPropertyMetadata(default(bool)) { AffectsRender = true });
        public static readonly DependencyProperty DimensionOrderProperty = DependencyProperty.Register("DimensionOrder", typeof(int), typeof(CurveDimensionCanvas), new FrameworkPropertyMetadata(default(int)) { AffectsRender = true });
        public static readonly DependencyProperty DesignDimensionPrefixProperty = DependencyProperty.Register("DesignDimensionPrefix", typeof(string), typeof(CurveDimensionCanvas), new FrameworkPropertyMetadata(default(string)) { AffectsRender = true });
        public static readonly DependencyProperty DesignDimensionPostfixProperty = DependencyProperty.Register("DesignDimensionPostfix", typeof(string), typeof(CurveDimensionCanvas), new FrameworkPropertyMetadata(default(string)) { AffectsRender = true });
        public static readonly DependencyProperty DesignDimensionBrushProperty = DependencyProperty.Register("DesignDimensionBrush", typeof(Brush), typeof(CurveDimensionCanvas), new FrameworkPropertyMetadata(default(Brush)) { AffectsRender = true });

        public static readonly DependencyProperty HasActualDimensionProperty = DependencyProperty.Register("HasActualDimension", typeof(bool), typeof(CurveDimensionCanvas), new FrameworkPropertyMetadata(default(bool)) { AffectsRender = true });
        public static readonly DependencyProperty ActualDimensionPrefixProperty = DependencyProperty.Register("ActualDimensionPrefix", typeof(string), typeof(CurveDimensionCanvas), new FrameworkPropertyMetadata(default(string)) { AffectsRender = true });
        public static readonly DependencyProperty ActualDimensionPostfixProperty = DependencyProperty.Register("ActualDimensionPostfix", typeof(string), typeof(CurveDimensionCanvas), new FrameworkPropertyMetadata(default(string)) { AffectsRender = true });
        public static readonly DependencyProperty ActualDimensionBrushProperty = DependencyProperty.Register("ActualDimensionBrush", typeof(Brush), typeof(CurveDimensionCanvas), new FrameworkPropertyMetadata(default(Brush)) { AffectsRender = true });

        public int DimensionOrder
        {
            get => (int)GetValue(DimensionOrderProperty);
            set => SetValue(DimensionOrderProperty, value);
        }

        public bool HasDesignDimension
        {
            get => (bool)GetValue(HasDesignDimensionProperty);
            set => SetValue(HasDesignDimensionProperty, value);
        }

        public string DesignDimensionPrefix
        {
            get => (string)GetValue(DesignDimensionPrefixProperty);
            set => SetValue(DesignDimensionPrefixProperty, value);
        }

        public string DesignDimensionPostfix
        {
            get => (string)GetValue(DesignDimensionPostfixProperty);
            set => SetValue(DesignDimensionPostfixProperty, value);
        }

        public Brush DesignDimensionBrush
        {
            // The stored brush is cast to SolidColorBrush and passed through GetInvertedBrushColor
            // before use, so any other Brush type makes the cast throw during rendering.
            get => ((SolidColorBrush)GetValue(DesignDimensionBrushProperty)).GetInvertedBrushColor();
            set => SetValue(DesignDimensionBrushProperty, value);
        }

        public bool HasActualDimension
        {
            get => (bool)GetValue(HasActualDimensionProperty);
            set => SetValue(HasActualDimensionProperty, value);
        }

        public string ActualDimensionPrefix
        {
            get => (string)GetValue(ActualDimensionPrefixProperty);
            set => SetValue(ActualDimensionPrefixProperty, value);
        }

        public string ActualDimensionPostfix
        {
            get => (string)GetValue(ActualDimensionPostfixProperty);
            set => SetValue(ActualDimensionPostfixProperty, value);
        }

        public Brush ActualDimensionBrush
        {
            get => ((SolidColorBrush)GetValue(ActualDimensionBrushProperty)).GetInvertedBrushColor();
            set => SetValue(ActualDimensionBrushProperty, value);
        }

        private readonly Pen _greenPen = new Pen(Brushes.Chartreuse, 1.5);
        /// <summary>
        /// A 10-5-5-5 dash pattern gives the blue wave a dash-dot look, unlike the solid green one.
        /// </summary>
        private readonly Pen _bluePen = new Pen(Brushes.Blue, 1.5){ DashStyle = new DashStyle { Dashes = new DoubleCollection(new [] { 10d, 5d, 5d, 5d }), Offset = 5 }};
        /// <summary>
        /// The arrow pen's color goes through GetInvertedBrushColor, like the dimension brushes.
        /// </summary>
        private readonly Pen _arrowPen = new Pen(Brushes.Black.GetInvertedBrushColor(), 1.5);
        private readonly Pen _targetPen = new Pen(Brushes.Red, 1);
        /// <summary>
        /// Path data for the target mark, drawn as an outline only with the red pen at
        /// three-quarter scale.
        /// </summary>
        private readonly Geometry _target = Geometry.Parse("M14.5711 1.13601L13.864 0.428902L11.0197 3.27318C8.9858 1.57557 6.0142 1.57557 3.98032 3.27318L1.13604 0.428902L0.428932 1.13601L3.27321 3.98029C1.5756 6.01417 1.5756 8.98577 3.27321 11.0196L0.428932 13.8639L1.13604 14.571L3.98032 11.7268C6.0142 13.4244 8.9858 13.4244 11.0197 11.7268L13.864 14.571L14.5711 13.8639L11.7268 11.0196C13.4244 8.98577 13.4244 6.01417 11.7268 3.98029L14.5711 1.13601ZM10.309 3.98386C8.67108 2.67201 6.32893 2.67201 4.69099 3.98386L7.5 6.79286L10.309 3.98386ZM8.20711 7.49997L11.0161 4.69096C12.328 6.32889 12.328 8.67105 11.0161 10.309L8.20711 7.49997ZM6.79289 7.49997L3.98389 4.69096C2.67204 6.3289 2.67204 8.67105 3.98389 10.309L6.79289 7.49997ZM4.69099 11.0161L7.5 8.20708L10.309 11.0161C8.67108 12.3279 6.32892 12.3279 4.69099 11.0161Z");

        public CurveDimensionCanvas()
        {
            FontSize = 19;
            Focusable = false;
            // Clearing the error template stops WPF from drawing a validation adorner around the
            // preview.
            Validation.SetErrorTemplate(this, null);
        }

        protected override void OnRender(DrawingContext dc)
        {
            // The scope is disposed when RenderPreview returns or throws, which limits it to this
            // render pass.
            using (ColorUtils.BeginRender())
            {
                RenderPreview(dc);
            }
        }

        private void RenderPreview(DrawingContext dc)
        {
            // The center is 40 right of and LineHeight below the control's middle, so a 400 by 300
            // control gives (240, 180).
            var center = new Point(ActualWidth / 2 +40, ActualHeight / 2 + LineHeight);
            // The mark's origin lands two units right of the center.
            DrawTarget(dc, center.X + 2, center.Y);
            DrawTopFeature(dc, center);
        }

        private void DrawTopFeature(DrawingContext dc, Point center)
        {
            // With center (240, 180) the dimension line runs from (120, 150) to (240, 150), ending
            // straight above the center.
            var lineStart = new Point(center.X - LineSize, center.Y - LineHeight);
            var lineEnd = new Point(center.X, center.Y - LineHeight);
            
            // The green wave passes through the center and the dashed blue one through lineStart's
            // X, so the line spans the gap between them.
            DrawWave(dc, _greenPen, center);
            DrawWave(dc, _bluePen, new Point(center.X - LineSize, center.Y));

            // Extension lines rise from the center's height to 20 past the dimension line, here
            // from y 180 to 130.
            dc.DrawLine(_arrowPen, center, new Point(center.X, lineEnd.Y - 20));
            dc.DrawLine(_arrowPen, lineEnd, lineStart);
            dc.DrawLine(_arrowPen, new Point(lineStart.X, center.Y), new Point(lineStart.X, lineStart.Y - 20));

            DrawAngleLine(dc, lineStart);
            DrawAngleLine(dc, lineEnd);

            // Text is centered 60 left of lineEnd, the line's midpoint. The top row starts 27
            // above the line and the bottom row 2 below it.
            var topDimensionX = lineEnd.X - 60;
            var topDimensionY = lineEnd.Y - 27;
            var bottomDimensionY = lineEnd.Y + 2;

            // Order 0 puts design on top and actual below, and 1 swaps them. Any other value puts
            // both on the bottom row, where they overlap.
            var designDimensionY = DimensionOrder == 0 ? topDimensionY : bottomDimensionY;
            var actualDimensionY = DimensionOrder == 1 ? topDimensionY : bottomDimensionY;

            if (HasDesignDimension)
            {
                // The values 300 and 308 are samples. Prefix and postfix are cut to four
                // characters, and a null part adds nothing to the text.
                var formattedText = GetTextToDraw(GetShortText(DesignDimensionPrefix) + "300" + GetShortText(DesignDimensionPostfix), DesignDimensionBrush);
                dc.DrawText(formattedText, new Point(topDimensionX - formattedText.Width/2, designDimensionY));
            }

            if (HasActualDimension)
            {
                var formattedText = GetTextToDraw(GetShortText(ActualDimensionPrefix) + "308" + GetShortText(ActualDimensionPostfix), ActualDimensionBrush);
                dc.DrawText(formattedText, new Point(topDimensionX - formattedText.Width/2, actualDimensionY));
            }
        }

        private void DrawWave(DrawingContext dc, Pen pen, Point center)
        {
            // Height comes from the control's middle, not from center.Y, so only center.X places
            // the wave. It spans from 90 above to 90 below the middle, with radius-50 arcs
            // swinging up to 20 units left.
            var middleY = ActualHeight / 2;
            var centerFigure = new PathFigure{StartPoint = new Point(center.X, middleY - LineHeight*3)};
            centerFigure.Segments = new PathSegmentCollection
            {
                new ArcSegment {Point = new Point(center.X - 10, middleY - LineHeight*2), Size = new Size(LineHeight + 20, LineHeight + 20), SweepDirection = SweepDirection.Clockwise},
                new ArcSegment {Point = new Point(center.X - 20, middleY - LineHeight), Size = new Size(LineHeight + 20, LineHeight + 20)},
                new ArcSegment {Point = new Point(center.X - 10, middleY), Size = new Size(LineHeight + 20, LineHeight + 20)},
                new ArcSegment {Point = new Point(center.X, middleY + LineHeight), Size = new Size(LineHeight + 20, LineHeight + 20), SweepDirection = SweepDirection.Clockwise},
                new ArcSegment {Point = new Point(center.X - 10, middleY + LineHeight *2), Size = new Size(LineHeight + 20, LineHeight + 20), SweepDirection = SweepDirection.Clockwise},
                new ArcSegment {Point = new Point(center.X - 20, middleY + LineHeight*3), Size = new Size(LineHeight + 20, LineHeight + 20)},
            };

            var wave = new PathGeometry();
            wave.Figures.Add(centerFigure);

            dc.DrawGeometry(null, pen, wave);
        }
        
        private void DrawTarget(DrawingContext dc, double offsetX, double offsetY)
        {
            // Translate is pushed before scale, so the mark is scaled to 0.75 and then moved to
            // the offset. The two Pop calls restore the context for later drawing.
            dc.PushTransform(new TranslateTransform(offsetX, offsetY));
            dc.PushTransform(new ScaleTransform(0.75, 0.75));
            dc.DrawDrawing(new GeometryDrawing(null, _targetPen, _target));
            dc.Pop();
            dc.Pop();
        }

        private void DrawAngleLine(DrawingContext dc, Point center)
        {
            // LineHeight/3 is 10, so the tick runs from 10 left and below the point to 10 right
            // and above it.
            dc.DrawLine(_arrowPen, new Point(center.X - LineHeight/3, center.Y  + LineHeight/3), new Point(center.X + LineHeight/3, center.Y - LineHeight/3));
        }

        private string GetShortText(string str)
        {
            // Null, blank or strings under four characters come back unchanged. Longer ones keep
            // their first four characters, so "Design" becomes "Desi".
            if (str.IsNullOrWhiteSpace() || str!.Length < 4)
            {
                return str;
            }
            return str.Substring(0, 4);
        }

        private FormattedText GetTextToDraw(string value, Brush brush)
        {
            // Null becomes an empty string. The text uses Verdana at FontSize, 19 unless changed,
            // scaled by the control's current DPI.
            return new FormattedText(value ?? string.Empty, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, new Typeface("Verdana"), FontSize, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        }
    }
}
