/*
 * Holds the editable settings of a line profile for the window that adds objects by coordinates
 * taken from lines, and converts between the stored LineProfile and the strings, flags and styles
 * the form binds to. Init copies a profile into the properties and keeps it as the baseline.
 * IsDirty, IsPlanDirty and IsElevationDirty compare the current values against that baseline.
 * GetModel builds a new profile from the form, but keeps stored values for settings that are
 * switched off. Init must run before GetModel or GetLayerName, since both read the kept profile.
 */
using System;
using System.Linq;
using NORSAVAN.Common.Extensions;
using NORSAVAN.Library.CadUtils;
using NORSAVAN.Library.ViewModels.Common;
using NORSAVAN.Model;
using NORSAVAN.Model.Enums;

namespace NORSAVAN.Library.ViewModels.Line;

/// <summary>
/// Представляет модель содержимого окна добавления объекта <c>NorsaVanObject</c>
/// по координатам от линий.
/// </summary>
public class LineContentViewModel : PointLineContentViewModelBase<LineProfile>
{
    private ArrowMarkLocationEnum _arrowMarkLocation;
    private bool _onePointCorners;
    /// <summary>
    /// Profile passed to the last Init call. While it is null every dirty check returns false. It
    /// is the baseline for those checks and the source of the values GetModel keeps for settings
    /// that are switched off.
    /// </summary>
    private LineProfile _profile;

    /// <summary>
    /// Init loads the planned and altitude layer view models from the profile, and GetModel reads
    /// them back.
    /// </summary>
    public LineContentViewModel(LayerViewModel plannedLayer, LayerViewModel altitudeLayer) : base(plannedLayer,
        altitudeLayer) { }

    /// <summary>
    /// Применить одиночный префикс к углам.
    /// </summary>
    public bool OnePointCorners
    {
        get => _onePointCorners;
        set => SetProperty(ref _onePointCorners, value);
    }

    /// <summary>
    /// Позиция указателя направления.
    /// </summary>
    public ArrowMarkLocationEnum ArrowMarkLocation
    {
        get => _arrowMarkLocation;
        set => SetProperty(ref _arrowMarkLocation, value);
    }

    /// <summary>
    /// Numbers are compared as the strings that ToGBString gives, the same form Init writes, so a
    /// profile that has just been loaded is not dirty. The altitude layer counts only while
    /// elevation deviation is on. The plan group also treats the stored annotative flag as false
    /// when SupportsAnnotativeBlocks is false. The elevation group compares the design mark only
    /// for FixedValue, the text style only for Text labels and the leader style only for Callout
    /// labels.
    /// </summary>
    public override bool IsDirty =>
        _profile is not null && (
            Factor != _profile.Factor.ToGBString()
            || Precision != _profile.Precision
            || IsPlanDirty
            || HasElevationDeviation != _profile.HasElevationDeviation.ToBool()
            || IsElevationDirty
            || IsPlacementDirty(_profile.IntelligentPlacement, _profile.PlacementIgnoredSamples)
            || OnePointCorners != _profile.OnePointCorners.ToBool()
            || ArrowMarkLocation != _profile.ArrowMarkLocation
            || UseMultipleLayers != _profile.UseMultipleLayers.ToBool()
            || PlannedLayer.GetModel() != _profile.PlannedLayer
            || HasElevationDeviation && AltitudeLayer.GetModel() != _profile.AltitudeLayer
        );

    /// <summary>
    /// Указывает, содержат ли изменения данные, относящиеся к плоскости.
    /// </summary>
    public bool IsPlanDirty =>
        _profile is not null && (
            PlanColor != _profile.PlanColor
            || PlanTolerance != _profile.PlanTolerance.ToGBString()
            || OutOfPlanColor != _profile.OutOfPlanColor
            || ArrowType != _profile.ArrowType
            || ArrowOffset != _profile.ArrowOffset.ToGBString()
            || PlanTextStyle != _profile.PlanTextStyle
            || PlanTextSize != _profile.PlanTextSize.ToGBString()
            || AnnotativeBlocks != (SupportsAnnotativeBlocks && _profile.AnnotativeBlocks.ToBool())
            || PlaceLabelOnTheSide != _profile.PlaceLabelOnTheSide.ToBool()
            || FixAttributePosition != _profile.FixAttributePosition.ToBool()
        );

