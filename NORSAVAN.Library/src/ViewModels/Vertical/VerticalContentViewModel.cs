/*
 * Edits a VerticalProfile through bindable properties, with numbers held as strings, flags as
 * bools and colours as an index plus an RGB preview. Init copies a profile into the properties and
 * keeps it as a baseline. IsDirty compares the current values against that baseline, and GetModel
 * builds a new profile, falling back to baseline values for fields that are hidden or disabled.
 * Validation rules are registered once in the constructor. A LayerViewModel is edited alongside,
 * and its errors, validation and changes are merged into this object's. Init must run before
 * GetModel, which dereferences the baseline in several places.
 */
using NORSAVAN.Common.Extensions;
using NORSAVAN.Library.CadUtils;
using NORSAVAN.Library.ViewModels.Common;
using NORSAVAN.Model;
using NORSAVAN.Model.Enums;
using System;
using System.Linq;
using System.Windows.Input;
using NORSAVAN.Presentation.Commands;
using NORSAVAN.Common.Media;

namespace NORSAVAN.Library.ViewModels.Vertical
{
    /// <summary>
    /// Several getters depend on other properties, so setters re-raise the dependent names. Keep
    /// those lists in step with the getters when adding a dependency.
    /// </summary>
    public class VerticalContentViewModel : ContentViewModelBase<VerticalProfile>
    {
        /// <summary>
        /// Snapshot passed to Init. It is the reference for IsDirty and the source of kept values
        /// in GetModel. It stays null until Init runs.
        /// </summary>
        private VerticalProfile _profile;
        /// <summary>
        /// Numeric inputs such as this one are kept as text so that validation can report blank or
        /// unparsable entries instead of losing them.
        /// </summary>
        private string _factor;
        private int _precision;
        private bool _onePointCorners;
        private RGBColor _outOfColorRgb;
        private string _topTolerance;
        private string _middleTolerance;
        private string _bottomTolerance;
        private string _verticalTolerance;
        private ArrowTypeEnum _arrowType;
        private VerticalDeviationsEnum _verticalDeviations;
        private VerticalUnitEnum _verticalUnit;
        private string _textStyle;
        private string _textSize;
        private bool _annotativeBlocks;
        /// <summary>
        /// The raw user choice. It is kept even while Precision is non-zero, so it comes back once
        /// Precision returns to 0.
        /// </summary>
        private bool _placeLabelOnTheSide;
        /// <summary>
        /// Typed index text. The TopIndexValue getter may show a unit symbol instead, but this
        /// field keeps what the user entered.
        /// </summary>
        private string _topIndexValue;
        private int _topColor;
        private RGBColor _topColorRgb;
        private string _middleIndexValue;
        private int _middleColor;
        private RGBColor _middleColorRgb;
        private string _bottomIndexValue;
        private int _bottomColor;
        private RGBColor _bottomColorRgb;
        private bool _showIndexes;
        private bool _isMiddleMarkChecked;
        private bool _isBottomMarkChecked;
        private int _outOfColor;
        private bool _differentPointsLayers;
        private ArrowMarkLocationEnum _arrowMarkLocation;
        public VerticalContentViewModel(LayerViewModel layer)
        {
            // Offers 0 to 4 as the selectable Precision values.
            Precisions = new[] {0, 1, 2, 3, 4};

            Layer = layer;
            // Re-raises layer edits as changes of this view model, so whoever listens to Changed
            // also sees layer edits.
            Layer.Changed += (s, e) => RaiseChanged();

            SelectOutOfRangeColorCommand = new RelayCommand(_ => SelectOutOfRangeColorCommandHandler());
            SelectUpperMarkColorCommand = new RelayCommand(_ => SelectUpperMarkColorCommandHandler());
            SelectAverageMarkColorCommand = new RelayCommand(_ => SelectAverageMarkColorCommandHandler());
            SelectLowerMarkColorCommand = new RelayCommand(_ => SelectLowerMarkColorCommandHandler());

            // Each When pairs a condition on the current text with its message. For example, "0"
            // is neither blank nor unparsable, but it meets the third condition and gets the
            // "greater than 0" message.
            AddValidationFor(() => Factor)
                .When(() => Factor.IsNullOrWhiteSpace(), () => "Значение не может быть пустым")
                .When(() => !Factor.TryToDouble(out var temp), () => "Невозможно привести к числу")
                .When(() => Factor.TryToDouble(out var temp) && temp <= 0, () => "Значение должно быть больше 0");

            AddValidationFor(() => TopTolerance)
                .When(() => TopTolerance.IsNullOrWhiteSpace(), () => "Значение не может быть пустым")
                .When(() => !TopTolerance.TryToDouble(out var i), () => "Невозможно привести к числу")
                .When(() => TopTolerance.TryToDouble(out var i) && i <= 0, () => "Значение должно быть больше 0");

            // These rules apply only while the middle mark is checked. The parse rule skips blank
            // text, so an empty field produces only the "cannot be empty" message.
            AddValidationFor(() => MiddleTolerance)
                .When(() => IsMiddleMarkChecked && MiddleTolerance.IsNullOrWhiteSpace(), () => "Значение не может быть пустым")
                .When(() => IsMiddleMarkChecked && !MiddleTolerance.IsNullOrWhiteSpace() && !MiddleTolerance.TryToDouble(out var i), () => "Невозможно привести к числу")
                .When(() => IsMiddleMarkChecked && MiddleTolerance.TryToDouble(out var i) && i <= 0, () => "Значение должно быть больше 0");

            AddValidationFor(() => BottomTolerance)
                .When(() => BottomTolerance.IsNullOrWhiteSpace(), () => "Значение не может быть пустым")
                .When(() => !BottomTolerance.TryToDouble(out var i), () => "Невозможно привести к числу")
                .When(() => BottomTolerance.TryToDouble(out var i) && i <= 0, () => "Значение должно быть больше 0");

            AddValidationFor(() => VerticalTolerance)
                .When(() => VerticalTolerance.IsNullOrWhiteSpace(), () => "Значение не может быть пустым")
                .When(() => !VerticalTolerance.TryToDouble(out var i), () => "Невозможно привести к числу")
                .When(() => VerticalTolerance.TryToDouble(out var i) && i <= 0, () => "Значение должно быть больше 0");

            // The top index is checked only while it is editable, meaning deviations FromProject
            // and indexes shown. In other states the getter supplies the value, so no rule
            // applies.
            AddValidationFor(() => TopIndexValue)
                .When(() => IsTopMarkEnabled && TopIndexValue.IsNullOrWhiteSpace(), () => "Значение не может быть пустым")
                .When(() => IsTopMarkEnabled && TopIndexValue?.Length > 2, () => "Длина строки не должна превышать 2 символа");

            // The middle index is checked only while it is both enabled and checked. Text longer
            // than 2 characters, such as "abc", is rejected.
            AddValidationFor(() => MiddleIndexValue)
                .When(() => IsMiddleMarkEnabled && IsMiddleMarkChecked && MiddleIndexValue.IsNullOrWhiteSpace(), () => "Значение не может быть пустым")
                .When(() => IsMiddleMarkEnabled && IsMiddleMarkChecked && MiddleIndexValue?.Length > 2, () => "Длина строки не должна превышать 2 символа");

            AddValidationFor(() => BottomIndexValue)
                .When(() => IsBottomMarkEnabled && IsBottomMarkChecked && BottomIndexValue.IsNullOrWhiteSpace(), () => "Значение не может быть пустым")
                .When(() => IsBottomMarkEnabled && IsBottomMarkChecked && BottomIndexValue?.Length > 2, () => "Длина строки не должна превышать 2 символа");

            AddValidationFor(() => TextSize)
                .When(() => TextSize.IsNullOrWhiteSpace(), () => "Значение не может быть пустым")
                .When(() => !TextSize.TryToDouble(out var i), () => "Невозможно привести к числу")
                .When(() => TextSize.TryToDouble(out var i) && i <= 0, () => "Значение должно быть больше 0");
        }

