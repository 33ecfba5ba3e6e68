/*
 * Edits a curve dimension profile: two tolerance bounds, colours for out-of-tolerance, design and
 * actual labels, optional prefixes and postfixes, label order, text style and layer. Init copies a
 * stored profile into string and boolean properties and keeps it as the baseline; IsDirty compares
 * the current values with that baseline, and GetModel builds a new profile from them. Changes and
 * errors of the nested LayerViewModel are folded into this view model's Changed event, HasErrors
 * and Validate. Init must run before GetModel, which reads the baseline for hidden sections.
 */
using NORSAVAN.Common.Extensions;
using NORSAVAN.Common.Media;
using NORSAVAN.Library.CadUtils;
using NORSAVAN.Library.ViewModels.Common;
using NORSAVAN.Model;
using NORSAVAN.Presentation.Commands;
using System;
using System.Linq;
using System.Windows.Input;

namespace NORSAVAN.Library.ViewModels.CurveDimension
{
    public class CurveDimensionContentViewModel : ContentViewModelBase<CurveDimensionProfile>
    {
        public CurveDimensionContentViewModel(LayerViewModel layer)
        {
            // Re-raising the layer's Changed keeps the window's dirty and error flags current when
            // only the layer choice changes.
            Layer = layer; Layer.Changed += (s, e) => RaiseChanged();


            // Each colour command takes both the colour index and its RGB preview from one
            // ColorProvider call and stores them together.
            SelectOutOfDimensionColorCommand = new RelayCommand(_ =>
            {
                var (color, rgb) = ColorProvider.GetColor(OutOfDimensionColor, OutOfDimensionColorRGB);
                OutOfDimensionColor = color;
                OutOfDimensionColorRGB = rgb;
            });

            SelectDesignDimensionColorCommand = new RelayCommand(_ =>
            {
                var (color, rgb) = ColorProvider.GetColor(DesignDimensionColor, DesignDimensionColorRGB);
                DesignDimensionColor = color;
                DesignDimensionColorRGB = rgb;
            });

            SelectActualDimensionColorCommand = new RelayCommand(_ =>
            {
                var (color, rgb) = ColorProvider.GetColor(ActualDimensionColor, ActualDimensionColorRGB);
                ActualDimensionColor = color;
                ActualDimensionColorRGB = rgb;
            });

            // Toggles between label orders 0 and 1; any other stored value becomes 0 on the first
            // toggle.
            ChangeOrderCommand = new RelayCommand(_ =>
            {
                DimensionOrder = DimensionOrder == 0 ? 1 : 0;
            });

            // The tolerances are held as text so unparsable input can be reported; the lower bound
            // must parse and be at most 0, so a value parsing to 0.2 fails.
            AddValidationFor(() => DimensionToleranceFrom)
                .When(() => DimensionToleranceFrom.IsNullOrWhiteSpace(), () => "Значение не может быть пустым")
                .When(() => !DimensionToleranceFrom.TryToDouble(out var _), () => "Невозможно привести к числу")
                .When(() => DimensionToleranceFrom.TryToDouble(out var x) && x > 0, () => "Значение должно быть меньше или равно 0");

            // The upper bound mirrors it: it must parse and be at least 0, so a range from 0 to 0
            // is accepted.
            AddValidationFor(() => DimensionToleranceTo)
                .When(() => DimensionToleranceTo.IsNullOrWhiteSpace(), () => "Значение не может быть пустым")
                .When(() => !DimensionToleranceTo.TryToDouble(out var _), () => "Невозможно привести к числу")
                .When(() => DimensionToleranceTo.TryToDouble(out var x) && x < 0, () => "Значение должно быть больше или равно 0");

            // Length limits on prefixes and postfixes apply only while their section is shown,
            // e.g. "ABCDE" is rejected only with ShowDesignDimension on.
            AddValidationFor(() => DesignDimensionPrefix)
                .When(() => ShowDesignDimension && !DesignDimensionPrefix.IsNullOrEmpty() && DesignDimensionPrefix?.Length > 4, () => "Длина строки не должна превышать 4 символа");

            AddValidationFor(() => DesignDimensionPostfix)
                .When(() => ShowDesignDimension && !DesignDimensionPostfix.IsNullOrEmpty() && DesignDimensionPostfix?.Length > 4, () => "Длина строки не должна превышать 4 символа");

            AddValidationFor(() => ActualDimensionPrefix)
                .When(() => ShowActualDimension && !ActualDimensionPrefix.IsNullOrEmpty() && ActualDimensionPrefix?.Length > 4, () => "Длина строки не должна превышать 4 символа");

            AddValidationFor(() => ActualDimensionPostfix)
                .When(() => ShowActualDimension && !ActualDimensionPostfix.IsNullOrEmpty() && ActualDimensionPostfix?.Length > 4, () => "Длина строки не должна превышать 4 символа");
        }

