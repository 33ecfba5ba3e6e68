/*
 * Abstract WPF view model base that holds the settings shared by point and line content: how plan
 * deviation is shown (colour, tolerance, arrow, text), how elevation deviation is shown (tolerance
 * range, design mark, label and text styles, a text size that can follow the plan size),
 * intelligent placement samples, and two layer view models. Every property goes through
 * SetProperty, and setters whose value affects other properties raise change notifications for
 * those too, so bindings and validation see the new state. The constructor sets up commands and
 * validation rules, and the rules for elevation fields only take effect while
 * HasElevationDeviation is on. The pick commands hand the owning Window to a provider and keep a
 * busy flag set while the pick runs, so CanExecute returns false and the same pick cannot start
 * twice.
 */
using NORSAVAN.Common.Extensions;
using NORSAVAN.Common.Media;
using NORSAVAN.Library.CadUtils;
using NORSAVAN.Library.CadUtils.Placement;
using NORSAVAN.Model.Enums;
using NORSAVAN.Presentation.Commands;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Input;

namespace NORSAVAN.Library.ViewModels.Common
{
    /// <summary>
    /// Generic over the same TProfile as ContentViewModelBase; derived classes use the protected
    /// helpers IsPlacementDirty, InitElevationSize and IndependentElevationTextSize to compare and
    /// load their stored settings.
    /// </summary>
    public abstract class PointLineContentViewModelBase<TProfile> : ContentViewModelBase<TProfile>
    {
        private string _factor;
        private int _precision;

        private int _planColor;
        private RGBColor _planColorRgb;
        private string _planTolerance;
        private int _outOfPlanColor;
        private RGBColor _outOfPlanColorRgb;
        private ArrowTypeEnum _arrowType;
        private string _arrowOffset;
        /// <summary>
        /// True while PickArrowOffset runs; PickArrowOffsetCommand's CanExecute checks it so a
        /// second pick cannot begin.
        /// </summary>
        private bool _isPickingArrowOffset;
        /// <summary>
        /// Starts as "[]", the same text ClearPlacementSamplesCommand assigns; the field
        /// initializer does not go through the normalizing setter.
        /// </summary>
        private string _placementIgnoredSamples = "[]";

        private string _planTextStyle;
        private string _planTextSize;
        private bool _placeLabelOnTheSide;
        private bool _fixAttributePosition;
        private bool _annotativeBlocks;

        private bool _hasElevationDeviation;
        private int _elevationColor;
        private RGBColor _elevationColorRgb;
        private string _elevationToleranceFrom;
        private string _elevationToleranceTo;
        private int _outOfElevationColor;
        private RGBColor _outOfElevationColorRgb;
        private DesignMarkEnum _designMarkType;
        private string _designMark;
        private ZeroTypeEnum _zeroType;
        private LabelTypeEnum _labelType;
        private string _textStyle;
        private string _leaderStyle;
        private string _elevationTextSize;
        /// <summary>
        /// When true, ElevationTextSize reads PlanTextSize, while _elevationTextSize keeps its own
        /// value for when the link is turned off.
        /// </summary>
        private bool _usePlanTextSize;
        private bool _useArrowOffsetForElevation;
        private bool _intelligentPlacement;
        /// <summary>
        /// True while PickPlacementSamples runs; it blocks PickPlacementSamplesCommand.
        /// </summary>
        private bool _isPickingPlacementSamples;

        private bool _useMultipleLayers;

