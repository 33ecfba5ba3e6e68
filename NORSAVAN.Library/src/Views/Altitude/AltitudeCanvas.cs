/*
 * Draws a fixed preview of how altitude labels will look with the current settings: two sample
 * features, with hard-coded design, actual and deviation values, placed one above the other at the
 * centre of the control. Every setting is a dependency property that triggers a redraw, so the
 * preview follows the settings UI live. OnRender calls RenderPreview, which draws the top and
 * bottom feature. Each feature first tries the exact-point text layout and, if that does not
 * apply, draws the target marker and the callout arrow and line as needed. Both paths end in
 * DrawText, which stacks the visible labels in the chosen order.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NORSAVAN.Common.Extensions;
using NORSAVAN.Common.Reflection;
using NORSAVAN.Library.CadUtils;
using NORSAVAN.Model.Enums;
using NORSAVAN.Presentation.Extensions;

namespace NORSAVAN.Library.Views.Altitude
{
    using Point = System.Windows.Point;
    public class AltitudeCanvas : Control
    {
        /// <summary>
        /// Every property below registers with AffectsRender, so setting any of them invalidates
        /// the visual and OnRender runs again.
        /// </summary>
        public static readonly DependencyProperty TextOffsetEnabledProperty = DependencyProperty.Register(
            nameof(TextOffsetEnabled), typeof(bool), typeof(AltitudeCanvas),
            new FrameworkPropertyMetadata(true) { AffectsRender = true });

        public bool TextOffsetEnabled
        {
            get => (bool)GetValue(TextOffsetEnabledProperty);
            set => SetValue(TextOffsetEnabledProperty, value);
        }

        /// <summary>
        /// All three factors default to 0.0, and each sample value is multiplied by its factor
        /// before formatting, so labels show 0 until a factor is set.
        /// </summary>
        public static readonly DependencyProperty ActualMarkFactorProperty = DependencyProperty.Register(
            nameof(ActualMarkFactor), typeof(double), typeof(AltitudeCanvas),
            new FrameworkPropertyMetadata(0.0) { AffectsRender = true });

        public double ActualMarkFactor
        {
            get => (double)GetValue(ActualMarkFactorProperty);
            set => SetValue(ActualMarkFactorProperty, value);
        }

        public static readonly DependencyProperty DeviationMarkFactorProperty = DependencyProperty.Register(
            nameof(DeviationMarkFactor), typeof(double), typeof(AltitudeCanvas),
            new FrameworkPropertyMetadata(0.0) { AffectsRender = true });

        public double DeviationMarkFactor
        {
            get => (double)GetValue(DeviationMarkFactorProperty);
            set => SetValue(DeviationMarkFactorProperty, value);
        }

        public static readonly DependencyProperty DesignMarkFactorProperty = DependencyProperty.Register(
            nameof(DesignMarkFactor), typeof(double), typeof(AltitudeCanvas),
            new FrameworkPropertyMetadata(0.0) { AffectsRender = true });

        public double DesignMarkFactor
        {
            get => (double)GetValue(DesignMarkFactorProperty);
            set => SetValue(DesignMarkFactorProperty, value);
        }

        public static readonly DependencyProperty ActualObjectTypeProperty = DependencyProperty.Register(
            nameof(ActualObjectType), typeof(ActualObjectTypeEnum), typeof(AltitudeCanvas),
            new FrameworkPropertyMetadata(ActualObjectTypeEnum.PointObjects) { AffectsRender = true });

        public ActualObjectTypeEnum ActualObjectType
        {
            get => (ActualObjectTypeEnum)GetValue(ActualObjectTypeProperty);
            set => SetValue(ActualObjectTypeProperty, value);
        }

        public static readonly DependencyProperty MarksOrderProperty = DependencyProperty.Register(
            nameof(MarksOrder), typeof(int), typeof(AltitudeCanvas),
            new FrameworkPropertyMetadata(0) { AffectsRender = true });

        public int MarksOrder
        {
            get => (int)GetValue(MarksOrderProperty);
            set => SetValue(MarksOrderProperty, value);
        }

        public static readonly DependencyProperty HasDesignMarkProperty = DependencyProperty.Register(
            nameof(HasDesignMark), typeof(bool), typeof(AltitudeCanvas),
            new FrameworkPropertyMetadata(false) { AffectsRender = true });

        public bool HasDesignMark
        {
            get => (bool)GetValue(HasDesignMarkProperty);
            set => SetValue(HasDesignMarkProperty, value);
        }

        /// <summary>
        /// Precision is the number of decimal places. The default 0 takes the rounding branch of
        /// GetValueWithPrecision, so labels show whole numbers.
        /// </summary>
        public static readonly DependencyProperty DesignMarkPrecisionProperty = DependencyProperty.Register(
            nameof(DesignMarkPrecision), typeof(int), typeof(AltitudeCanvas),
            new FrameworkPropertyMetadata(0) { AffectsRender = true });

        public int DesignMarkPrecision
        {
            get => (int)GetValue(DesignMarkPrecisionProperty);
            set => SetValue(DesignMarkPrecisionProperty, value);
        }

        public static readonly DependencyProperty DesignMarkBrushProperty = DependencyProperty.Register(
            nameof(DesignMarkBrush),
            typeof(Brush),
            typeof(AltitudeCanvas),
            new FrameworkPropertyMetadata(null) { AffectsRender = true });

        /// <summary>
        /// The getter casts the stored value to SolidColorBrush before calling
        /// GetInvertedBrushColor, so only SolidColorBrush values can be read back. The same pattern
        /// is used for ActualMarkBrush and DeviationMarkBrush.
        /// </summary>
        public Brush DesignMarkBrush
        {
            get => ((SolidColorBrush)GetValue(DesignMarkBrushProperty)).GetInvertedBrushColor();
            set => SetValue(DesignMarkBrushProperty, value);
        }

        public static readonly DependencyProperty HasActualMarkProperty = DependencyProperty.Register(
            nameof(HasActualMark), typeof(bool), typeof(AltitudeCanvas),
            new FrameworkPropertyMetadata(false) { AffectsRender = true });

        public bool HasActualMark
        {
            get => (bool)GetValue(HasActualMarkProperty);
            set => SetValue(HasActualMarkProperty, value);
        }

        public static readonly DependencyProperty ActualMarkPrecisionProperty = DependencyProperty.Register(
            nameof(ActualMarkPrecision), typeof(int), typeof(AltitudeCanvas),
            new FrameworkPropertyMetadata(0) { AffectsRender = true });

        public int ActualMarkPrecision
        {
            get => (int)GetValue(ActualMarkPrecisionProperty);
            set => SetValue(ActualMarkPrecisionProperty, value);
        }

        public static readonly DependencyProperty ActualMarkBrushProperty = DependencyProperty.Register(
            nameof(ActualMarkBrush),
            typeof(Brush),
            typeof(AltitudeCanvas),
            new FrameworkPropertyMetadata(null) { AffectsRender = true });

        public Brush ActualMarkBrush
        {
            get => ((SolidColorBrush)GetValue(ActualMarkBrushProperty)).GetInvertedBrushColor();
            set => SetValue(ActualMarkBrushProperty, value);
        }

        public static readonly DependencyProperty HasDeviationMarkProperty = DependencyProperty.Register(
            nameof(HasDeviationMark), typeof(bool), typeof(AltitudeCanvas),
            new FrameworkPropertyMetadata(false) { AffectsRender = true });

        public bool HasDeviationMark
        {
            get => (bool)GetValue(HasDeviationMarkProperty);
            set => SetValue(HasDeviationMarkProperty, value);
        }

        public static readonly DependencyProperty DeviationMarkPrecisionProperty = DependencyProperty.Register(
            nameof(DeviationMarkPrecision), typeof(int), typeof(AltitudeCanvas),
            new FrameworkPropertyMetadata(0) { AffectsRender = true });

        public int DeviationMarkPrecision
        {
            get => (int)GetValue(DeviationMarkPrecisionProperty);
            set => SetValue(DeviationMarkPrecisionProperty, value);
        }

        public static readonly DependencyProperty DeviationMarkBrushProperty = DependencyProperty.Register(
            nameof(DeviationMarkBrush),
            typeof(Brush),
            typeof(AltitudeCanvas),
            new FrameworkPropertyMetadata(null) { AffectsRender = true });

        public Brush DeviationMarkBrush
        {
            get => ((SolidColorBrush)GetValue(DeviationMarkBrushProperty)).GetInvertedBrushColor();
            set => SetValue(DeviationMarkBrushProperty, value);
        }

        public static readonly DependencyProperty SplitLabelsProperty = DependencyProperty.Register(
            nameof(SplitLabels),
            typeof(bool),
            typeof(AltitudeCanvas),
            new FrameworkPropertyMetadata(false) { AffectsRender = true });

        public bool SplitLabels
        {
            get => (bool)GetValue(SplitLabelsProperty);
            set => SetValue(SplitLabelsProperty, value);
        }

        public static readonly DependencyProperty LabelTypeProperty = DependencyProperty.Register(
            nameof(LabelType), typeof(LabelTypeEnum), typeof(AltitudeCanvas),
            new FrameworkPropertyMetadata(LabelTypeEnum.Text){ AffectsRender = true });

        public LabelTypeEnum LabelType
        {
            get => (LabelTypeEnum)GetValue(LabelTypeProperty);
            set => SetValue(LabelTypeProperty, value);
        }

        public static readonly DependencyProperty ZeroTypeProperty = DependencyProperty.Register(
            nameof(ZeroType), typeof(ZeroTypeEnum), typeof(AltitudeCanvas),
            new FrameworkPropertyMetadata(default(ZeroTypeEnum)){ AffectsRender = true });

        public ZeroTypeEnum ZeroType
        {
            get => (ZeroTypeEnum)GetValue(ZeroTypeProperty);
            set => SetValue(ZeroTypeProperty, value);
        }

        private const double TextAboveLineOffset = 27;

        /// <summary>
        /// The pen for callout arrows and leader lines is 1.5 units wide, and its brush is obtained
        /// by passing black through GetInvertedBrushColor.
        /// </summary>
        private readonly Pen _arrowPen = new(Brushes.Black.GetInvertedBrushColor(), 1.5);
        private readonly Pen _targetPen = new(Brushes.Red, 1);
        /// <summary>
        /// Path for the point target marker. DrawTarget strokes it with the red _targetPen and
        /// gives it no fill.
        /// </summary>
        private readonly Geometry _target = Geometry.Parse("M14.5711 1.13601L13.864 0.428902L11.0197 3.27318C8.9858 1.57557 6.0142 1.57557 3.98032 3.27318L1.13604 0.428902L0.428932 1.13601L3.27321 3.98029C1.5756 6.01417 1.5756 8.98577 3.27321 11.0196L0.428932 13.8639L1.13604 14.571L3.98032 11.7268C6.0142 13.4244 8.9858 13.4244 11.0197 11.7268L13.864 14.571L14.5711 13.8639L11.7268 11.0196C13.4244 8.98577 13.4244 6.01417 11.7268 3.98029L14.5711 1.13601ZM10.309 3.98386C8.67108 2.67201 6.32893 2.67201 4.69099 3.98386L7.5 6.79286L10.309 3.98386ZM8.20711 7.49997L11.0161 4.69096C12.328 6.32889 12.328 8.67105 11.0161 10.309L8.20711 7.49997ZM6.79289 7.49997L3.98389 4.69096C2.67204 6.3289 2.67204 8.67105 3.98389 10.309L6.79289 7.49997ZM4.69099 11.0161L7.5 8.20708L10.309 11.0161C8.67108 12.3279 6.32892 12.3279 4.69099 11.0161Z");

        /// <summary>
        /// FontSize 19 is the size GetTextToDraw uses for every label. Setting the error template
        /// to null stops WPF from drawing its validation error adorner around the control.
        /// </summary>
        public AltitudeCanvas()
        {
            FontSize = 19;
            Focusable = false;
            Validation.SetErrorTemplate(this, null);
        }

        protected override void OnRender(DrawingContext dc)
        {
            // The scope returned by ColorUtils.BeginRender is held for the whole of RenderPreview
            // and is disposed when OnRender returns.
            using var renderScope = ColorUtils.BeginRender();
            RenderPreview(dc);
        }

        private void RenderPreview(DrawingContext dc)
        {
            // The two sample features share the horizontal centre and sit 70 units above and below
            // the vertical centre. For example, with ActualHeight 400 they are at Y 130 and Y 270.
            var pointTop    = new Point(ActualWidth / 2, (ActualHeight / 2) - 70);
            var pointBottom = new Point(ActualWidth / 2, (ActualHeight / 2) + 70);
            DrawTopFeature(dc, pointTop);
            DrawBottomFeature(dc, pointBottom);
        }

        private void DrawTopFeature(DrawingContext dc, Point center)
        {
            // Top sample: design and actual are both 5.3, so the deviation is 0. With precision 0
            // and factor 1, each label reads "+5".
            var designText    = GetTextToDraw($"+{GetValueWithPrecision(5.3, DesignMarkPrecision, DesignMarkFactor)}", DesignMarkBrush);
            var actualText    = GetTextToDraw($"+{GetValueWithPrecision(5.3, ActualMarkPrecision, ActualMarkFactor)}", ActualMarkBrush);
            var zeroTypeChar  = "";
            // For Zero no prefix is shown; other zero types use the first letter of their
            // description as the sign before the 0.
            if (ZeroType != ZeroTypeEnum.Zero)
            {
                // For example, a zero type whose description starts with "±" yields a deviation
                // label of "±0" at precision 0 and factor 1.
                zeroTypeChar = ZeroType.GetDescription(false).Substring(0, 1);
            }
            var deviationText = GetTextToDraw($"{zeroTypeChar}{GetValueWithPrecision(0, DeviationMarkPrecision, DeviationMarkFactor)}",  DeviationMarkBrush);

            // A true result means the exact-point layout has already drawn both the target and the
            // text, so no callout or target must be drawn here.
            if (DrawExactPointText(dc, center, actualText, designText, deviationText))
            {
                return; // When label type is Text and text displayed directly in point
            }

            // The widest label decides where the horizontal leader line ends. Here the deviation
            // text width is counted even when HasDeviationMark is false.
            var labelsWidth = Math.Max(HasDesignMark ? designText.Width : 0, Math.Max(HasActualMark ? actualText.Width : 0, deviationText.Width));
            // The callout end point is 60 units left of the feature and 60 units below it, because
            // WPF Y grows downward.
            var labelPoint  = new Point(center.X - 60, center.Y + 60);
            var textPoint   = new Point(center.X + labelsWidth, center.Y);
            // Point objects get a target marker: at the callout end for Callout labels, otherwise
            // on the feature itself. The −5 shift moves the scaled marker so it sits around the
            // point.
            if (ActualObjectType == ActualObjectTypeEnum.PointObjects)
            {
                if (LabelType == LabelTypeEnum.Callout)
                {
                    DrawTarget(dc, labelPoint.X - 5, labelPoint.Y - 5); 
                }
                else
                {
                    DrawTarget(dc, center.X - 5, center.Y - 5); 
                }
            }
            // For callouts, an arrow runs from the feature to the label point, and a horizontal
            // line runs from the feature across the width of the labels.
            if (LabelType == LabelTypeEnum.Callout)
            {
                dc.DrawArrow(_arrowPen, center, labelPoint, labelPoint, 225, true);
                dc.DrawLine(_arrowPen, center, textPoint);
            }

            // The text is anchored at the feature centre; DrawText then raises and stacks it.
            DrawText(dc, center.X, center.Y, actualText, designText, deviationText);
        }

        private void DrawBottomFeature(DrawingContext dc, Point center)
        {
            var designText    = GetTextToDraw($"+{GetValueWithPrecision(5.3, DesignMarkPrecision, DesignMarkFactor)}", DesignMarkBrush);
            // Bottom sample: the actual value is just below design, and the deviation literal is
            // the floating-point result of 5.3 − 5.2971478, shown with a "-" sign.
            var actualText    = GetTextToDraw($"+{GetValueWithPrecision(5.2971478, ActualMarkPrecision, ActualMarkFactor)}", ActualMarkBrush);
            var deviationText = GetTextToDraw($"-{GetValueWithPrecision(0.0028521999999995273, DeviationMarkPrecision, DeviationMarkFactor)}",  DeviationMarkBrush);

            if (DrawExactPointText(dc, center, actualText, designText, deviationText))
            {
                return; // When label type is Text and text displayed directly in point
            }

            var labelsWidth = Math.Max(HasDesignMark ? designText.Width : 0, Math.Max(HasActualMark ? actualText.Width : 0, deviationText.Width));
            // For splitted labels alignment should be moved above
            var labelPoint  = SplitLabels && ActualObjectType == ActualObjectTypeEnum.PointObjects ? new Point(center.X - 60, center.Y - 60) : new Point(center.X - 60, center.Y + 60);
            // The leader line ends labelsWidth to the right of the feature, at the feature's own
            // height.
            var textPoint   = new Point(center.X + labelsWidth, center.Y);
            if (ActualObjectType == ActualObjectTypeEnum.PointObjects)
            {
                if (LabelType == LabelTypeEnum.Callout)
                {
                    DrawTarget(dc, labelPoint.X - 5, labelPoint.Y - 5);
                }
                else if (SplitLabels)
                {
                    // With split labels and no callout, the target goes 122 units above the
                    // feature (22 + 100). For example, a centre Y of 270 puts the marker's
                    // top-left at Y 148.
                    var verticalOffset = center.Y - 22;
                    DrawTarget(dc, center.X - 5, verticalOffset - 100);
                }
                else
                {
                    DrawTarget(dc, center.X - 5, center.Y - 5);
                }
            }
            if (LabelType == LabelTypeEnum.Callout)
            {
                // The angle argument changes from 225 to 315 when the label point was moved above
                // the feature for split point labels, matching the label point chosen above.
                dc.DrawArrow(_arrowPen, center, labelPoint, labelPoint, SplitLabels && ActualObjectType == ActualObjectTypeEnum.PointObjects ? 315 : 225, true);
                dc.DrawLine(_arrowPen, center, textPoint);
            }
            var textPointY = center.Y;
            // For splitted labels alignment should be moved above
            if (LabelType != LabelTypeEnum.Callout && SplitLabels)
            {
                // With split labels and no callout, the text block moves up 60 units, toward the
                // raised target.
                textPointY = textPointY - 60;
            }
            // This branch is reached only when TextOffsetEnabled is true, because otherwise
            // DrawExactPointText has already handled PointObjects with Text labels. Example:
            // centre Y 270 with only the actual mark shown gives 210, then 220, then 184.
            if (SplitLabels && ActualObjectType == ActualObjectTypeEnum.PointObjects && LabelType == LabelTypeEnum.Text)
            {
                textPointY += 10;

                // Missing text elements add proportional graphical overcompensation; these reductions restore correct alignment
                if (!HasDeviationMark)
                {
                    textPointY -= 18;
                }
                if (!HasDesignMark)
                {
                    textPointY -= 18;
                }
                if (!HasActualMark)
                {
                    textPointY -= 18;
                }
            }
            DrawText(dc, center.X, textPointY, actualText, designText, deviationText);
        }

        /// <summary>
        /// Applies only to PointObjects with Text labels when TextOffsetEnabled is false. It draws
        /// the target on the point and centres the label block on it, then returns true so the
        /// caller stops. In every other case it draws nothing and returns false.
        /// </summary>
        private bool DrawExactPointText(DrawingContext dc, Point center, FormattedText actualText, FormattedText designText, FormattedText deviationText)
        {
            // Applies only to PointObjects with Text labels and text offset turned off; returns
            // false so callers draw arrow layout.
            if (ActualObjectType != ActualObjectTypeEnum.PointObjects || LabelType != LabelTypeEnum.Text || TextOffsetEnabled)
            {
                return false;
            }

            // Only visible labels are counted and measured, so hidden labels do not widen or shift
            // the block.
            var labelsCount  = (HasActualMark ? 1 : 0) + (HasDesignMark ? 1 : 0) + (HasDeviationMark ? 1 : 0);
            var labelsWidth  = Math.Max(HasDesignMark ? designText.Width : 0, Math.Max(HasActualMark ? actualText.Width : 0, HasDeviationMark ? deviationText.Width : 0));
            var labelsHeight = Math.Max(HasDesignMark ? designText.Height : 0, Math.Max(HasActualMark ? actualText.Height : 0, HasDeviationMark ? deviationText.Height : 0));
            DrawTarget(dc, center.X - 5, center.Y - 5);
            // The x value is half the widest label left of the point. For y, DrawText subtracts
            // 26, which cancels the +26 here, and stacks rows 18 units apart upward. The (count −
            // 1) × 9 term then centres the stack. For example, with three labels the rows land at
            // +18, 0 and −18 around the point, each minus half the label height.
            DrawText(dc, center.X - labelsWidth * 0.5, center.Y + 26 + (labelsCount - 1) * 9 - labelsHeight * 0.5, actualText, designText, deviationText);
            return true;
        }

        private void DrawText(DrawingContext dc, double x, double y, FormattedText actualText, FormattedText designText, FormattedText deviationText)
        {
            // MarksOrder is stored as an int and cast here. A value that matches no case leaves
            // all offsets at 0, so visible labels overlap on one row.
            var markOrder = (MarkOrderEnum)MarksOrder;
            var designOffset = 0.0;
            var actualOffset = 0.0;
            var deviationOffset = 0.0;
            // Each label is raised 18 units for every visible label placed below it, so hidden
            // labels leave no gap. For example, in ActualDesignDeviation with all marks shown,
            // design is at −36, actual at −18 and deviation at 0, giving design on top and
            // deviation at the bottom.
            switch (markOrder)
            {
                case MarkOrderEnum.ActualDesignDeviation:
                    if (HasActualMark)
                    {
                        designOffset -= 18;
                    }

                    if (HasDeviationMark)
                    {
                        designOffset -= 18;
                        actualOffset -= 18;
                    }

                    break;
                case MarkOrderEnum.ActualDeviationDesign:
                    if (HasActualMark)
                    {
                        designOffset  -= 18;
                        deviationOffset -= 18;
                    }

                    if (HasDeviationMark)
                    {
                        designOffset -= 18;
                    }

                    break;
                case MarkOrderEnum.DesignActualDeviation:
                    if (HasDesignMark)
                    {
                        actualOffset -= 18;
                    }

                    if (HasDeviationMark)
                    {
                        designOffset -= 18;
                        actualOffset -= 18;
                    }

                    break;
                case MarkOrderEnum.DesignDeviationActual:
                    if (HasDesignMark)
                    {
                        actualOffset  -= 18;
                        deviationOffset -= 18;
                    }

                    if (HasDeviationMark)
                    {
                        actualOffset -= 18;
                    }

                    break;
                case MarkOrderEnum.DeviationActualDesign:
                    if (HasDesignMark)
                    {
                        deviationOffset -= 18;
                    }

                    if (HasActualMark)
                    {
                        designOffset  -= 18;
                        deviationOffset -= 18;
                    }

                    break;
                case MarkOrderEnum.DeviationDesignActual:
                    if (HasDesignMark)
                    {
                        deviationOffset -= 18;
                        actualOffset -= 18;
                    }

                    if (HasActualMark)
                    {
                        deviationOffset -= 18;
                    }

                    break;
            }

            // Each label is centred horizontally within the widest visible label.
            var labelsMaxWidth = Math.Max(HasDesignMark ? designText.Width : 0, Math.Max(HasActualMark ? actualText.Width : 0, HasDeviationMark ? deviationText.Width : 0));
            if (HasActualMark)
            {
                // The −26 raises the text above the anchor point. Each label's own offset then
                // moves it to its row in the stack.
                dc.DrawText(actualText, new Point(x + (labelsMaxWidth - actualText.Width) * 0.5, y - 26 + actualOffset));
            }

            if (HasDesignMark)
            {
                dc.DrawText(designText, new Point(x + (labelsMaxWidth - designText.Width) * 0.5, y - 26 + designOffset));
            }

            if (HasDeviationMark)
            {
                dc.DrawText(deviationText, new Point(x + (labelsMaxWidth - deviationText.Width) * 0.5, y - 26 + deviationOffset));
            }
        }

        private void DrawTarget(DrawingContext dc, double offsetX, double offsetY)
        {
            // The translate is pushed before the scale, so the marker is scaled to 0.75 in its own
            // coordinates while the offset stays unscaled. The two Pop calls remove both
            // transforms in reverse order.
            dc.PushTransform(new TranslateTransform(offsetX, offsetY));
            dc.PushTransform(new ScaleTransform(0.75, 0.75));
            dc.DrawDrawing(new GeometryDrawing(null, _targetPen, _target));
            dc.Pop();
            dc.Pop();
        }

        private FormattedText GetTextToDraw(double value, int precision, Brush brush)
        {
            // Formats a raw value with no factor applied and wraps it in formatted text.
            return GetTextToDraw(GetValueWithPrecision(value, precision), brush);
        }

        private FormattedText GetTextToDraw(string value, Brush brush)
        {
            // A null string becomes empty text. All labels use Verdana at the control's FontSize,
            // with PixelsPerDip taken from this visual's DPI so the text scales correctly on
            // high-DPI displays.
            return new FormattedText(value ?? string.Empty, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, new Typeface("Verdana"), FontSize, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        }

        private string GetValueWithPrecision(double value, int precision)
        {
            // Precision 0 rounds with Math.Round, whose default rounds halves to even, so 5.3
            // gives "5" and 2.5 gives "2". Otherwise a "0." pattern with repeated zeros is used.
            // Both branches format with the current culture, and any comma is replaced so the
            // decimal separator is always a dot.
            return (precision == 0 ? Math.Round(value).ToString() : value.ToString("0." + '0'.Repeat(precision))).Replace(",", ".");
        }
        private string GetValueWithPrecision(double value, int precision, double factor)
        {
            // The factor scales the value before formatting. For example, 5.3 with factor 1000 and
            // precision 0 gives "5300".
            return GetValueWithPrecision(value * factor, precision);
        }
    }
}