        public LayerViewModel Layer { get; set; }
        public ICommand SelectOutOfDimensionColorCommand { get; set; }
        public ICommand SelectDesignDimensionColorCommand { get; set; }
        public ICommand SelectActualDimensionColorCommand { get; set; }
        public ICommand ChangeOrderCommand { get; set; }

        private string _dimensionToleranceFrom;
        public string DimensionToleranceFrom { get => _dimensionToleranceFrom; set => SetProperty(ref _dimensionToleranceFrom, value); }
        private string _dimensionToleranceTo;
        public string DimensionToleranceTo { get => _dimensionToleranceTo; set => SetProperty(ref _dimensionToleranceTo, value); }
        private int _outOfDimensionColor;
        public int OutOfDimensionColor { get => _outOfDimensionColor; set => SetProperty(ref _outOfDimensionColor, value); }
        private RGBColor _outOfDimensionColorRgb;
        public RGBColor OutOfDimensionColorRGB { get => _outOfDimensionColorRgb; set => SetProperty(ref _outOfDimensionColorRgb, value); }
        private bool _showDesignDimension;
        public bool ShowDesignDimension
        {
            get => _showDesignDimension;
            set
            {
                // Toggling visibility makes the prefix and postfix getters start or stop returning
                // null, so their bindings and validation are refreshed.
                if (SetProperty(ref _showDesignDimension, value))
                {
                    OnPropertyChanged(() => DesignDimensionPrefix);
                    OnPropertyChanged(() => DesignDimensionPostfix);
                }
            }
        }
        private bool _showActualDimension;
        public bool ShowActualDimension
        {
            get => _showActualDimension;
            set
            {
                if (SetProperty(ref _showActualDimension, value))
                {
                    OnPropertyChanged(() => ActualDimensionPrefix);
                    OnPropertyChanged(() => ActualDimensionPostfix);
                }
            }
        }
        private int _dimensionOrder;
        public int DimensionOrder { get => _dimensionOrder; set => SetProperty(ref _dimensionOrder, value); }
        private string _designDimensionPrefix;
        /// <summary>
        /// A hidden section reads as null but keeps its backing value, so turning it back on shows
        /// what was last typed.
        /// </summary>
        public string DesignDimensionPrefix { get => !ShowDesignDimension ? default : _designDimensionPrefix; set => SetProperty(ref _designDimensionPrefix, value); }
        private string _designDimensionPostfix;
        public string DesignDimensionPostfix { get => !ShowDesignDimension ? default : _designDimensionPostfix; set => SetProperty(ref _designDimensionPostfix, value); }
        private int _designDimensionColor;
        public int DesignDimensionColor { get => _designDimensionColor; set => SetProperty(ref _designDimensionColor, value); }
        private RGBColor _designDimensionColorRgb;
        public RGBColor DesignDimensionColorRGB { get => _designDimensionColorRgb; set => SetProperty(ref _designDimensionColorRgb, value); }
        private string _actualDimensionPrefix;
        public string ActualDimensionPrefix { get => !ShowActualDimension ? default : _actualDimensionPrefix; set => SetProperty(ref _actualDimensionPrefix, value); }
        private string _actualDimensionPostfix;
        public string ActualDimensionPostfix { get => !ShowActualDimension ? default : _actualDimensionPostfix; set => SetProperty(ref _actualDimensionPostfix, value); }
        private int _actualDimensionColor;
        public int ActualDimensionColor { get => _actualDimensionColor; set => SetProperty(ref _actualDimensionColor, value); }
        private RGBColor _actualDimensionColorRgb;
        public RGBColor ActualDimensionColorRGB { get => _actualDimensionColorRgb; set => SetProperty(ref _actualDimensionColorRgb, value); }
        private string _textStyle;
        public string TextStyle { get => _textStyle; set => SetProperty(ref _textStyle, value); }
        /// <summary>
        /// Layer errors count as content errors, which the window in turn counts as its own.
        /// </summary>
        public override bool HasErrors => base.HasErrors || Layer.HasErrors;