        protected PointLineContentViewModelBase(
            LayerViewModel plannedLayer,
            LayerViewModel altitudeLayer)
        {
            // Precision choices offered to the view, from 0 to 4.
            Precisions = new int[] { 0, 1, 2, 3, 4 };

            // The command parameter must be a visible Window, because the execute delegate casts
            // it to Window; picking also needs elevation deviation and intelligent placement both
            // on, no pick already running, and a provider that can pick.
            PickPlacementSamplesCommand = new RelayCommand(
                p => PickPlacementSamples((Window)p),
                p => HasElevationDeviation &&
                    IntelligentPlacement &&
                    !_isPickingPlacementSamples &&
                    PlacementSampleProvider.CanPick &&
                    p is Window window &&
                    window.IsVisible);

            // Assigning "[]" goes through the PlacementIgnoredSamples setter, so the sample count
            // and summary are refreshed.
            ClearPlacementSamplesCommand = new RelayCommand(
                _ => PlacementIgnoredSamples = "[]",
                _ => HasElevationDeviation && IntelligentPlacement && HasPlacementSamples);

            // Each layer's Changed event is forwarded through RaiseChanged, so an edit inside
            // either layer counts as a change to this content.
            PlannedLayer = plannedLayer;
            PlannedLayer.Title = "Плановые";
            PlannedLayer.Changed += (s, e) => RaiseChanged();

            AltitudeLayer = altitudeLayer;
            AltitudeLayer.Title = "Высотные";
            AltitudeLayer.Changed += (s, e) => RaiseChanged();

            SelectPlanColorCommand = new RelayCommand(_ => SelectPlanColorCommandHandler());
            SelectOutOfPlanColorCommand = new RelayCommand(_ => SelectOutOfPlanColorCommandHandler());
            SelectElevationColorCommand = new RelayCommand(_ => SelectElevationColorCommandHandler());
            SelectOutOfElevationColorCommand = new RelayCommand(_ => SelectOutOfElevationColorCommandHandler());
            // Stays disabled while a pick is running, while the window is hidden, or while
            // DistanceProvider cannot pick.
            PickArrowOffsetCommand = new RelayCommand(
                p => PickArrowOffset((Window)p),
                p => !_isPickingArrowOffset && p is Window window && window.IsVisible && DistanceProvider.CanPick);

            // For example, "" meets the first condition, "abc" meets the second, and "-2" parses
            // but meets the third because it is not above 0.
            AddValidationFor(() => Factor)
                .When(() => Factor.IsNullOrWhiteSpace(), () => "Значение не может быть пустым")
                .When(() => !Factor.TryToDouble(out double result), () => "Невозможно привести к числу")
                .When(() => Factor.TryToDouble(out double result) && result <= 0, () => "Значение должно быть больше 0");

            AddValidationFor(() => PlanTolerance)
                .When(() => PlanTolerance.IsNullOrWhiteSpace(), () => "Значение не может быть пустым")
                .When(() => !PlanTolerance.TryToDouble(out double result), () => "Невозможно привести к числу")
                .When(() => PlanTolerance.TryToDouble(out double result) && result <= 0, () => "Значение должно быть больше 0");

            // Arrow offset only has to parse as a number, so zero and negative values are
            // accepted.
            AddValidationFor(() => ArrowOffset)
                .When(() => ArrowOffset.IsNullOrWhiteSpace(), () => "Значение не может быть пустым")
                .When(() => !ArrowOffset.TryToDouble(out double result), () => "Невозможно привести к числу");

            AddValidationFor(() => PlanTextSize)
                .When(() => PlanTextSize.IsNullOrWhiteSpace(), () => "Значение не может быть пустым")
                .When(() => !PlanTextSize.TryToDouble(out double result), () => "Невозможно привести к числу")
                .When(() => PlanTextSize.TryToDouble(out double result) && result <= 0, () => "Значение должно быть больше 0");

            // From must be at most 0 and To at least 0, so the tolerance range always includes
            // zero, for example -0.05 to 0.05; every condition starts with HasElevationDeviation,
            // so no error is raised while deviation is off.
            AddValidationFor(() => ElevationToleranceFrom)
                .When(
                    () => HasElevationDeviation && ElevationToleranceFrom.IsNullOrWhiteSpace(),
                    () => "Значение не может быть пустым")
                .When(
                    () => HasElevationDeviation && !ElevationToleranceFrom.TryToDouble(out double _),
                    () => "Невозможно привести к числу")
                .When(
                    () => HasElevationDeviation && ElevationToleranceFrom.TryToDouble(out double result) && result > 0,
                    () => "Значение должно быть меньше или равно 0");

            AddValidationFor(() => ElevationToleranceTo)
                .When(
                    () => HasElevationDeviation && ElevationToleranceTo.IsNullOrWhiteSpace(),
                    () => "Значение не может быть пустым")
                .When(
                    () => HasElevationDeviation && !ElevationToleranceTo.TryToDouble(out double _),
                    () => "Невозможно привести к числу")
                .When(
                    () => HasElevationDeviation && ElevationToleranceTo.TryToDouble(out double result) && result < 0,
                    () => "Значение должно быть больше или равно 0");

            // A design mark is only needed, and only has to be numeric, when the mark type is
            // FixedValue.
            AddValidationFor(() => DesignMark)
                .When(
                    () => HasElevationDeviation && DesignMarkType == DesignMarkEnum.FixedValue && DesignMark.IsNullOrWhiteSpace(),
                    () => "Значение не может быть пустым")
                .When(
                    () => HasElevationDeviation && DesignMarkType == DesignMarkEnum.FixedValue && !DesignMark.TryToDouble(out double _),
                    () => "Невозможно привести к числу");

            // These rules read ElevationTextSize through its getter, so while it is linked they
            // check the plan text size value.
            AddValidationFor(() => ElevationTextSize)
                .When(
                    () => HasElevationDeviation && ElevationTextSize.IsNullOrWhiteSpace(),
                    () => "Значение не может быть пустым")
                .When(
                    () => HasElevationDeviation && !ElevationTextSize.TryToDouble(out double _),
                    () => "Невозможно привести к числу")
                .When(
                    () => HasElevationDeviation && ElevationTextSize.TryToDouble(out double result) && result <= 0,
                    () => "Значение должно быть больше 0");
        }