        public int[] Precisions { get; }

        public LayerViewModel Layer { get; }

        public ICommand SelectOutOfRangeColorCommand { get; }

        public ICommand SelectUpperMarkColorCommand { get; }

        public ICommand SelectAverageMarkColorCommand { get; }

        public ICommand SelectLowerMarkColorCommand { get; }

        public string Factor
        {
            get => _factor;
            set => SetProperty(ref _factor, value);
        }

        /// <summary>
        /// PlaceLabelOnTheSide and its enabled flag both read Precision, so they are re-raised when
        /// it changes.
        /// </summary>
        public int Precision
        {
            get => _precision;
            set
            {
                if (SetProperty(ref _precision, value))
                {
                    OnPropertyChanged(() => PlaceLabelOnTheSide);
                    OnPropertyChanged(() => IsPlaceLabelOnTheSideEnabled);
                }
            }
        }

        public string TopTolerance
        {
            get => _topTolerance;
            set => SetProperty(ref _topTolerance, value);
        }

        public string MiddleTolerance
        {
            get => _middleTolerance;
            set => SetProperty(ref _middleTolerance, value);
        }

        public string BottomTolerance
        {
            get => _bottomTolerance;
            set => SetProperty(ref _bottomTolerance, value);
        }

        public string VerticalTolerance
        {
            get => _verticalTolerance;
            set => SetProperty(ref _verticalTolerance, value);
        }

