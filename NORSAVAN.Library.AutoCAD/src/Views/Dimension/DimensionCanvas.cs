/*
 * Defines the preview control's settings as dependency properties, each registered so that a
 * change invalidates rendering and reruns OnRender in the render partial. The flags choose which
 * features and labels appear, DimensionOrder decides label placement, the prefix and postfix
 * strings frame the sample numbers, and the brush getters pass the stored brush through
 * ColorUtils.GetInvertedBrushColor before drawing uses it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NORSAVAN.Common.Extensions;
using NORSAVAN.Library.CadUtils;

namespace NORSAVAN.Library.Views.Dimension;

public partial class DimensionCanvas : Control
{
    public DimensionCanvas()
    {
        // FontSize 19 sizes the labels and, when CenterTopDimension is set, shifts the center down
        // by half of it.
        FontSize = 19;
        Focusable = false;
        // A null error template keeps WPF from drawing a validation adorner around the control
        // when a binding reports an error.
        Validation.SetErrorTemplate(this, null);
    }
    #region Propeties

    /// <summary>
    /// When true, the center moves right by 60 instead of 20 and sits below mid-height instead of
    /// 30 above it.
    /// </summary>
    public static readonly DependencyProperty CenterTopDimensionProperty =
        DependencyProperty.Register(
            nameof(CenterTopDimension),
            typeof(bool),
            typeof(DimensionCanvas),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

    public bool CenterTopDimension
    {
        get => (bool)GetValue(CenterTopDimensionProperty);
        set => SetValue(CenterTopDimensionProperty, value);
    }

    /// <summary>
    /// Only when true is the vertical dimension on the right drawn; the top one is always drawn.
    /// </summary>
    public static readonly DependencyProperty OnePointCornersProperty =
        DependencyProperty.Register(
            nameof(OnePointCorners),
            typeof(bool),
            typeof(DimensionCanvas),
            new FrameworkPropertyMetadata(false) { AffectsRender = true });

    public bool OnePointCorners
    {
        get => (bool)GetValue(OnePointCornersProperty);
        set => SetValue(OnePointCornersProperty, value);
    }

    /// <summary>
    /// 0 places the design label in the first position (above the top line, left of the right line)
    /// and the actual label in the second; 1 swaps them; any other value uses the second position
    /// for both.
    /// </summary>
    public static readonly DependencyProperty DimensionOrderProperty =
        DependencyProperty.Register(
            nameof(DimensionOrder),
            typeof(int),
            typeof(DimensionCanvas),
            new FrameworkPropertyMetadata(0) { AffectsRender = true });

    public int DimensionOrder
    {
        get => (int)GetValue(DimensionOrderProperty);
        set => SetValue(DimensionOrderProperty, value);
    }

    /// <summary>
    /// Shows or hides the design label on each drawn dimension, which reads the sample value 300
    /// framed by the shortened prefix and postfix.
    /// </summary>
    public static readonly DependencyProperty HasDesignDimensionProperty =
        DependencyProperty.Register(
            nameof(HasDesignDimension),
            typeof(bool),
            typeof(DimensionCanvas),
            new FrameworkPropertyMetadata(false){ AffectsRender = true });

    public bool HasDesignDimension
    {
        get => (bool)GetValue(HasDesignDimensionProperty);
        set => SetValue(HasDesignDimensionProperty, value);
    }

    /// <summary>
    /// Defaults to null, which adds nothing to the label; five or more characters are cut to the
    /// first four when drawn.
    /// </summary>
    public static readonly DependencyProperty DesignDimensionPrefixProperty =
        DependencyProperty.Register(
            nameof(DesignDimensionPrefix),
            typeof(string),
            typeof(DimensionCanvas),
            new FrameworkPropertyMetadata(null) { AffectsRender = true });

    public string DesignDimensionPrefix
    {
        get => (string)GetValue(DesignDimensionPrefixProperty);
        set => SetValue(DesignDimensionPrefixProperty, value);
    }

    public static readonly DependencyProperty DesignDimensionPostfixProperty =
        DependencyProperty.Register(
            nameof(DesignDimensionPostfix),
            typeof(string),
            typeof(DimensionCanvas),
            new FrameworkPropertyMetadata(null) { AffectsRender = true });

    public string DesignDimensionPostfix
    {
        get => (string)GetValue(DesignDimensionPostfixProperty);
        set => SetValue(DesignDimensionPostfixProperty, value);
    }

    public static readonly DependencyProperty DesignDimensionBrushProperty =
        DependencyProperty.Register(
            nameof(DesignDimensionBrush),
            typeof(Brush),
            typeof(DimensionCanvas),
            new FrameworkPropertyMetadata(null) { AffectsRender = true });

    /// <summary>
    /// The stored value is cast to SolidColorBrush, so any other Brush type throws here; drawing
    /// receives what ColorUtils.GetInvertedBrushColor returns for it.
    /// </summary>
    public Brush DesignDimensionBrush
    {
        get => ColorUtils.GetInvertedBrushColor((SolidColorBrush)GetValue(DesignDimensionBrushProperty));
        set => SetValue(DesignDimensionBrushProperty, value);
    }

    public static readonly DependencyProperty HasActualDimensionProperty =
        DependencyProperty.Register(
            nameof(HasActualDimension),
            typeof(bool),
            typeof(DimensionCanvas),
            new FrameworkPropertyMetadata(false) { AffectsRender = true });

    /// <summary>
    /// Shows or hides the actual label, whose sample value is 308 on the top dimension and 297 on
    /// the right one.
    /// </summary>
    public bool HasActualDimension
    {
        get => (bool)GetValue(HasActualDimensionProperty);
        set => SetValue(HasActualDimensionProperty, value);
    }

    public static readonly DependencyProperty ActualDimensionPrefixProperty =
        DependencyProperty.Register(
            nameof(ActualDimensionPrefix),
            typeof(string),
            typeof(DimensionCanvas),
            new FrameworkPropertyMetadata(null) { AffectsRender = true });

    /// <summary>
    /// Same null default and four-character cut as the design prefix.
    /// </summary>
    public string ActualDimensionPrefix
    {
        get => (string)GetValue(ActualDimensionPrefixProperty);
        set => SetValue(ActualDimensionPrefixProperty, value);
    }

    public static readonly DependencyProperty ActualDimensionPostfixProperty =
        DependencyProperty.Register(
            nameof(ActualDimensionPostfix),
            typeof(string),
            typeof(DimensionCanvas),
            new FrameworkPropertyMetadata(null) { AffectsRender = true });

    public string ActualDimensionPostfix
    {
        get => (string)GetValue(ActualDimensionPostfixProperty);
        set => SetValue(ActualDimensionPostfixProperty, value);
    }

    public static readonly DependencyProperty ActualDimensionBrushProperty =
        DependencyProperty.Register(
            nameof(ActualDimensionBrush),
            typeof(Brush),
            typeof(DimensionCanvas),
            new FrameworkPropertyMetadata(null) { AffectsRender = true });

    /// <summary>
    /// Same SolidColorBrush cast and ColorUtils conversion as DesignDimensionBrush.
    /// </summary>
    public Brush ActualDimensionBrush
    {
        get => ColorUtils.GetInvertedBrushColor((SolidColorBrush)GetValue(ActualDimensionBrushProperty));
        set => SetValue(ActualDimensionBrushProperty, value);
    }

    #endregion

}