        public int[] Precisions { get; }

        public LayerViewModel PlannedLayer { get; }
        public LayerViewModel AltitudeLayer { get; }

        public ICommand SelectPlanColorCommand { get; }
        public ICommand SelectOutOfPlanColorCommand { get; }
        public ICommand SelectElevationColorCommand { get; }
        public ICommand SelectOutOfElevationColorCommand { get; }
        public ICommand PickArrowOffsetCommand { get; }
        public ICommand PickPlacementSamplesCommand { get; }
        public ICommand ClearPlacementSamplesCommand { get; }

        public bool IntelligentPlacement
        {
            get => _intelligentPlacement;
            set => SetProperty(ref _intelligentPlacement, value);
        }

        /// <summary>
        /// The setter normalizes the incoming text before SetProperty compares it, so a value that
        /// normalizes to the current text raises nothing; only a real change refreshes the two
        /// dependent properties.
        /// </summary>
        public string PlacementIgnoredSamples
        {
            get => _placementIgnoredSamples;
            set
            {
                if (SetProperty(ref _placementIgnoredSamples, NormalizePlacementSamples(value)))
                {
                    OnPropertyChanged(() => HasPlacementSamples);
                    OnPropertyChanged(() => PlacementSamplesSummary);
                }
            }
        }

        /// <summary>
        /// Always true.
        /// </summary>
        public bool IntelligentPlacementAvailable => true;

        /// <summary>
        /// The stored text is parsed again on every read, so HasPlacementSamples and
        /// PlacementSamplesSummary each reparse it.
        /// </summary>
        private int PlacementSamplesCount => PlacementExclusions.Parse(PlacementIgnoredSamples).Count;

        public bool HasPlacementSamples => PlacementSamplesCount > 0;

        public string PlacementSamplesSummary => HasPlacementSamples
            ? $"Выбрано образцов: {PlacementSamplesCount}"
            : "Учитываются все объекты";

        private static string NormalizePlacementSamples(string value) => PlacementExclusions.Normalize(value);