    /// <summary>
    /// Указывает, содержат ли изменения данные, относящиеся к высоте.
    /// </summary>
    public bool IsElevationDirty =>
        _profile is not null && (
            ElevationColor != _profile.ElevationColor
            || ElevationToleranceFrom != _profile.ElevationToleranceFrom.ToGBString()
            || ElevationToleranceTo != _profile.ElevationToleranceTo.ToGBString()
            || OutOfElevationColor != _profile.OutOfElevationColor
            || DesignMarkType != _profile.DesignMarkType
            || DesignMarkType == DesignMarkEnum.FixedValue && DesignMark != _profile.DesignMark.ToGBString()
            || ZeroType != _profile.ZeroType
            || LabelType != _profile.LabelType
            || LabelType == LabelTypeEnum.Text && TextStyle != _profile.TextStyle
            || LabelType == LabelTypeEnum.Callout && LeaderStyle != _profile.LeaderStyle
            || IndependentElevationTextSize != _profile.ElevationTextSize.ToGBString()
            || UsePlanTextSize != _profile.UsePlanTextSize.ToBool()
            || UseArrowOffsetForElevation != _profile.UseArrowOffsetForElevation.ToBool()
        );

    /// <summary>
    /// Stored numbers become strings through ToGBString, and stored integer flags become booleans
    /// through ToBool.
    /// </summary>
    public override void Init(LineProfile profile)
    {
        // Stored before any property is set, so the baseline already belongs to this profile when
        // the setters below run.
        _profile = profile;

        // Общие
        Factor = profile.Factor.ToGBString();
        Precision = profile.Precision;
        OnePointCorners = profile.OnePointCorners.ToBool();

        // На плоскости
        PlanColor = profile.PlanColor;
        // The preview colour is taken from the colour index together with the stored RGB value.
        // The same pattern is used for each of the four colours.
        PlanColorRGB = ColorProvider.GetIndexedPreview(PlanColor, profile.PlanColorRGB);
        PlanTolerance = profile.PlanTolerance.ToGBString();
        OutOfPlanColor = profile.OutOfPlanColor;
        OutOfPlanColorRGB = ColorProvider.GetIndexedPreview(OutOfPlanColor, profile.OutOfPlanColorRGB);
        ArrowType = profile.ArrowType;
        ArrowOffset = profile.ArrowOffset.ToGBString();
        // The stored style is kept only if LabelTypes contains it. Otherwise the current MText
        // style is used, and if its name differs from the stored one, IsPlanDirty is true right
        // after Init. Leader styles below fall back to the current MLeader style in the same way.
        PlanTextStyle = LabelTypes.ToList().Contains(profile.PlanTextStyle)
            ? profile.PlanTextStyle
            : StyleManager.GetCurrentMTextStyle();
        PlanTextSize = profile.PlanTextSize.ToGBString();
        AnnotativeBlocks = profile.AnnotativeBlocks.ToBool();
        PlaceLabelOnTheSide = profile.PlaceLabelOnTheSide.ToBool();
        FixAttributePosition = profile.FixAttributePosition.ToBool();

        // По высоте
        HasElevationDeviation = profile.HasElevationDeviation.ToBool();
        ElevationColor = profile.ElevationColor;
        ElevationColorRGB = ColorProvider.GetIndexedPreview(ElevationColor, profile.ElevationColorRGB);
        ElevationToleranceFrom = profile.ElevationToleranceFrom.ToGBString();
        ElevationToleranceTo = profile.ElevationToleranceTo.ToGBString();
        OutOfElevationColor = profile.OutOfElevationColor;
        OutOfElevationColorRGB = ColorProvider.GetIndexedPreview(OutOfElevationColor, profile.OutOfElevationColorRGB);
        DesignMarkType = profile.DesignMarkType;
        DesignMark = profile.DesignMark.ToGBString();
        ZeroType = profile.ZeroType;
        LabelType = profile.LabelType;
        TextStyle = LabelTypes.ToList().Contains(profile.TextStyle)
            ? profile.TextStyle
            : StyleManager.GetCurrentMTextStyle();
        LeaderStyle = LeaderTypes.ToList().Contains(profile.LeaderStyle)
            ? profile.LeaderStyle
            : StyleManager.GetCurrentMLeaderStyle();
        // The elevation text size and the flag for reusing the plan text size are set together
        // through the base helper.
        InitElevationSize(profile.ElevationTextSize.ToGBString(), profile.UsePlanTextSize.ToBool());
        UseArrowOffsetForElevation = profile.UseArrowOffsetForElevation.ToBool();

        // Расстановка
        IntelligentPlacement = profile.IntelligentPlacement.ToBool();
        PlacementIgnoredSamples = profile.PlacementIgnoredSamples;

        // Прочие настройки
        ArrowMarkLocation = profile.ArrowMarkLocation;
        UseMultipleLayers = profile.UseMultipleLayers.ToBool();
        // Both layers are loaded from the stored names, whatever the elevation and multiple-layer
        // flags are.
        PlannedLayer.Init(profile.PlannedLayer);
        AltitudeLayer.Init(profile.AltitudeLayer);

        OnPropertyChanged();
    }

