/*
 * Renders a WPF preview of two altitude labels, one above and one below the control's middle,
 * using fixed sample values for the design, actual and deviation marks. Each value is scaled by
 * its factor, formatted to its precision and drawn in its brush. An optional target glyph and an
 * optional leader arrow with a text shelf are drawn alongside the labels. Every dependency
 * property is registered with AffectsRender, so changing any of them re-runs OnRender. OnRender
 * calls RenderPreview, which calls DrawTopFeature and then DrawBottomFeature. Each of those first
 * tries DrawExactPointText and otherwise works out the leader geometry and calls DrawText, which
 * stacks up to three lines in the order MarksOrder gives.
 */
using NORSAVAN.Common.Extensions;
using NORSAVAN.Common.Reflection;
using NORSAVAN.Library.CadUtils;
using NORSAVAN.Model.Enums;
using NORSAVAN.Presentation.Extensions;
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace NORSAVAN.Library.Views.Altitude
{
    public class AltitudeCanvas : Control
    {
        /// <summary>
        /// Pen for the leader arrow and the shelf line, 1.5 px wide, with its colour passed through
        /// ColorUtils.GetInvertedBrushColor like the mark brushes.
        /// </summary>
        private readonly Pen _arrowPen = new Pen(ColorUtils.GetInvertedBrushColor(Brushes.Black), 1.5);
        private readonly Pen _targetPen = new Pen(Brushes.Red, 1);
        /// <summary>
        /// Target glyph outline, drawn by DrawTarget at 0.75 scale and stroked with _targetPen with
        /// no fill.
        /// </summary>
        private readonly Geometry _target = Geometry.Parse("M14.5711 1.13601L13.864 0.428902L11.0197 3.27318C8.9858 1.57557 6.0142 1.57557 3.98032 3.27318L1.13604 0.428902L0.428932 1.13601L3.27321 3.98029C1.5756 6.01417 1.5756 8.98577 3.27321 11.0196L0.428932 13.8639L1.13604 14.571L3.98032 11.7268C6.0142 13.4244 8.9858 13.4244 11.0197 11.7268L13.864 14.571L14.5711 13.8639L11.7268 11.0196C13.4244 8.98577 13.4244 6.01417 11.7268 3.98029L14.5711 1.13601ZM10.309 3.98386C8.67108 2.67201 6.32893 2.67201 4.69099 3.98386L7.5 6.79286L10.309 3.98386ZM8.20711 7.49997L11.0161 4.69096C12.328 6.32889 12.328 8.67105 11.0161 10.309L8.20711 7.49997ZM6.79289 7.49997L3.98389 4.69096C2.67204 6.3289 2.67204 8.67105 3.98389 10.309L6.79289 7.49997ZM4.69099 11.0161L7.5 8.20708L10.309 11.0161C8.67108 12.3279 6.32892 12.3279 4.69099 11.0161Z");

        /// <summary>
        /// Used in two forms: minus 1 (26 px) to lift a text line above its base y, and minus 9 (18
        /// px) as the vertical step between stacked lines.
        /// </summary>
        private const double TextAboveLineOffset = 27;

        #region Dependency properties

        /// <summary>
        /// Each property below is registered with AffectsRender, so any change invalidates the
        /// visual and the preview is redrawn.
        /// </summary>
        public static readonly DependencyProperty TextOffsetEnabledProperty = DependencyProperty.Register(nameof(TextOffsetEnabled), typeof(bool), typeof(AltitudeCanvas), new FrameworkPropertyMetadata(true) { AffectsRender = true });

        /// <summary>
        /// The factors default to 0, and every sample value is multiplied by its factor, so the
        /// preview shows zeros until a factor is set.
        /// </summary>
        public static readonly DependencyProperty ActualMarkFactorProperty = DependencyProperty.Register(nameof(ActualMarkFactor), typeof(double), typeof(AltitudeCanvas), new FrameworkPropertyMetadata(0d) { AffectsRender = true });
        public static readonly DependencyProperty DeviationMarkFactorProperty = DependencyProperty.Register(nameof(DeviationMarkFactor), typeof(double), typeof(AltitudeCanvas), new FrameworkPropertyMetadata(0d) { AffectsRender = true });
        public static readonly DependencyProperty DesignMarkFactorProperty = DependencyProperty.Register(nameof(DesignMarkFactor), typeof(double), typeof(AltitudeCanvas), new FrameworkPropertyMetadata(0d) { AffectsRender = true });
        public static readonly DependencyProperty ActualObjectTypeProperty = DependencyProperty.Register(nameof(ActualObjectType), typeof(ActualObjectTypeEnum), typeof(AltitudeCanvas), new FrameworkPropertyMetadata(ActualObjectTypeEnum.Project) { AffectsRender = true });
        /// <summary>
        /// Stored as an int and cast to MarkOrderEnum in DrawText.
        /// </summary>
        public static readonly DependencyProperty MarksOrderProperty = DependencyProperty.Register(nameof(MarksOrder), typeof(int), typeof(AltitudeCanvas), new FrameworkPropertyMetadata(0) { AffectsRender = true });

        public static readonly DependencyProperty HasDesignMarkProperty = DependencyProperty.Register(nameof(HasDesignMark), typeof(bool), typeof(AltitudeCanvas), new FrameworkPropertyMetadata(false) { AffectsRender = true });
        public static readonly DependencyProperty DesignMarkPrecisionProperty = DependencyProperty.Register(nameof(DesignMarkPrecision), typeof(int), typeof(AltitudeCanvas), new FrameworkPropertyMetadata(0) { AffectsRender = true });
        public static readonly DependencyProperty DesignMarkBrushProperty = DependencyProperty.Register(nameof(DesignMarkBrush), typeof(Brush), typeof(AltitudeCanvas), new FrameworkPropertyMetadata(null) { AffectsRender = true });

        public static readonly DependencyProperty HasActualMarkProperty = DependencyProperty.Register(nameof(HasActualMark), typeof(bool), typeof(AltitudeCanvas), new FrameworkPropertyMetadata(false) { AffectsRender = true });
        public static readonly DependencyProperty ActualMarkPrecisionProperty = DependencyProperty.Register(nameof(ActualMarkPrecision), typeof(int), typeof(AltitudeCanvas), new FrameworkPropertyMetadata(0) { AffectsRender = true });
        public static readonly DependencyProperty ActualMarkBrushProperty = DependencyProperty.Register(nameof(ActualMarkBrush), typeof(Brush), typeof(AltitudeCanvas), new FrameworkPropertyMetadata(null) { AffectsRender = true });

        public static readonly DependencyProperty HasDeviationMarkProperty = DependencyProperty.Register(nameof(HasDeviationMark), typeof(bool), typeof(AltitudeCanvas), new FrameworkPropertyMetadata(false) { AffectsRender = true });
        public static readonly DependencyProperty DeviationMarkPrecisionProperty = DependencyProperty.Register(nameof(DeviationMarkPrecision), typeof(int), typeof(AltitudeCanvas), new FrameworkPropertyMetadata(0) { AffectsRender = true });
        public static readonly DependencyProperty DeviationMarkBrushProperty = DependencyProperty.Register(nameof(DeviationMarkBrush), typeof(Brush), typeof(AltitudeCanvas), new FrameworkPropertyMetadata(null) { AffectsRender = true });
        /// <summary>
        /// Read only by DrawBottomFeature, where it moves the target, the arrow angle and the text
        /// position.
        /// </summary>
        public static readonly DependencyProperty SplitLabelsProperty = DependencyProperty.Register(nameof(SplitLabels), typeof(bool), typeof(AltitudeCanvas), new FrameworkPropertyMetadata(false) { AffectsRender = true });

        /// <summary>
        /// LabelType defaults to Comment and ZeroType to All.
        /// </summary>
        public static readonly DependencyProperty LabelTypeProperty = DependencyProperty.Register(nameof(LabelType), typeof(LabelTypeEnum), typeof(AltitudeCanvas), new FrameworkPropertyMetadata(LabelTypeEnum.Comment) { AffectsRender = true });
        public static readonly DependencyProperty ZeroTypeProperty = DependencyProperty.Register(nameof(ZeroType), typeof(ZeroTypeEnum), typeof(AltitudeCanvas), new FrameworkPropertyMetadata(ZeroTypeEnum.All) { AffectsRender = true });

        #endregion

        #region Properties

        public bool TextOffsetEnabled
        {
            get { return (bool)GetValue(TextOffsetEnabledProperty); }
            set { SetValue(TextOffsetEnabledProperty, value); }
        }

        public double ActualMarkFactor
        {
            get { return (double)GetValue(ActualMarkFactorProperty); }
            set { SetValue(ActualMarkFactorProperty, value); }
        }
        public double DeviationMarkFactor
        {
            get { return (double)GetValue(DeviationMarkFactorProperty); }
            set { SetValue(DeviationMarkFactorProperty, value); }
        }
        public double DesignMarkFactor
        {
            get { return (double)GetValue(DesignMarkFactorProperty); }
            set { SetValue(DesignMarkFactorProperty, value); }
        }

        public ActualObjectTypeEnum ActualObjectType
        {
            get { return (ActualObjectTypeEnum)GetValue(ActualObjectTypeProperty); }
            set { SetValue(ActualObjectTypeProperty, value); }
        }

        public int MarksOrder
        {
            get { return (int)GetValue(MarksOrderProperty); }
            set { SetValue(MarksOrderProperty, value); }
        }

        public bool HasDesignMark
        {
            get { return (bool)GetValue(HasDesignMarkProperty); }
            set { SetValue(HasDesignMarkProperty, value); }
        }

        public int DesignMarkPrecision
        {
            get { return (int)GetValue(DesignMarkPrecisionProperty); }
            set { SetValue(DesignMarkPrecisionProperty, value); }
        }

        /// <summary>
        /// The getter casts the stored value to SolidColorBrush, so storing any other Brush type
        /// makes the read throw InvalidCastException. It returns the result of
        /// ColorUtils.GetInvertedBrushColor, not the brush that was set.
        /// </summary>
        public Brush DesignMarkBrush
        {
            get { return ColorUtils.GetInvertedBrushColor((SolidColorBrush)GetValue(DesignMarkBrushProperty)); }
            set { SetValue(DesignMarkBrushProperty, value); }
        }

        public bool HasActualMark
        {
            get { return (bool)GetValue(HasActualMarkProperty); }
            set { SetValue(HasActualMarkProperty, value); }
        }

        public int ActualMarkPrecision
        {
            get { return (int)GetValue(ActualMarkPrecisionProperty); }
            set { SetValue(ActualMarkPrecisionProperty, value); }
        }

        public Brush ActualMarkBrush
        {
            get { return ColorUtils.GetInvertedBrushColor((SolidColorBrush)GetValue(ActualMarkBrushProperty)); }
            set { SetValue(ActualMarkBrushProperty, value); }
        }

        public bool HasDeviationMark
        {
            get { return (bool)GetValue(HasDeviationMarkProperty); }
            set { SetValue(HasDeviationMarkProperty, value); }
        }

        public int DeviationMarkPrecision
        {
            get { return (int)GetValue(DeviationMarkPrecisionProperty); }
            set { SetValue(DeviationMarkPrecisionProperty, value); }
        }

        public Brush DeviationMarkBrush
        {
            get { return ColorUtils.GetInvertedBrushColor((SolidColorBrush)GetValue(DeviationMarkBrushProperty)); }
            set { SetValue(DeviationMarkBrushProperty, value); }
        }

        public bool SplitLabels
        {
            get { return (bool)GetValue(SplitLabelsProperty); }
            set { SetValue(SplitLabelsProperty, value); }
        }

        public LabelTypeEnum LabelType
        {
            get { return (LabelTypeEnum)GetValue(LabelTypeProperty); }
            set { SetValue(LabelTypeProperty, value); }
        }

        public ZeroTypeEnum ZeroType
        {
            get { return (ZeroTypeEnum)GetValue(ZeroTypeProperty); }
            set { SetValue(ZeroTypeProperty, value); }
        }

        #endregion

        /// <summary>
        /// FontSize 19 becomes the em size of every label, because GetTextToDraw reads FontSize.
        /// Removing the error template stops WPF from drawing a validation adorner around the
        /// canvas when a bound value reports an error.
        /// </summary>
        public AltitudeCanvas()
        {
            FontSize = 19;
            Focusable = false;

            Validation.SetErrorTemplate(this, null);
        }
        /// <summary>
        /// The scope returned by ColorUtils.BeginRender is disposed after drawing, even if drawing
        /// throws.
        /// </summary>
        protected override void OnRender(DrawingContext dc)
        {
            using (ColorUtils.BeginRender())
            {
                RenderPreview(dc);
            }
        }

        /// <summary>
        /// The two feature centres sit 70 px above and 70 px below the vertical middle, 140 px
        /// apart, and both are centred horizontally.
        /// </summary>
        private void RenderPreview(DrawingContext dc)
        {
            var topCenter = new Point(ActualWidth / 2, (ActualHeight / 2) - 70);
            var bottomCenter = new Point(ActualWidth / 2, (ActualHeight / 2) + 70);

            DrawTopFeature(dc, topCenter);
            DrawBottomFeature(dc, bottomCenter);
        }

        /// <summary>
        /// Sample with equal design and actual values, 5.300 each shown with "+", and a zero
        /// deviation. The deviation's prefix is the first character of ZeroType's description, or
        /// nothing when ZeroType is Uncertain.
        /// </summary>
        private void DrawTopFeature(DrawingContext dc, Point center)
        {
            var designTextToDraw = GetTextToDraw("+" + GetValueWithPrecision(5.300, DesignMarkPrecision, DesignMarkFactor), DesignMarkBrush);
            var actualTextToDraw = GetTextToDraw("+" + GetValueWithPrecision(5.300, ActualMarkPrecision, ActualMarkFactor), ActualMarkBrush);

            var zeroPrefix = "";
            if (ZeroType != ZeroTypeEnum.Uncertain)
                zeroPrefix = ZeroType.GetDescription().Substring(0, 1);

            var deviationTextToDraw = GetTextToDraw(zeroPrefix + GetValueWithPrecision(0, DeviationMarkPrecision, DeviationMarkFactor), DeviationMarkBrush);

            #region Draw test text case

            // When the exact-point layout applies, it draws everything itself, and the rest of the
            // method must be skipped.
            if (DrawExactPointText(dc, center, actualTextToDraw, designTextToDraw, deviationTextToDraw))
                return;

            #endregion

            // Design and actual widths count only when their mark is shown, but the deviation
            // width is always counted. The result sets how far right the shelf line reaches.
            var yWidth = Math.Max(HasDesignMark ? designTextToDraw.Width : 0, Math.Max(HasActualMark ? actualTextToDraw.Width : 0, deviationTextToDraw.Width));

            // The leader target sits 60 px left of and 60 px below the label centre, and the shelf
            // runs from the centre to the right by the widest text.
            var targetPoint = new Point(center.X - 60, center.Y + 60);
            var textPoint = new Point(center.X + yWidth, center.Y);

            if (ActualObjectType == ActualObjectTypeEnum.Project)
            {
                // The glyph is drawn 5 px up and left of the point. At 0.75 scale its roughly 15
                // unit outline spans about 11 px, so this roughly centres it.
                if (LabelType == LabelTypeEnum.Leader)
                    DrawTarget(dc, targetPoint.X - 5, targetPoint.Y - 5);
                else
                    DrawTarget(dc, center.X - 5, center.Y - 5);
            }

            if (LabelType == LabelTypeEnum.Leader)
            {
                // Arrow from the label centre to the target. The shelf line that follows lies
                // under the text that DrawText places above center.Y.
                dc.DrawArrow(_arrowPen, center, targetPoint, targetPoint, 225, true);
                dc.DrawLine(_arrowPen, center, textPoint);
            }

            DrawText(dc, center.X, center.Y, actualTextToDraw, designTextToDraw, deviationTextToDraw);
        }

        /// <summary>
        /// Sample where actual (5.2971478) differs from design (5.300), giving a negative
        /// deviation. For example, with precision 0 and factor 1000, the actual value becomes
        /// 5297.1478, which is rounded to "+5297".
        /// </summary>
        private void DrawBottomFeature(DrawingContext dc, Point center)
        {
            var designTextToDraw = GetTextToDraw("+" + GetValueWithPrecision(5.300, DesignMarkPrecision, DesignMarkFactor), DesignMarkBrush);
            var actualTextToDraw = GetTextToDraw("+" + GetValueWithPrecision(5.2971478, ActualMarkPrecision, ActualMarkFactor), ActualMarkBrush);
            var deviationTextToDraw = GetTextToDraw("-" + GetValueWithPrecision(0.0028521999999995273, DeviationMarkPrecision, DeviationMarkFactor), DeviationMarkBrush);

            #region Draw test text case

            if (DrawExactPointText(dc, center, actualTextToDraw, designTextToDraw, deviationTextToDraw))
                return;

            #endregion

            var yWidth = Math.Max(HasDesignMark ? designTextToDraw.Width : 0, Math.Max(HasActualMark ? actualTextToDraw.Width : 0, deviationTextToDraw.Width));

            // With split labels on a Project object, the target moves 60 px above the centre
            // instead of below it, and the arrow angle changes from 225 to 315 to match.
            var targetPoint = SplitLabels && ActualObjectType == ActualObjectTypeEnum.Project
                ? new Point(center.X - 60, center.Y - 60)
                : new Point(center.X - 60, center.Y + 60);

            var textPoint = new Point(center.X + yWidth, center.Y);

            if (ActualObjectType == ActualObjectTypeEnum.Project)
            {
                if (LabelType == LabelTypeEnum.Leader)
                    DrawTarget(dc, targetPoint.X - 5, targetPoint.Y - 5);

                else if (SplitLabels)
                {
                    // In split mode without a leader, the glyph is drawn at center.Y - 122, above
                    // the text block, which is itself raised by 60 px further down.
                    var yPosition = center.Y - 22;
                    DrawTarget(dc, center.X - 5, yPosition - 100);
                }

                else DrawTarget(dc, center.X - 5, center.Y - 5);
            }

            if (LabelType == LabelTypeEnum.Leader)
            {
                dc.DrawArrow(_arrowPen, center, targetPoint, targetPoint, (SplitLabels && ActualObjectType == ActualObjectTypeEnum.Project ? 315 : 225), true);
                dc.DrawLine(_arrowPen, center, textPoint);
            }

            var yPos = center.Y;
            // Without a leader, split mode lifts the whole text block 60 px.
            if (LabelType != LabelTypeEnum.Leader && SplitLabels)
                yPos -= 60;

            // Смещение подписей для случаев с Оцифровкой и указанным красным знаком
            if (SplitLabels && ActualObjectType == ActualObjectTypeEnum.Project && LabelType == LabelTypeEnum.Comment)
            {
                // Add 10 px, then pull the block up 18 px (one line step) for each hidden mark.
                // For example, with Comment labels and only the design and actual marks shown,
                // yPos = center.Y - 60 + 10 - 18 = center.Y - 68.
                yPos += 10;

                if (!HasDeviationMark) yPos -= 18;
                if (!HasDesignMark) yPos -= 18;
                if (!HasActualMark) yPos -= 18;
            }

            DrawText(dc, center.X, yPos, actualTextToDraw, designTextToDraw, deviationTextToDraw);
        }

        /// <summary>
        /// Applies only to a Project object with Comment labels and TextOffsetEnabled off. It then
        /// draws the target at the centre, places the text block centred on that point, and returns
        /// true so the caller stops. Otherwise it draws nothing and returns false.
        /// </summary>
        private bool DrawExactPointText(DrawingContext dc, Point center, FormattedText actualText, FormattedText designText, FormattedText deviationText)
        {
            if (ActualObjectType != ActualObjectTypeEnum.Project || LabelType != LabelTypeEnum.Comment || TextOffsetEnabled)
                return false;

            // Number of visible marks, used to shift the block down 9 px per extra line so the
            // stack stays centred on the point.
            var amount = (HasActualMark ? 1 : 0) + (HasDesignMark ? 1 : 0) + (HasDeviationMark ? 1 : 0);
            var yWidth = Math.Max(HasDesignMark ? designText.Width : 0, Math.Max(HasActualMark ? actualText.Width : 0, HasDeviationMark ? deviationText.Width : 0));
            var maxHeight = Math.Max(HasDesignMark ? designText.Height : 0, Math.Max(HasActualMark ? actualText.Height : 0, HasDeviationMark ? deviationText.Height : 0));

            DrawTarget(dc, center.X - 5, center.Y - 5);

            // x is moved left by half the widest visible text. For y, take three lines with a
            // maximum height of 24: y = center.Y + 26 + 18 - 12 = center.Y + 32, and DrawText then
            // subtracts 26 and applies the stacking offsets.
            DrawText(dc, center.X - yWidth * 0.5, center.Y + TextAboveLineOffset - 1 + (amount - 1) * 9 - maxHeight * 0.5, actualText, designText, deviationText);
            return true;
        }

        /// <summary>
        /// Draws the visible lines around (x, y). The first line's top sits 26 px above y, and each
        /// other line moves up by the 18 px steps collected in the offsets.
        /// </summary>
        private void DrawText(DrawingContext dc, double x, double y, FormattedText actualText, FormattedText designText, FormattedText deviationText)
        {
            var markOrder = (MarkOrderEnum)MarksOrder;
            var designOffset = 0d;
            var deviationOffset = 0d;
            var actualOffset = 0d;

            // Each case adds -18 px steps to the offsets according to which marks are visible. For
            // ActualDesignDeviation with all three marks shown, designOffset = -36,
            // deviationOffset = -18 and actualOffset = 0. A MarksOrder value matching no case
            // leaves every offset at 0, so the visible lines share one height.
            switch (markOrder)
            {
                case MarkOrderEnum.ActualDesignDeviation:
                    if (HasActualMark) designOffset -= TextAboveLineOffset - 9;

                    if (HasDeviationMark)
                    {
                        designOffset -= TextAboveLineOffset - 9;
                        deviationOffset -= TextAboveLineOffset - 9;
                    }
                    break;
                case MarkOrderEnum.ActualDeviationDesign:
                    if (HasActualMark)
                    {
                        designOffset -= TextAboveLineOffset - 9;
                        actualOffset -= TextAboveLineOffset - 9;
                    }

                    if (HasDeviationMark) designOffset -= TextAboveLineOffset - 9;
                    break;
                case MarkOrderEnum.DesignActualDeviation:
                    if (HasDesignMark) deviationOffset -= TextAboveLineOffset - 9;

                    if (HasDeviationMark)
                    {
                        designOffset -= TextAboveLineOffset - 9;
                        deviationOffset -= TextAboveLineOffset - 9;
                    }
                    break;
                case MarkOrderEnum.DesignDeviationActual:
                    if (HasDesignMark)
                    {
                        deviationOffset -= TextAboveLineOffset - 9;
                        actualOffset -= TextAboveLineOffset - 9;
                    }

                    if (HasDeviationMark) deviationOffset -= TextAboveLineOffset - 9;
                    break;
                case MarkOrderEnum.DeviationActualDesign:
                    if (HasDesignMark) actualOffset -= TextAboveLineOffset - 9;

                    if (HasActualMark)
                    {
                        designOffset -= TextAboveLineOffset - 9;
                        actualOffset -= TextAboveLineOffset - 9;
                    }
                    break;
                case MarkOrderEnum.DeviationDesignActual:
                    if (HasDesignMark)
                    {
                        actualOffset -= TextAboveLineOffset - 9;
                        deviationOffset -= TextAboveLineOffset - 9;
                    }

                    if (HasActualMark) actualOffset -= TextAboveLineOffset - 9;
                    break;
            }

            // Each line is centred within the widest visible line. For example, with yWidth 60, a
            // 40 px wide text starts at x + 10.
            var yWidth = Math.Max(HasDesignMark ? designText.Width : 0, Math.Max(HasActualMark ? actualText.Width : 0, HasDeviationMark ? deviationText.Width : 0));
            if (HasActualMark)
                dc.DrawText(actualText, new Point(x + (yWidth - actualText.Width) * 0.5, y - (TextAboveLineOffset - 1) + deviationOffset));
            if (HasDesignMark)
                dc.DrawText(designText, new Point(x + (yWidth - designText.Width) * 0.5, y - (TextAboveLineOffset - 1) + designOffset));
            if (HasDeviationMark)
                dc.DrawText(deviationText, new Point(x + (yWidth - deviationText.Width) * 0.5, y - (TextAboveLineOffset - 1) + actualOffset));
        }

        /// <summary>
        /// The translation is pushed first, so the offset is in unscaled pixels and the scale
        /// applies only to the glyph. The two Pops remove both transforms in reverse order, and
        /// without them later drawing would inherit the transforms.
        /// </summary>
        private void DrawTarget(DrawingContext dc, double offsetX, double offsetY)
        {
            dc.PushTransform(new TranslateTransform(offsetX, offsetY));
            dc.PushTransform(new ScaleTransform(0.75, 0.75));

            dc.DrawDrawing(new GeometryDrawing(null, _targetPen, _target));

            dc.Pop();
            dc.Pop();
        }

        private FormattedText GetTextToDraw(double value, int precision, Brush brush)
        {
            return GetTextToDraw(GetValueWithPrecision(value, precision), brush);
        }

        /// <summary>
        /// A null value becomes an empty label. The text uses Verdana at the control's FontSize,
        /// the current UI culture and the control's DPI scale, so Width and Height match what is
        /// drawn.
        /// </summary>
        private FormattedText GetTextToDraw(string value, Brush brush)
        {
            return new FormattedText(
                (value ?? string.Empty),
                CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight,
                new Typeface("Verdana"),
                FontSize,
                brush,
                VisualTreeHelper.GetDpi(this).PixelsPerDip);
        }
        /// <summary>
        /// Precision 0 rounds with Math.Round's default midpoint handling, so 5.2971478 gives "5".
        /// Other precisions build a custom format string from "0." and the Repeat result. Both
        /// paths use the current culture, so any comma is then replaced with a dot.
        /// </summary>
        private string GetValueWithPrecision(double value, int precision)
        {
            var stringValue = (precision == 0 ? Math.Round(value).ToString() : value.ToString($"0.{'0'.Repeat(precision)}"));
            return stringValue.Replace(",", ".");
        }

        /// <summary>
        /// The factor is applied before rounding, so a factor of 0 always prints zero.
        /// </summary>
        private string GetValueWithPrecision(double value, int precision, double factor)
        {
            return GetValueWithPrecision(value * factor, precision);
        }
    }
}