        /// <summary>
        /// The stored flag is an int where only 1 means on, and the stored samples are normalized
        /// before comparing; for example, enabled 0 with IntelligentPlacement true returns true.
        /// </summary>
        protected bool IsPlacementDirty(int enabled, string samples) =>
            IntelligentPlacement != (enabled == 1) ||
            PlacementIgnoredSamples != NormalizePlacementSamples(samples);

        /// <summary>
        /// A null result from the provider leaves the current samples unchanged; the finally block
        /// clears the busy flag and asks WPF to query CanExecute again, so the buttons come back
        /// even if Pick throws.
        /// </summary>
        private void PickPlacementSamples(Window window)
        {
            _isPickingPlacementSamples = true;
            try
            {
                var samples = PlacementSampleProvider.Pick(window);
                if (samples != null)
                {
                    PlacementIgnoredSamples = samples;
                }
            }
            finally
            {
                _isPickingPlacementSamples = false;
                System.Windows.Input.CommandManager.InvalidateRequerySuggested();
            }
        }

        public string Factor
        {
            get => _factor;
            set => SetProperty(ref _factor, value);
        }

        public int Precision
        {
            get => _precision;
            set => SetProperty(ref _precision, value);
        }

        public int PlanColor
        {
            get => _planColor;
            set => SetProperty(ref _planColor, value);
        }

        public RGBColor PlanColorRGB
        {
            get => _planColorRgb;
            set => SetProperty(ref _planColorRgb, value);
        }

        public string PlanTolerance
        {
            get => _planTolerance;
            set => SetProperty(ref _planTolerance, value);
        }

        public int OutOfPlanColor
        {
            get => _outOfPlanColor;
            set => SetProperty(ref _outOfPlanColor, value);
        }

        public RGBColor OutOfPlanColorRGB
        {
            get => _outOfPlanColorRgb;
            set => SetProperty(ref _outOfPlanColorRgb, value);
        }

        public ArrowTypeEnum ArrowType
        {
            get => _arrowType;
            set => SetProperty(ref _arrowType, value);
        }

        /// <summary>
        /// EffectiveElevationOffset only shows ArrowOffset while the link is on, so only then does
        /// it need a new notification.
        /// </summary>
        public string ArrowOffset
        {
            get => _arrowOffset;
            set
            {
                if (SetProperty(ref _arrowOffset, value) && UseArrowOffsetForElevation)
                    OnPropertyChanged(() => EffectiveElevationOffset);
            }
        }

        public string PlanTextStyle
        {
            get => _planTextStyle;
            set => SetProperty(ref _planTextStyle, value);
        }

        /// <summary>
        /// While linked, ElevationTextSize returns this value, so its binding and validation have
        /// to be refreshed as well.
        /// </summary>
        public string PlanTextSize
        {
            get => _planTextSize;
            set
            {
                if (SetProperty(ref _planTextSize, value) && UsePlanTextSize)
                    OnPropertyChanged(() => ElevationTextSize);
            }
        }

        public bool PlaceLabelOnTheSide
        {
            get => _placeLabelOnTheSide;
            set => SetProperty(ref _placeLabelOnTheSide, value);
        }

        /// <summary>
        /// The value is ANDed with SupportsAnnotativeBlocks, so the flag stays false when
        /// annotative blocks are not supported; the height caption switches between sheet height
        /// and model height.
        /// </summary>
        public bool AnnotativeBlocks
        {
            get => _annotativeBlocks;
            set
            {
                if (SetProperty(ref _annotativeBlocks, SupportsAnnotativeBlocks && value))
                    OnPropertyChanged(() => TextHeightCaption);
            }
        }

        public string TextHeightCaption => AnnotativeBlocks ? "Высота на листе" : "Высота в модели";

        public bool FixAttributePosition
        {
            get => _fixAttributePosition;
            set => SetProperty(ref _fixAttributePosition, value);
        }