        public int OutOfColor
        {
            get => _outOfColor;
            set => SetProperty(ref _outOfColor, value);
        }

        public RGBColor OutOfColorRGB
        {
            get => _outOfColorRgb;
            set => SetProperty(ref _outOfColorRgb, value);
        }

        public bool OnePointCorners
        {
            get => _onePointCorners;
            set => SetProperty(ref _onePointCorners, value);
        }

        /// <summary>
        /// The enabled flags and index getters for the marks read VerticalDeviations, so all of
        /// them are re-announced when it changes.
        /// </summary>
        public VerticalDeviationsEnum VerticalDeviations
        {
            get => _verticalDeviations;
            set
            {
                if (SetProperty(ref _verticalDeviations, value))
                {
                    OnPropertyChanged(() => IsTopMarkEnabled);
                    OnPropertyChanged(() => TopIndexValue);
                    OnPropertyChanged(() => IsMiddleMarkEnabled);
                    OnPropertyChanged(() => MiddleIndexValue);
                    OnPropertyChanged(() => IsBottomMarkEnabled);
                    OnPropertyChanged(() => BottomIndexValue);
                }
            }
        }

        /// <summary>
        /// In Vertically mode the index getters return a symbol chosen by the unit, so a unit
        /// change alters what they show.
        /// </summary>
        public VerticalUnitEnum VerticalUnit
        {
            get => _verticalUnit;
            set
            {
                if (SetProperty(ref _verticalUnit, value))
                {
                    OnPropertyChanged(() => TopIndexValue);
                    OnPropertyChanged(() => IsMiddleMarkEnabled);
                    OnPropertyChanged(() => MiddleIndexValue);
                    OnPropertyChanged(() => IsBottomMarkEnabled);
                    OnPropertyChanged(() => BottomIndexValue);
                }
            }
        }

        /// <summary>
        /// The top index can be typed only when deviations come FromProject and indexes are shown.
        /// </summary>
        public bool IsTopMarkEnabled => VerticalDeviations == VerticalDeviationsEnum.FromProject && ShowIndexes;

        /// <summary>
        /// Returns null while indexes are hidden. In Vertically mode it returns the unit symbol,
        /// for example Percent gives "%". Any other case returns the typed value. The setter always
        /// writes the backing field, so typed text survives switching modes.
        /// </summary>
        public string TopIndexValue
        {
            get
            {
                if (!ShowIndexes) return null;
                if (VerticalDeviations == VerticalDeviationsEnum.Vertically)
                {
                    switch (VerticalUnit)
                    {
                        case VerticalUnitEnum.DrawingUnit:
                            return "l/";
                        case VerticalUnitEnum.Percent:
                            return "%";
                        case VerticalUnitEnum.PerMille:
                            return "‰";
                    }
                }
                return _topIndexValue;
            }
            set => SetProperty(ref _topIndexValue, value);
        }

