/*
 * Custom control that draws a fixed schematic preview of a curve dimension. The preview has two
 * wavy curves, a dimension line with tick marks and extension lines, a target symbol, and up to
 * two sample numbers, 300 and 308; their prefix, postfix, colour and vertical order come from
 * dependency properties. Every property is registered with AffectsRender, so any change
 * invalidates the visual and WPF calls OnRender again. OnRender opens a ColorUtils render scope,
 * and RenderPreview then derives a center point from the actual size and passes it to the drawing
 * helpers. Those helpers share pens and a geometry held in readonly fields.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NORSAVAN.Library.CadUtils;
using NORSAVAN.Common.Extensions;
using NORSAVAN.Library.Common;

namespace NORSAVAN.Library.Views.CurveDimension
{
    /// <summary>
    /// Представление виджета.
    /// </summary>
    [ExcludeFromCodeCoverage]
    [NonLinearClass]
    public class CurveDimensionCanvas : Control
    {
        /// <summary>
        /// LineSize is the horizontal length of the dimension line. LineHeight is the vertical step
        /// used for the line's height above center, for the wave arcs and for text placement.
        /// </summary>
        private const double LineSize = 120;
        private const double LineHeight = 30;

        /// <summary>
        /// All nine registrations set AffectsRender, so changing any one of them repaints the
        /// preview. The string and brush properties default to null.
        /// </summary>
        public static readonly DependencyProperty HasDesignDimensionProperty = DependencyProperty.Register(nameof(HasDesignDimension), typeof(bool), typeof(CurveDimensionCanvas), new FrameworkPropertyMetadata(false) { AffectsRender = true });
        public static readonly DependencyProperty DimensionOrderProperty = DependencyProperty.Register(nameof(DimensionOrder), typeof(int), typeof(CurveDimensionCanvas), new FrameworkPropertyMetadata(0) { AffectsRender = true });
        public static readonly DependencyProperty DesignDimensionPrefixProperty = DependencyProperty.Register(nameof(DesignDimensionPrefix), typeof(string), typeof(CurveDimensionCanvas), new FrameworkPropertyMetadata(null) { AffectsRender = true });
        public static readonly DependencyProperty DesignDimensionPostfixProperty = DependencyProperty.Register(nameof(DesignDimensionPostfix), typeof(string), typeof(CurveDimensionCanvas), new FrameworkPropertyMetadata(null) { AffectsRender = true });
        public static readonly DependencyProperty DesignDimensionBrushProperty = DependencyProperty.Register(nameof(DesignDimensionBrush), typeof(Brush), typeof(CurveDimensionCanvas), new FrameworkPropertyMetadata(null) { AffectsRender = true });
        public static readonly DependencyProperty HasActualDimensionProperty = DependencyProperty.Register(nameof(HasActualDimension), typeof(bool), typeof(CurveDimensionCanvas), new FrameworkPropertyMetadata(false) { AffectsRender = true });
        public static readonly DependencyProperty ActualDimensionPrefixProperty = DependencyProperty.Register(nameof(ActualDimensionPrefix), typeof(string), typeof(CurveDimensionCanvas), new FrameworkPropertyMetadata(null) { AffectsRender = true });
        public static readonly DependencyProperty ActualDimensionPostfixProperty = DependencyProperty.Register(nameof(ActualDimensionPostfix), typeof(string), typeof(CurveDimensionCanvas), new FrameworkPropertyMetadata(null) { AffectsRender = true });
        public static readonly DependencyProperty ActualDimensionBrushProperty = DependencyProperty.Register(nameof(ActualDimensionBrush), typeof(Brush), typeof(CurveDimensionCanvas), new FrameworkPropertyMetadata(null) { AffectsRender = true });

        /// <summary>
        /// Gets or sets DimensionOrder.
        /// </summary>
        public int DimensionOrder
        {
            get => (int)GetValue(DimensionOrderProperty);
            set => SetValue(DimensionOrderProperty, value);
        }

        /// <summary>
        /// Gets or sets HasDesignDimension.
        /// </summary>
        public bool HasDesignDimension
        {
            get => (bool)GetValue(HasDesignDimensionProperty);
            set => SetValue(HasDesignDimensionProperty, value);
        }

        /// <summary>
        /// Gets or sets DesignDimensionPrefix.
        /// </summary>
        public string DesignDimensionPrefix
        {
            get => (string)GetValue(DesignDimensionPrefixProperty);
            set => SetValue(DesignDimensionPrefixProperty, value);
        }

        /// <summary>
        /// Gets or sets DesignDimensionPostfix.
        /// </summary>
        public string DesignDimensionPostfix
        {
            get => (string)GetValue(DesignDimensionPostfixProperty);
            set => SetValue(DesignDimensionPostfixProperty, value);
        }

        /// <summary>
        /// Gets or sets DesignDimensionBrush.
        /// </summary>
        public Brush DesignDimensionBrush
        {
            // The stored value is cast to SolidColorBrush before inversion, so it must be a
            // SolidColorBrush or null. Each read passes it through
            // ColorUtils.GetInvertedBrushColor instead of returning it unchanged.
            get => ColorUtils.GetInvertedBrushColor((SolidColorBrush)GetValue(DesignDimensionBrushProperty));
            set => SetValue(DesignDimensionBrushProperty, value);
        }

        /// <summary>
        /// Gets or sets HasActualDimension.
        /// </summary>
        public bool HasActualDimension
        {
            get => (bool)GetValue(HasActualDimensionProperty);
            set => SetValue(HasActualDimensionProperty, value);
        }

        /// <summary>
        /// Gets or sets ActualDimensionPrefix.
        /// </summary>
        public string ActualDimensionPrefix
        {
            get => (string)GetValue(ActualDimensionPrefixProperty);
            set => SetValue(ActualDimensionPrefixProperty, value);
        }

        /// <summary>
        /// Gets or sets ActualDimensionPostfix.
        /// </summary>
        public string ActualDimensionPostfix
        {
            get => (string)GetValue(ActualDimensionPostfixProperty);
            set => SetValue(ActualDimensionPostfixProperty, value);
        }

        /// <summary>
        /// Gets or sets ActualDimensionBrush.
        /// </summary>
        public Brush ActualDimensionBrush
        {
            // Same cast-and-invert rule as DesignDimensionBrush.
            get => ColorUtils.GetInvertedBrushColor((SolidColorBrush)GetValue(ActualDimensionBrushProperty));
            set => SetValue(ActualDimensionBrushProperty, value);
        }

        /// <summary>
        /// The pens are created once per control and reused on every render. The blue pen's dash
        /// array repeats 10 on, 5 off, 5 on, 5 off, starting 5 units into the pattern.
        /// </summary>
        private readonly Pen _greenPen = new Pen(Brushes.Chartreuse, 1.5);
        private readonly Pen _bluePen = new Pen(Brushes.Blue, 1.5) { DashStyle = new DashStyle { Dashes = new DoubleCollection { 10, 5, 5, 5 }, Offset = 5 } };
        /// <summary>
        /// This colour is inverted only once, at construction, whereas the brush properties are
        /// inverted on every read.
        /// </summary>
        private readonly Pen _arrowPen = new Pen(ColorUtils.GetInvertedBrushColor(Brushes.Black), 1.5);
        private readonly Pen _targetPen = new Pen(Brushes.Red, 1);
        /// <summary>
        /// The target outline is parsed once from path data and is always drawn with a null fill,
        /// so only its stroke shows.
        /// </summary>
        private readonly Geometry _target = Geometry.Parse(@"M14.5711 1.13601L13.864 0.428902L11.0197 3.27318C8.9858 1.57557 6.0142 1.57557 3.98032 3.27318L1.13604 0.428902L0.428932 1.13601L3.27321 3.98029C1.5756 6.01417 1.5756 8.98577 3.27321 11.0196L0.428932 13.8639L1.13604 14.571L3.98032 11.7268C6.0142 13.4244 8.9858 13.4244 11.0197 11.7268L13.864 14.571L14.5711 13.8639L11.7268 11.0196C13.4244 8.98577 13.4244 6.01417 11.7268 3.98029L14.5711 1.13601ZM10.309 3.98386C8.67108 2.67201 6.32893 2.67201 4.69099 3.98386L7.5 6.79286L10.309 3.98386ZM8.20711 7.49997L11.0161 4.69096C12.328 6.32889 12.328 8.67105 11.0161 10.309L8.20711 7.49997ZM6.79289 7.49997L3.98389 4.69096C2.67204 6.3289 2.67204 8.67105 3.98389 10.309L6.79289 7.49997ZM4.69099 11.0161L7.5 8.20708L10.309 11.0161C8.67108 12.3279 6.32892 12.3279 4.69099 11.0161Z");

        /// <summary>
        /// Инициализирует экземпляр класса <see cref="CurveDimensionCanvas"/>.
        /// </summary>
        public CurveDimensionCanvas()
        {
            // FontSize 19 feeds GetTextToDraw for both sample texts. Focusable is false, so the
            // preview never takes keyboard focus.
            FontSize = 19;
            Focusable = false;

            // A null error template means binding validation errors on this control show no
            // adorner over the preview.
            Validation.SetErrorTemplate(this, null);
        }

        /// <inheritdoc />
        protected override void OnRender(DrawingContext dc)
        {
            // The using declaration keeps the ColorUtils scope open until OnRender returns, so all
            // of RenderPreview runs inside it.
            using var invertedColors = ColorUtils.BeginRender();
            RenderPreview(dc);
        }

        private void RenderPreview(DrawingContext dc)
        {
            // The center is shifted right of the midpoint by 40 and down by one LineHeight. For a
            // 400x300 control this gives (240, 180), and the target is drawn 2 units further right
            // at (242, 180).
            var center = new Point(ActualWidth / 2 + 40, ActualHeight / 2 + LineHeight);
            DrawTarget(dc, center.X + 2, center.Y);
            DrawTopFeature(dc, center);
        }

        private void DrawTopFeature(DrawingContext dc, Point center)
        {
            // With center (240, 180): p1 = (120, 150) and p2 = (240, 150), so the dimension line
            // runs LineSize wide, one LineHeight above center.
            var p1 = new Point(center.X - LineSize, center.Y - LineHeight);
            var p2 = new Point(center.X, center.Y - LineHeight);
            // Green wave at center.X, blue dashed wave LineSize to the left. DrawWave uses only
            // the X of the point it is given.
            DrawWave(dc, _greenPen, center);
            DrawWave(dc, _bluePen, new Point(center.X - LineSize, center.Y));
            // Extension lines rise from center height to 20 above the dimension line. For the
            // example they run from (240, 180) to (240, 130) and from (120, 180) to (120, 130).
            dc.DrawLine(_arrowPen, center, new Point(center.X, p2.Y - 20));
            dc.DrawLine(_arrowPen, p2, p1);
            dc.DrawLine(_arrowPen, new Point(p1.X, center.Y), new Point(p1.X, p1.Y - 20));

            // A diagonal tick marks each end of the dimension line.
            DrawAngleLine(dc, p1);
            DrawAngleLine(dc, p2);

            // The texts are centered at x = 180, the midpoint of 120..240. DrawText places text by
            // its top-left corner, so at y = 123 the top text sits above the line at 150, and at y
            // = 152 the bottom text sits just below it.
            var textCenterX = p2.X - 60;
            var topTextCenterY = p2.Y - 27;
            var bottomTextCenterY = p2.Y + 2;

            // DimensionOrder 0 puts the design text on top and the actual text below, and 1 swaps
            // them. Because each test checks a single value, any other value, such as 2, puts both
            // texts at the bottom where they overlap.
            var designDimensionY = DimensionOrder == 0 ? topTextCenterY : bottomTextCenterY;
            var accommodationY = DimensionOrder == 1 ? topTextCenterY : bottomTextCenterY;

            if (HasDesignDimension)
            {
                // The sample value 300 is framed by prefix and postfix, each cut to at most 4
                // characters. The x position subtracts half the measured width to center the text
                // on textCenterX.
                var designDimensionText = GetTextToDraw(GetShortText(DesignDimensionPrefix) + "300" + GetShortText(DesignDimensionPostfix), DesignDimensionBrush);
                dc.DrawText(designDimensionText, new Point(textCenterX - (designDimensionText.Width / 2), designDimensionY));
            }

            if (HasActualDimension)
            {
                // Same layout as the design text, using the sample value 308 and the
                // actual-dimension brush.
                var accommodationText = GetTextToDraw(GetShortText(ActualDimensionPrefix) + "308" + GetShortText(ActualDimensionPostfix), ActualDimensionBrush);
                dc.DrawText(accommodationText, new Point(textCenterX - (accommodationText.Width / 2), accommodationY));
            }
        }

        /// <summary>
        /// Builds an S-shaped chain of six radius-50 arcs from ActualHeight/2 - 90 to
        /// ActualHeight/2 + 90, in steps of LineHeight. The X offsets swing 0, -10, -20, -10, 0,
        /// -10, -20. Arcs without a SweepDirection use the WPF default, Counterclockwise, which
        /// alternates the bends.
        /// </summary>
        private void DrawWave(DrawingContext dc, Pen pen, Point center)
        {
            var bottomPoint = ActualHeight / 2;
            var figure = new PathFigure
            {
                StartPoint = new Point(center.X, bottomPoint - 90),
                Segments = new PathSegmentCollection
                {
                    new ArcSegment
                    {
                        Point = new Point(center.X - 10, bottomPoint - 60),
                        Size = new Size(50, 50),
                        SweepDirection = SweepDirection.Clockwise
                    },
                    new ArcSegment()
                    {
                        Point = new Point(center.X - 20, bottomPoint - LineHeight),
                        Size = new Size(50, 50)
                    },
                    new ArcSegment
                    {
                        Point = new Point(center.X - 10, bottomPoint),
                        Size = new Size(50, 50)
                    },
                    new ArcSegment
                    {
                        Point = new Point(center.X, bottomPoint + LineHeight),
                        Size = new Size(50, 50),
                        SweepDirection = SweepDirection.Clockwise
                    },
                    new ArcSegment
                    {
                        Point = new Point(center.X - 10, bottomPoint + 60),
                        Size = new Size(50, 50),
                        SweepDirection = SweepDirection.Clockwise
                    },
                    new ArcSegment
                    {
                        Point = new Point(center.X - 20, bottomPoint + 90),
                        Size = new Size(50, 50)
                    }
                }
            };

            // The null fill brush draws only the stroke, so the open figure is not filled in.
            var geometry = new PathGeometry();
            geometry.Figures.Add(figure);
            dc.DrawGeometry(null, pen, geometry);
        }

        private void DrawTarget(DrawingContext dc, double offsetX, double offsetY)
        {
            // Translate is pushed before scale, so the 0.75 scale applies around the translated
            // origin and the target's local (0,0) lands exactly at the offset. Both pushes need a
            // matching Pop; otherwise later drawing would inherit the transform.
            dc.PushTransform(new TranslateTransform(offsetX, offsetY));
            dc.PushTransform(new ScaleTransform(0.75, 0.75));
            dc.DrawDrawing(new GeometryDrawing(null, _targetPen, _target));
            dc.Pop();
            dc.Pop();
        }

        private void DrawAngleLine(DrawingContext dc, Point center)
        {
            // Draws a 20-unit diagonal centered on the point, from lower-left (x-10, y+10) to
            // upper-right (x+10, y-10).
            dc.DrawLine(_arrowPen, new Point(center.X - 10, center.Y + 10), new Point(center.X + 10, center.Y - 10));
        }

        private string GetShortText(string str)
        {
            // Null, whitespace-only and strings shorter than 4 characters are returned unchanged,
            // so a 5-space string passes through untrimmed. Longer strings are cut, so "approx"
            // becomes "appr".
            if (str.IsNullOrWhiteSpace() || str.Length < 4)
            {
                return str;
            }

            return str.Substring(0, 4);
        }

        private FormattedText GetTextToDraw(string value, Brush brush)
        {
            // Null text is replaced with an empty string. The pixels-per-dip value from the visual
            // tree makes glyphs render at the right scale on high-DPI displays.
            return new FormattedText(value ?? string.Empty, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, new Typeface("Verdana"), FontSize, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        }
    }
}