        /// <summary>
        /// The elevation fields' validation rules depend on this flag, so they are notified again;
        /// HasErrors is notified too because its override takes this flag into account.
        /// </summary>
        public bool HasElevationDeviation
        {
            get => _hasElevationDeviation;
            set
            {
                if (SetProperty(ref _hasElevationDeviation, value))
                {
                    OnPropertyChanged(() => ElevationToleranceFrom);
                    OnPropertyChanged(() => ElevationToleranceTo);
                    OnPropertyChanged(() => DesignMark);
                    OnPropertyChanged(() => ElevationTextSize);

                    OnPropertyChanged(() => HasErrors);
                }
            }
        }

        public int ElevationColor
        {
            get => _elevationColor;
            set => SetProperty(ref _elevationColor, value);
        }

        public RGBColor ElevationColorRGB
        {
            get => _elevationColorRgb;
            set => SetProperty(ref _elevationColorRgb, value);
        }

        public string ElevationToleranceFrom
        {
            get => _elevationToleranceFrom;
            set => SetProperty(ref _elevationToleranceFrom, value);
        }

        public string ElevationToleranceTo
        {
            get => _elevationToleranceTo;
            set => SetProperty(ref _elevationToleranceTo, value);
        }

        public int OutOfElevationColor
        {
            get => _outOfElevationColor;
            set => SetProperty(ref _outOfElevationColor, value);
        }

        public RGBColor OutOfElevationColorRGB
        {
            get => _outOfElevationColorRgb;
            set => SetProperty(ref _outOfElevationColorRgb, value);
        }

        /// <summary>
        /// The DesignMark rules only apply to the FixedValue type, so a type change re-notifies
        /// DesignMark.
        /// </summary>
        public DesignMarkEnum DesignMarkType
        {
            get => _designMarkType;
            set
            {
                if (SetProperty(ref _designMarkType, value))
                    OnPropertyChanged(() => DesignMark);
            }
        }

        public string DesignMark
        {
            get => _designMark;
            set => SetProperty(ref _designMark, value);
        }

        public ZeroTypeEnum ZeroType
        {
            get => _zeroType;
            set => SetProperty(ref _zeroType, value);
        }

        /// <summary>
        /// A change of label type re-notifies TextStyle and LeaderStyle so the views bound to them
        /// refresh.
        /// </summary>
        public LabelTypeEnum LabelType
        {
            get => _labelType;
            set
            {
                if (SetProperty(ref _labelType, value))
                {
                    OnPropertyChanged(() => TextStyle);
                    OnPropertyChanged(() => LeaderStyle);
                }
            }
        }

        public string TextStyle
        {
            get => _textStyle;
            set => SetProperty(ref _textStyle, value);
        }

        public string LeaderStyle
        {
            get => _leaderStyle;
            set => SetProperty(ref _leaderStyle, value);
        }

        /// <summary>
        /// While linked, reads return PlanTextSize and writes are ignored; for example, with
        /// PlanTextSize "2.5" the getter gives "2.5" and setting "3" changes nothing.
        /// </summary>
        public string ElevationTextSize
        {
            get => UsePlanTextSize ? PlanTextSize : _elevationTextSize;
            set
            {
                if (!UsePlanTextSize)
                    SetProperty(ref _elevationTextSize, value);
            }
        }

        /// <summary>
        /// Gives the stored independent size whether or not it is linked, so it can be saved
        /// without the plan size taking its place.
        /// </summary>
        protected string IndependentElevationTextSize => _elevationTextSize;

        /// <summary>
        /// Writes the field directly, skipping the setter's link check; the explicit notification
        /// is needed because UsePlanTextSize may keep its value, in which case SetProperty raises
        /// nothing.
        /// </summary>
        protected void InitElevationSize(string size, bool linked)
        {
            _elevationTextSize = size;
            UsePlanTextSize = linked;
            OnPropertyChanged(() => ElevationTextSize);
        }