        public int TopColor
        {
            get => _topColor;
            set => SetProperty(ref _topColor, value);
        }

        public RGBColor TopColorRGB
        {
            get => _topColorRgb;
            set => SetProperty(ref _topColorRgb, value);
        }

        /// <summary>
        /// Besides the middle index and its enabled flag, MiddleTolerance is re-announced because
        /// its validation conditions test this flag.
        /// </summary>
        public bool IsMiddleMarkChecked
        {
            get => _isMiddleMarkChecked;
            set
            {
                if (SetProperty(ref _isMiddleMarkChecked, value))
                {
                    OnPropertyChanged(() => MiddleIndexValue);
                    OnPropertyChanged(() => IsMiddleMarkEnabled);
                    OnPropertyChanged(() => MiddleTolerance);
                }
            }
        }

        /// <summary>
        /// Adds the checkbox to the top mark's conditions. All three must hold before the middle
        /// index can be typed.
        /// </summary>
        public bool IsMiddleMarkEnabled => VerticalDeviations == VerticalDeviationsEnum.FromProject && IsMiddleMarkChecked && ShowIndexes;

        /// <summary>
        /// Follows the same rules as TopIndexValue, and also returns null while the middle mark is
        /// unchecked.
        /// </summary>
        public string MiddleIndexValue
        {
            get
            {
                if (!IsMiddleMarkChecked || !ShowIndexes) return null;
                if (VerticalDeviations == VerticalDeviationsEnum.Vertically)
                {
                    switch (VerticalUnit)
                    {
                        case VerticalUnitEnum.DrawingUnit:
                            return "l/";
                        case VerticalUnitEnum.Percent:
                            return "%";
                        case VerticalUnitEnum.PerMille:
                            return "‰";
                    }
                }
                return _middleIndexValue;
            }
            set => SetProperty(ref _middleIndexValue, value);
        }

        public int MiddleColor
        {
            get => _middleColor;
            set => SetProperty(ref _middleColor, value);
        }

        public RGBColor MiddleColorRGB
        {
            get => _middleColorRgb;
            set => SetProperty(ref _middleColorRgb, value);
        }

        public bool IsBottomMarkChecked
        {
            get => _isBottomMarkChecked;
            set
            {
                if (SetProperty(ref _isBottomMarkChecked, value))
                {
                    OnPropertyChanged(() => BottomIndexValue);
                    OnPropertyChanged(() => IsBottomMarkEnabled);
                }
            }
        }

        /// <summary>
        /// Unlike the top and middle marks, this does not depend on VerticalDeviations. The bottom
        /// index is editable whenever it is checked and indexes are shown.
        /// </summary>
        public bool IsBottomMarkEnabled => IsBottomMarkChecked && ShowIndexes;

        /// <summary>
        /// Never substitutes a unit symbol. It shows the typed value or null.
        /// </summary>
        public string BottomIndexValue
        {
            get
            {
                if (!IsBottomMarkChecked || !ShowIndexes) return null;
                return _bottomIndexValue;
            }
            set => SetProperty(ref _bottomIndexValue, value);
        }

        public int BottomColor
        {
            get => _bottomColor;
            set => SetProperty(ref _bottomColor, value);
        }

        public RGBColor BottomColorRGB
        {
            get => _bottomColorRgb;
            set => SetProperty(ref _bottomColorRgb, value);
        }

        /// <summary>
        /// Every index getter and enabled flag reads ShowIndexes, so all six are re-announced.
        /// </summary>
        public bool ShowIndexes
        {
            get => _showIndexes;
            set
            {
                if (SetProperty(ref _showIndexes, value))
                {
                    OnPropertyChanged(() => IsTopMarkEnabled);
                    OnPropertyChanged(() => TopIndexValue);
                    OnPropertyChanged(() => IsMiddleMarkEnabled);
                    OnPropertyChanged(() => MiddleIndexValue);
                    OnPropertyChanged(() => IsBottomMarkEnabled);
                    OnPropertyChanged(() => BottomIndexValue);
                }
            }
        }

        public bool DifferentPointsLayers
        {
            get => _differentPointsLayers;
            set => SetProperty(ref _differentPointsLayers, value);
        }