        private CurveDimensionProfile _profile;
        /// <summary>
        /// False before Init. Tolerances are compared as text formatted the same way Init writes
        /// them, so an equal number typed differently counts as changed. Prefix and postfix
        /// differences count only while their section is shown, because hidden getters return null.
        /// </summary>
        public override bool IsDirty => _profile != null && (
                DimensionToleranceFrom != _profile.DimensionToleranceFrom.ToGBString()
                || DimensionToleranceTo != _profile.DimensionToleranceTo.ToGBString()
                || OutOfDimensionColor != _profile.OutOfDimensionColor
                || ShowDesignDimension != _profile.ShowDesignDimension.ToBool()
                || ShowActualDimension != _profile.ShowActualDimension.ToBool()
                || DimensionOrder != _profile.DimensionOrder
                || (ShowDesignDimension && DesignDimensionPrefix != _profile.DesignDimensionPrefix)
                || (ShowDesignDimension && DesignDimensionPostfix != _profile.DesignDimensionPostfix)
                || DesignDimensionColor != _profile.DesignDimensionColor
                || (ShowActualDimension && ActualDimensionPrefix != _profile.ActualDimensionPrefix)
                || (ShowActualDimension && ActualDimensionPostfix != _profile.ActualDimensionPostfix)
                || ActualDimensionColor != _profile.ActualDimensionColor
                || TextStyle != _profile.TextStyle
                || Layer.GetModel() != _profile.Layer);

        /// <summary>
        /// Stores the baseline first, since IsDirty and GetModel read it. The setters store
        /// prefixes and postfixes even for hidden sections, and the text style falls back to the
        /// current MText style when the stored one is not among LabelTypes.
        /// </summary>
        public override void Init(CurveDimensionProfile profile)
        {
            _profile = profile;

            DimensionToleranceFrom = profile.DimensionToleranceFrom.ToGBString();
            DimensionToleranceTo = profile.DimensionToleranceTo.ToGBString();
            OutOfDimensionColor = profile.OutOfDimensionColor;
            // The preview is derived from the colour index together with the stored RGB value
            // instead of being taken as stored.
            OutOfDimensionColorRGB = ColorProvider.GetIndexedPreview(OutOfDimensionColor, profile.OutOfDimensionColorRGB);
            ShowDesignDimension = profile.ShowDesignDimension.ToBool();
            ShowActualDimension = profile.ShowActualDimension.ToBool();
            DimensionOrder = profile.DimensionOrder;
            DesignDimensionPrefix = profile.DesignDimensionPrefix;
            DesignDimensionPostfix = profile.DesignDimensionPostfix;
            DesignDimensionColor = profile.DesignDimensionColor;
            DesignDimensionColorRGB = ColorProvider.GetIndexedPreview(DesignDimensionColor , profile.DesignDimensionColorRGB);
            ActualDimensionPrefix = profile.ActualDimensionPrefix;
            ActualDimensionPostfix = profile.ActualDimensionPostfix;
            ActualDimensionColor = profile.ActualDimensionColor;
            ActualDimensionColorRGB = ColorProvider.GetIndexedPreview(ActualDimensionColor, profile.ActualDimensionColorRGB);
            TextStyle = LabelTypes.ToList().Contains(profile.TextStyle) ? profile.TextStyle : StyleManager.GetCurrentMTextStyle();
            Layer.Init(profile.Layer);

            OnPropertyChanged();
        }

        public override CurveDimensionProfile GetModel() => new()
        {
            DimensionToleranceFrom = DimensionToleranceFrom.ToDouble(),
            DimensionToleranceTo = DimensionToleranceTo.ToDouble(),
            OutOfDimensionColor = OutOfDimensionColor,
            OutOfDimensionColorRGB = OutOfDimensionColorRGB,
            ShowDesignDimension = Convert.ToInt32(ShowDesignDimension),
            ShowActualDimension = Convert.ToInt32(ShowActualDimension),
            DimensionOrder = DimensionOrder,
            DesignDimensionPrefix = ShowDesignDimension ? DesignDimensionPrefix : _profile.DesignDimensionPrefix,
            DesignDimensionPostfix = ShowDesignDimension ? DesignDimensionPostfix : _profile.DesignDimensionPostfix,
            DesignDimensionColor = ShowDesignDimension ? DesignDimensionColor : _profile.DesignDimensionColor,
            DesignDimensionColorRGB = ShowDesignDimension ? DesignDimensionColorRGB : _profile.DesignDimensionColorRGB,
            ActualDimensionPrefix = ShowActualDimension ? ActualDimensionPrefix : _profile.ActualDimensionPrefix,
            ActualDimensionPostfix = ShowActualDimension ? ActualDimensionPostfix : _profile.ActualDimensionPostfix,
            ActualDimensionColor = ShowActualDimension ? ActualDimensionColor : _profile.ActualDimensionColor,
            ActualDimensionColorRGB = ShowActualDimension ? ActualDimensionColorRGB : _profile.ActualDimensionColorRGB,
            TextStyle = TextStyle,
            Layer = Layer.GetModel()
        };

        /// <summary>
        /// Gives the same layer name that GetModel stores, without the fallback of
        /// GetRetainedModel.
        /// </summary>
        public override string GetLayerName() => Layer.GetModel();

        /// <summary>
        /// The layer is validated as well, so its errors surface and feed HasErrors.
        /// </summary>
        public override void Validate()
        {
            base.Validate();
            Layer.Validate();
        }
    }
}