        public bool UsePlanTextSize
        {
            get => _usePlanTextSize;
            set
            {
                if (SetProperty(ref _usePlanTextSize, value))
                {
                    OnPropertyChanged(() => CanEditElevationTextSize);
                    OnPropertyChanged(() => ElevationTextSize);
                }
            }
        }

        public bool CanEditElevationTextSize => !UsePlanTextSize;

        /// <summary>
        /// "0" when the arrow offset is not used for elevation labels.
        /// </summary>
        public string EffectiveElevationOffset => UseArrowOffsetForElevation ? ArrowOffset : "0";

        public bool UseArrowOffsetForElevation
        {
            get => _useArrowOffsetForElevation;
            set
            {
                if (SetProperty(ref _useArrowOffsetForElevation, value))
                    OnPropertyChanged(() => EffectiveElevationOffset);
            }
        }

        /// <summary>
        /// Layer titles are only shown in multiple-layer mode; HasErrors is re-notified because the
        /// altitude layer only counts in that mode.
        /// </summary>
        public bool UseMultipleLayers
        {
            get => _useMultipleLayers;
            set
            {
                if (SetProperty(ref _useMultipleLayers, value))
                {
                    PlannedLayer.IsTitleVisible = value;
                    AltitudeLayer.IsTitleVisible = value;

                    OnPropertyChanged(() => HasErrors);
                }
            }
        }

        /// <summary>
        /// Planned layer errors always count; altitude layer errors count only when elevation
        /// deviation and multiple layers are both on.
        /// </summary>
        public override bool HasErrors => base.HasErrors ||
            PlannedLayer.HasErrors || (HasElevationDeviation && UseMultipleLayers && AltitudeLayer.HasErrors);

        /// <summary>
        /// Both layers are validated even when the altitude layer's errors do not count toward
        /// HasErrors.
        /// </summary>
        public override void Validate()
        {
            base.Validate();

            PlannedLayer.Validate();
            AltitudeLayer.Validate();
        }

        /// <summary>
        /// Unlike the placement pick, this one asks WPF to query CanExecute again as soon as the
        /// flag is set, so the button turns disabled during the pick.
        /// </summary>
        private void PickArrowOffset(Window window)
        {
            _isPickingArrowOffset = true;
            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
            try
            {
                var distance = DistanceProvider.PickPlanDistance(window);
                if (distance.HasValue)
                {
                    // Rounds to 4 decimals and formats with the invariant culture, dropping
                    // trailing zeros; for example, 2.123456 gives "2.1235" and 3.10004 gives
                    // "3.1"; a null distance leaves the offset unchanged.
                    ArrowOffset = Math.Round(distance.Value, 4, MidpointRounding.AwayFromZero)
                        .ToString("0.####", CultureInfo.InvariantCulture);
                }
            }
            finally
            {
                _isPickingArrowOffset = false;
                System.Windows.Input.CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// ColorProvider receives the current index and RGB pair, and both values it returns are
        /// written back; the other three handlers work the same way for their own colour pairs.
        /// </summary>
        private void SelectPlanColorCommandHandler()
        {
            (int color, RGBColor rgb) = ColorProvider.GetColor(PlanColor, PlanColorRGB);
            PlanColor = color;
            PlanColorRGB = rgb;
        }

        private void SelectOutOfPlanColorCommandHandler()
        {
            (int color, RGBColor rgb) = ColorProvider.GetColor(OutOfPlanColor, OutOfPlanColorRGB);
            OutOfPlanColor = color;
            OutOfPlanColorRGB = rgb;
        }

        private void SelectElevationColorCommandHandler()
        {
            (int color, RGBColor rgb) = ColorProvider.GetColor(ElevationColor, ElevationColorRGB);
            ElevationColor = color;
            ElevationColorRGB = rgb;
        }

        private void SelectOutOfElevationColorCommandHandler()
        {
            (int color, RGBColor rgb) = ColorProvider.GetColor(OutOfElevationColor, OutOfElevationColorRGB);
            OutOfElevationColor = color;
            OutOfElevationColorRGB = rgb;
        }
    }
}