        public ArrowTypeEnum ArrowType
        {
            get => _arrowType;
            set => SetProperty(ref _arrowType, value);
        }

        public ArrowMarkLocationEnum ArrowMarkLocation
        {
            get => _arrowMarkLocation;
            set => SetProperty(ref _arrowMarkLocation, value);
        }

        public string TextStyle
        {
            get => _textStyle;
            set => SetProperty(ref _textStyle, value);
        }

        public string TextSize
        {
            get => _textSize;
            set => SetProperty(ref _textSize, value);
        }

        /// <summary>
        /// A side label is allowed only at Precision 0.
        /// </summary>
        public bool IsPlaceLabelOnTheSideEnabled => Precision == 0;

        /// <summary>
        /// Exposes the stored choice whatever the precision, unlike PlaceLabelOnTheSide.
        /// </summary>
        public bool IsSideLabelRequested => _placeLabelOnTheSide;

        /// <summary>
        /// The getter ANDs the stored choice with the enabled flag. For example, stored true with
        /// Precision 2 reads false, and reads true again once Precision is 0. The setter writes the
        /// raw choice.
        /// </summary>
        public bool PlaceLabelOnTheSide
        {
            get => _placeLabelOnTheSide && IsPlaceLabelOnTheSideEnabled;
            set
            {
                if (SetProperty(ref _placeLabelOnTheSide, value))
                {
                    OnPropertyChanged(() => IsSideLabelRequested);
                }
            }
        }

        /// <summary>
        /// The incoming value is ANDed with SupportsAnnotativeBlocks, so setting true stores false
        /// when that support is off. The caption is refreshed only when the stored value actually
        /// changes.
        /// </summary>
        public bool AnnotativeBlocks
        {
            get => _annotativeBlocks;
            set
            {
                if (SetProperty(ref _annotativeBlocks, SupportsAnnotativeBlocks & value)) OnPropertyChanged(() => TextHeightCaption);
            }
        }

        /// <summary>
        /// Chooses the text-height label from the stored annotative flag.
        /// </summary>
        public string TextHeightCaption => AnnotativeBlocks ? "Высота на листе" : "Высота в модели";

        /// <summary>
        /// Errors on the layer editor count as errors of this view model.
        /// </summary>
        public override bool HasErrors => base.HasErrors || Layer.HasErrors;

        /// <summary>
        /// Reports clean before Init. Each value is compared with the baseline, formatted the way
        /// Init formatted it, so untouched text matches exactly. For a disabled index, the baseline
        /// value is substituted on both sides, which makes it equal. VerticalUnit counts only in
        /// Vertically mode. The side label compares the raw choice. AnnotativeBlocks is compared
        /// with the baseline masked by support, mirroring its setter.
        /// </summary>
        public override bool IsDirty
        {
            get
            {
                if (_profile == null) return false;
                if (Factor != _profile.Factor.ToGBString()
                    || Precision != _profile.Precision
                    || TopTolerance != _profile.TopTolerance.ToGBString()
                    || MiddleTolerance != _profile.MiddleTolerance?.ToGBString()
                    || BottomTolerance != _profile.BottomTolerance.ToGBString()
                    || VerticalTolerance != _profile.VerticalTolerance.ToGBString()
                    || OutOfColor != _profile.OutOfColor
                    || OnePointCorners != _profile.OnePointCorners.ToBool()
                    || VerticalDeviations != _profile.VerticalDeviations
                    || VerticalDeviations == VerticalDeviationsEnum.Vertically && VerticalUnit != _profile.VerticalUnit
                    || (IsTopMarkEnabled ? _topIndexValue : _profile.TopIndexValue) != _profile.TopIndexValue
                    || TopColor != _profile.TopColor
                    || (IsMiddleMarkEnabled ? _middleIndexValue : _profile.MiddleIndexValue) != _profile.MiddleIndexValue
                    || MiddleColor != _profile.MiddleColor
                    || IsMiddleMarkChecked != _profile.HasMiddleMark.ToBool()
                    || (IsBottomMarkEnabled ? _bottomIndexValue : _profile.BottomIndexValue) != _profile.BottomIndexValue
                    || BottomColor != _profile.BottomColor
                    || IsBottomMarkChecked != _profile.HasBottomMark.ToBool()
                    || ShowIndexes != _profile.ShowIndexes.ToBool()
                    || DifferentPointsLayers != _profile.DifferentPointsLayers.ToBool()
                    || ArrowType != _profile.ArrowType
                    || ArrowMarkLocation != _profile.ArrowMarkLocation
                    || TextStyle != _profile.TextStyle
                    || TextSize != _profile.TextSize.ToGBString()
                    || AnnotativeBlocks != (SupportsAnnotativeBlocks && _profile.AnnotativeBlocks.ToBool())
                    || _placeLabelOnTheSide != _profile.PlaceLabelOnTheSide.ToBool()
                    || Layer.GetModel() != _profile.Layer)
                    return true;
                return false;
            }
        }