    public override LineProfile GetModel() =>
        new()
        {
            // Общие
            Factor = Factor.ToDouble(),
            Precision = Precision,
            OnePointCorners = Convert.ToInt32(OnePointCorners),

            // На плоскости
            PlanColor = PlanColor,
            PlanColorRGB = PlanColorRGB,
            PlanTolerance = PlanTolerance.ToDouble(),
            OutOfPlanColor = OutOfPlanColor,
            OutOfElevationColorRGB = OutOfElevationColorRGB,
            ArrowType = ArrowType,
            ArrowOffset = ArrowOffset.ToDouble(),
            PlanTextStyle = PlanTextStyle,
            PlanTextSize = PlanTextSize.ToDouble(),
            AnnotativeBlocks = SupportsAnnotativeBlocks ? Convert.ToInt32(AnnotativeBlocks) : _profile.AnnotativeBlocks,
            PlaceLabelOnTheSide = Convert.ToInt32(PlaceLabelOnTheSide),
            FixAttributePosition = Convert.ToInt32(FixAttributePosition),

            // По высоте
            HasElevationDeviation = Convert.ToInt32(HasElevationDeviation),
            ElevationColor = ElevationColor,
            ElevationColorRGB = ElevationColorRGB,
            ElevationToleranceFrom = HasElevationDeviation
                ? ElevationToleranceFrom.ToDouble()
                : RetainNumber(ElevationToleranceFrom, _profile.ElevationToleranceFrom, -0.02, value => value <= 0),
            ElevationToleranceTo = HasElevationDeviation
                ? ElevationToleranceTo.ToDouble()
                : RetainNumber(ElevationToleranceTo, _profile.ElevationToleranceTo, 0.02, value => value >= 0),
            OutOfElevationColor = OutOfElevationColor,
            OutOfPlanColorRGB = OutOfPlanColorRGB,
            DesignMarkType = DesignMarkType,
            DesignMark = HasElevationDeviation && DesignMarkType == DesignMarkEnum.FixedValue
                ? DesignMark.ToDouble()
                : RetainNumber(DesignMark, _profile.DesignMark, 0, _ => true),
            ZeroType = ZeroType,
            LabelType = LabelType,
            TextStyle = LabelType == LabelTypeEnum.Text ? TextStyle : _profile.TextStyle,
            LeaderStyle = LabelType == LabelTypeEnum.Callout ? LeaderStyle : _profile.LeaderStyle,
            UsePlanTextSize = Convert.ToInt32(UsePlanTextSize),
            UseArrowOffsetForElevation = Convert.ToInt32(UseArrowOffsetForElevation),
            ElevationTextSize = RetainNumber(IndependentElevationTextSize, _profile.ElevationTextSize, 0.2,
                value => value > 0),

            // Расстановка
            IntelligentPlacement = Convert.ToInt32(IntelligentPlacement),
            PlacementIgnoredSamples = PlacementIgnoredSamples,

            // Прочие настройки
            ArrowMarkLocation = ArrowMarkLocation,
            UseMultipleLayers = Convert.ToInt32(UseMultipleLayers),

            // Слои
            PlannedLayer = PlannedLayer.GetModel(),
            AltitudeLayer = HasElevationDeviation && UseMultipleLayers
                ? AltitudeLayer.GetModel()
                : AltitudeLayer.GetRetainedModel(_profile.AltitudeLayer)
        };

    /// <summary>
    /// A whole model is built just to read its altitude layer. The name therefore follows
    /// GetModel's rule: the form's layer, or the result of GetRetainedModel for the kept one.
    /// </summary>
    public override string GetLayerName() => GetModel().AltitudeLayer;
}
