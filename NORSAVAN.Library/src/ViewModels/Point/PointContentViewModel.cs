/*
 * Holds the editable settings of a point profile for the window that adds objects by coordinates
 * taken from points, and maps between the stored PointProfile and the values the form binds to.
 * Init loads a profile and keeps it as the baseline for IsDirty, IsPlanDirty and IsElevationDirty.
 * GetModel builds a new profile from the form and keeps stored values for settings that are
 * switched off. Because GetModel and GetLayerName read the kept profile, Init has to run first.
 */
using System;
using System.Linq;
using NORSAVAN.Common.Extensions;
using NORSAVAN.Library.CadUtils;
using NORSAVAN.Library.ViewModels.Common;
using NORSAVAN.Model;
using NORSAVAN.Model.Enums;

namespace NORSAVAN.Library.ViewModels.Point;

/// <summary>
/// Представляет модель содержимого окна добавления объекта <c>NorsaVanObject</c>
/// по координатам от точек.
/// </summary>
public class PointContentViewModel : PointLineContentViewModelBase<PointProfile>
{
    private ArrowDirectionEnum _arrowDirection;
    /// <summary>
    /// Profile given to the last Init call. Until then it is null, and all dirty checks return
    /// false. GetModel falls back to its values for disabled settings.
    /// </summary>
    private PointProfile _profile;
    private bool _splitLabels;

    /// <summary>
    /// The planned and altitude layer view models go to the base class, which exposes them as
    /// PlannedLayer and AltitudeLayer.
    /// </summary>
    public PointContentViewModel(LayerViewModel plannedLayer, LayerViewModel altitudeLayer) : base(plannedLayer,
        altitudeLayer) { }

    /// <summary>
    /// Направление указателя направления.
    /// </summary>
    public ArrowDirectionEnum ArrowDirection
    {
        get => _arrowDirection;
        set => SetProperty(ref _arrowDirection, value);
    }

    /// <summary>
    /// Указывает, разделен ли текст в блоке метки на <c>PLAN</c> и <c>ELEVATION</c>.
    /// </summary>
    public bool SplitLabels
    {
        get => _splitLabels;
        set => SetProperty(ref _splitLabels, value);
    }

    /// <summary>
    /// Form strings are compared with ToGBString output, the format Init uses, so loading alone
    /// leaves the form clean. ArrowDirection belongs to the plan group here, and SplitLabels to the
    /// general group. The altitude layer is compared only with elevation deviation on. The
    /// elevation group checks DesignMark only for FixedValue, TextStyle only for Text labels and
    /// LeaderStyle only for Callout labels. The plan group reads the stored annotative flag as
    /// false when annotative blocks are not supported.
    /// </summary>
    public override bool IsDirty =>
        _profile is not null && (
            Factor != _profile.Factor.ToGBString()
            || Precision != _profile.Precision
            || IsPlanDirty
            || HasElevationDeviation != _profile.HasElevationDeviation.ToBool()
            || IsElevationDirty
            || IsPlacementDirty(_profile.IntelligentPlacement, _profile.PlacementIgnoredSamples)
            || SplitLabels != _profile.SplitLabels.ToBool()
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
            || ArrowDirection != _profile.ArrowDirection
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
    /// Fills every property from the profile. Numbers are turned into strings with ToGBString, and
    /// integer flags into booleans with ToBool.
    /// </summary>
    public override void Init(PointProfile profile)
    {
        _profile = profile;

        // Общие
        Factor = profile.Factor.ToGBString();
        Precision = profile.Precision;

        // На плоскости
        PlanColor = profile.PlanColor;
        // Each preview colour is derived from its colour index and the stored RGB value.
        PlanColorRGB = ColorProvider.GetIndexedPreview(PlanColor, profile.PlanColorRGB);
        PlanTolerance = profile.PlanTolerance.ToGBString();
        OutOfPlanColor = profile.OutOfPlanColor;
        OutOfPlanColorRGB = ColorProvider.GetIndexedPreview(OutOfPlanColor, profile.OutOfPlanColorRGB);
        ArrowType = profile.ArrowType;
        ArrowDirection = profile.ArrowDirection;
        ArrowOffset = profile.ArrowOffset.ToGBString();
        // A stored style missing from LabelTypes is replaced with the current MText style, and a
        // missing leader style with the current MLeader style. Such a replacement can make the
        // form dirty right after loading.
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
        // Text size and the flag for reusing the plan text size are passed together to the base
        // helper.
        InitElevationSize(profile.ElevationTextSize.ToGBString(), profile.UsePlanTextSize.ToBool());
        UseArrowOffsetForElevation = profile.UseArrowOffsetForElevation.ToBool();

        // Расстановка
        IntelligentPlacement = profile.IntelligentPlacement.ToBool();
        PlacementIgnoredSamples = profile.PlacementIgnoredSamples;

        // Прочие настройки
        SplitLabels = profile.SplitLabels.ToBool();
        UseMultipleLayers = profile.UseMultipleLayers.ToBool();
        // Layers are loaded from the stored names even when elevation deviation or multiple layers
        // are off.
        PlannedLayer.Init(profile.PlannedLayer);
        AltitudeLayer.Init(profile.AltitudeLayer);

        OnPropertyChanged();
    }

    public override PointProfile GetModel() =>
        new()
        {
            // Общие
            Factor = Factor.ToDouble(),
            Precision = Precision,

            // На плоскости
            PlanColor = PlanColor,
            PlanColorRGB = PlanColorRGB,
            PlanTolerance = PlanTolerance.ToDouble(),
            OutOfPlanColor = OutOfPlanColor,
            OutOfElevationColorRGB = OutOfElevationColorRGB,
            ArrowType = ArrowType,
            ArrowDirection = ArrowDirection,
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
            SplitLabels = Convert.ToInt32(SplitLabels),
            UseMultipleLayers = Convert.ToInt32(UseMultipleLayers),

            // Слои
            PlannedLayer = PlannedLayer.GetModel(),
            AltitudeLayer = HasElevationDeviation && UseMultipleLayers
                ? AltitudeLayer.GetModel()
                : AltitudeLayer.GetRetainedModel(_profile.AltitudeLayer)
        };

    /// <summary>
    /// Returns the altitude layer of a freshly built model, so the same retention rule as in
    /// GetModel decides the name.
    /// </summary>
    public override string GetLayerName() => GetModel().AltitudeLayer;
}