        /// <summary>
        /// The baseline is stored first, then each property is loaded through its setter, so the
        /// usual notifications and masking apply. A null MiddleTolerance loads as null text.
        /// </summary>
        public override void Init(VerticalProfile profile)
        {
            _profile = profile;

            Factor = profile.Factor.ToGBString();
            Precision = profile.Precision;
            TopTolerance = profile.TopTolerance.ToGBString();
            MiddleTolerance = profile.MiddleTolerance?.ToGBString();
            BottomTolerance = profile.BottomTolerance.ToGBString();
            VerticalTolerance = profile.VerticalTolerance.ToGBString();
            OutOfColor = profile.OutOfColor;
            // The RGB preview is derived by ColorProvider from the colour index and the stored
            // RGB, rather than copied directly.
            OutOfColorRGB = ColorProvider.GetIndexedPreview(OutOfColor, profile.OutOfColorRGB);
            OnePointCorners = profile.OnePointCorners.ToBool();
            VerticalDeviations = profile.VerticalDeviations;
            VerticalUnit = profile.VerticalUnit;
            TopIndexValue = profile.TopIndexValue;
            TopColor = profile.TopColor;
            TopColorRGB = ColorProvider.GetIndexedPreview(TopColor, profile.TopColorRGB);
            MiddleIndexValue = profile.MiddleIndexValue;
            MiddleColor = profile.MiddleColor;
            MiddleColorRGB = ColorProvider.GetIndexedPreview(MiddleColor, profile.MiddleColorRGB);
            IsMiddleMarkChecked = profile.HasMiddleMark.ToBool();
            BottomIndexValue = profile.BottomIndexValue;
            BottomColor = profile.BottomColor;
            BottomColorRGB = ColorProvider.GetIndexedPreview(BottomColor, profile.BottomColorRGB);
            IsBottomMarkChecked = profile.HasBottomMark.ToBool();
            ShowIndexes = profile.ShowIndexes.ToBool();
            DifferentPointsLayers = profile.DifferentPointsLayers.ToBool();
            ArrowType = profile.ArrowType;
            ArrowMarkLocation = profile.ArrowMarkLocation;
            // Keeps the stored text style only if it appears in LabelTypes. Otherwise it falls
            // back to the current MText style from StyleManager.
            TextStyle = LabelTypes.ToList().Contains(profile.TextStyle) ? profile.TextStyle : StyleManager.GetCurrentMTextStyle();
            TextSize = profile.TextSize.ToGBString();
            // Because the setter masks the value, this loads false whenever annotative blocks are
            // unsupported, even if the profile holds 1.
            AnnotativeBlocks = profile.AnnotativeBlocks.ToBool();
            PlaceLabelOnTheSide = profile.PlaceLabelOnTheSide.ToBool();
            Layer.Init(profile.Layer);

            OnPropertyChanged();
        }

        public override VerticalProfile GetModel()
        {
            // With the middle mark unchecked, the tolerance stays null only if both the text and
            // the baseline are empty. Otherwise the text goes to RetainNumber with the baseline
            // value (or 0.01 when that is null), 0.01 and a positive-value test. VerticalUnit and
            // the bottom index keep their baseline values unless editable. The top and middle
            // indexes use the backing fields, so displayed unit symbols are never saved.
            // AnnotativeBlocks keeps its baseline value when unsupported.
            return new VerticalProfile
            {
                Factor = Factor.ToDouble(),
                Precision = Precision,
                TopTolerance = TopTolerance.ToDouble(),
                MiddleTolerance = IsMiddleMarkChecked ? MiddleTolerance.ToNullableDouble() : (MiddleTolerance.IsNullOrWhiteSpace() && _profile.MiddleTolerance == null ? (double?)null : RetainNumber(MiddleTolerance, _profile.MiddleTolerance ?? 0.01, 0.01, v => v > 0)),
                BottomTolerance = BottomTolerance.ToDouble(),
                VerticalTolerance = VerticalTolerance.ToDouble(),
                OutOfColor = OutOfColor,
                OutOfColorRGB = OutOfColorRGB,
                OnePointCorners = Convert.ToInt32(OnePointCorners),
                VerticalDeviations = VerticalDeviations,
                VerticalUnit = VerticalDeviations == VerticalDeviationsEnum.Vertically ? VerticalUnit : _profile.VerticalUnit,
                TopIndexValue = _topIndexValue,
                TopColor = TopColor,
                TopColorRGB = TopColorRGB,
                MiddleIndexValue = _middleIndexValue,
                MiddleColor = MiddleColor,
                MiddleColorRGB = MiddleColorRGB,
                HasMiddleMark = Convert.ToInt32(IsMiddleMarkChecked),
                BottomIndexValue = IsBottomMarkEnabled ? BottomIndexValue : _profile.BottomIndexValue,
                BottomColor = BottomColor,
                BottomColorRGB = BottomColorRGB,
                HasBottomMark = Convert.ToInt32(IsBottomMarkChecked),
                ShowIndexes = Convert.ToInt32(ShowIndexes),
                DifferentPointsLayers = Convert.ToInt32(DifferentPointsLayers),
                ArrowType = ArrowType,
                ArrowMarkLocation = ArrowMarkLocation,
                TextStyle = TextStyle,
                TextSize = TextSize.ToDouble(),
                AnnotativeBlocks = SupportsAnnotativeBlocks ? Convert.ToInt32(AnnotativeBlocks) : _profile.AnnotativeBlocks,
                PlaceLabelOnTheSide = Convert.ToInt32(_placeLabelOnTheSide),
                Layer = Layer.GetModel()
            };
        }

        /// <summary>
        /// Runs this object's rules and then the layer's, so both sets of errors are current before
        /// HasErrors is read.
        /// </summary>
        public override void Validate()
        {
            base.Validate();
            Layer.Validate();
        }

        /// <summary>
        /// The layer name is whatever the layer editor's GetModel returns, which is the same value
        /// IsDirty compares with the baseline layer.
        /// </summary>
        public override string GetLayerName() => Layer.GetModel();

        /// <summary>
        /// Passes the current index and RGB to ColorProvider.GetColor and assigns both parts of the
        /// returned pair through the setters, so bindings update. The upper, average and lower
        /// handlers do the same for the top, middle and bottom colours.
        /// </summary>
        private void SelectOutOfRangeColorCommandHandler()
        {
            (OutOfColor, OutOfColorRGB) = ColorProvider.GetColor(OutOfColor, OutOfColorRGB);
        }

        /// <summary>
        /// Upper maps to the top mark's colour pair.
        /// </summary>
        private void SelectUpperMarkColorCommandHandler()
        {
            (TopColor, TopColorRGB) = ColorProvider.GetColor(TopColor, TopColorRGB);
        }

        /// <summary>
        /// Average maps to the middle mark's colour pair.
        /// </summary>
        private void SelectAverageMarkColorCommandHandler()
        {
            (MiddleColor, MiddleColorRGB) = ColorProvider.GetColor(MiddleColor, MiddleColorRGB);
        }

        /// <summary>
        /// Lower maps to the bottom mark's colour pair.
        /// </summary>
        private void SelectLowerMarkColorCommandHandler()
        {
            (BottomColor, BottomColorRGB) = ColorProvider.GetColor(BottomColor, BottomColorRGB);
        }
    }
}
