/*
 * Edits a DimensionProfile through bindable properties. Init copies the profile into text, flag,
 * index and preview-color fields and keeps it as the baseline; IsDirty compares the edits against
 * that baseline, and GetModel builds a new profile from them. Tolerances stay as text so
 * validation can report empty, unparsable or wrong-sign input before GetModel converts them. The
 * design and actual text sections read as null while hidden, and GetModel then keeps the baseline
 * values for those sections. The nested layer editor shares errors, validation and change
 * notifications with this view model.
 */
using System;
using NORSAVAN.Common.Extensions;
using NORSAVAN.Common.Media;
using NORSAVAN.Library.CadUtils;
using NORSAVAN.Library.ViewModels.Common;
using NORSAVAN.Model;
using NORSAVAN.Presentation.Commands;
using System.Linq;
using System.Windows.Input;

namespace NORSAVAN.Library.ViewModels.Dimension
{
    public class DimensionContentViewModel : ContentViewModelBase<DimensionProfile>
    {
        /// <summary>
        /// Set only by Init. While it is null IsDirty is false, and GetModel reads hidden-section
        /// values from it.
        /// </summary>
        private DimensionProfile _profile;
        private string _dimensionToleranceFrom;
        private string _dimensionToleranceTo;
        /// <summary>
        /// Each color is kept as an index plus an RGB preview; the select handlers update both
        /// together.
        /// </summary>
        private int _outOfDimensionColor;
        private RGBColor _outOfDimensionColorRgb;
        private bool _onePointCorners;
        private bool _showDesignDimension;
        private bool _showActualDimension;
        private int _dimensionOrder;
        private string _designDimensionPrefix;
        private string _designDimensionPostfix;
        private int _designDimensionColor;
        private RGBColor _designDimensionColorRgb;
        private string _actualDimensionPrefix;
        private string _actualDimensionPostfix;
        private int _actualDimensionColor;
        private RGBColor _actualDimensionColorRgb;
        private string _textStyle;

        public DimensionContentViewModel(LayerViewModel layer)
        {
            // The style names are read once here, so styles added later are not listed, and Init
            // treats a profile style missing from this list as unknown.
            DimensionStyles = StyleManager.GetDimStyles().Keys.ToArray();
            Layer = layer;
            // Forwards layer edits as a change of this content.
            Layer.Changed += (s, e) => RaiseChanged();
            SelectOutOfDimensionColorCommand = new RelayCommand(_ => SelectOutOfDimensionColorCommandHandler());
            SelectDesignDimensionColorCommand = new RelayCommand(_ => SelectDesignDimensionColorCommandHandler());
            SelectActualDimensionColorCommand = new RelayCommand(_ => SelectActualDimensionColorCommandHandler());
            // Toggles between 0 and 1; any value other than 0 becomes 0, e.g. 2 gives 0.
            ChangeOrderCommand = new RelayCommand(_ => DimensionOrder = DimensionOrder == 0 ? 1 : 0);
            // Rules run as empty, then not a number, then wrong sign. The sign rule parses again
            // and fires only for a number above zero, e.g. "0" passes and "0.1" fails.
            AddValidationFor(() => DimensionToleranceFrom)
                .When(() => DimensionToleranceFrom.IsNullOrWhiteSpace(),
                    () => "Значение не может быть пустым")
                .When(() => !DimensionToleranceFrom.TryToDouble(out _),
                    () => "Невозможно привести к числу")
                .When(() => DimensionToleranceFrom.TryToDouble(out var value) && value > 0,
                    () => "Значение должно быть меньше или равно 0");
            // Mirror of the From rules: the To tolerance must be zero or more, so "-0.1" fails.
            AddValidationFor(() => DimensionToleranceTo)
                .When(() => DimensionToleranceTo.IsNullOrWhiteSpace(),
                    () => "Значение не может быть пустым")
                .When(() => !DimensionToleranceTo.TryToDouble(out _),
                    () => "Невозможно привести к числу")
                .When(() => DimensionToleranceTo.TryToDouble(out var value) && value < 0,
                    () => "Значение должно быть больше или равно 0");
            // Applies only while the design section is shown, and the getter already returns null
            // when it is hidden. For example, "abcde" fails with 5 characters and "abcd" passes.
            AddValidationFor(() => DesignDimensionPrefix)
                .When(() => ShowDesignDimension && !DesignDimensionPrefix.IsNullOrEmpty() && DesignDimensionPrefix?.Length > 4,
                    () => "Длина строки не должна превышать 4 символа");
            AddValidationFor(() => DesignDimensionPostfix)
                .When(() => ShowDesignDimension && !DesignDimensionPostfix.IsNullOrEmpty() && DesignDimensionPostfix?.Length > 4,
                    () => "Длина строки не должна превышать 4 символа");
            // Same four-character limit for the actual section, checked only while it is shown.
            AddValidationFor(() => ActualDimensionPrefix)
                .When(() => ShowActualDimension && !ActualDimensionPrefix.IsNullOrEmpty() && ActualDimensionPrefix?.Length > 4,
                    () => "Длина строки не должна превышать 4 символа");
            AddValidationFor(() => ActualDimensionPostfix)
                .When(() => ShowActualDimension && !ActualDimensionPostfix.IsNullOrEmpty() && ActualDimensionPostfix?.Length > 4,
                    () => "Длина строки не должна превышать 4 символа");
        }

        public string[] DimensionStyles { get; }

        public LayerViewModel Layer { get; set; }

        public ICommand SelectOutOfDimensionColorCommand { get; set; }

        public ICommand SelectDesignDimensionColorCommand { get; set; }

        public ICommand SelectActualDimensionColorCommand { get; set; }

        public ICommand ChangeOrderCommand { get; set; }

        public string DimensionToleranceFrom
        {
            get => _dimensionToleranceFrom;
            set => SetProperty(ref _dimensionToleranceFrom, value);
        }

        public string DimensionToleranceTo
        {
            get => _dimensionToleranceTo;
            set => SetProperty(ref _dimensionToleranceTo, value);
        }

        public int OutOfDimensionColor
        {
            get => _outOfDimensionColor;
            set => SetProperty(ref _outOfDimensionColor, value);
        }

        public RGBColor OutOfDimensionColorRGB
        {
            get => _outOfDimensionColorRgb;
            set => SetProperty(ref _outOfDimensionColorRgb, value);
        }

        public bool OnePointCorners
        {
            get => _onePointCorners;
            set => SetProperty(ref _onePointCorners, value);
        }

        public bool ShowDesignDimension
        {
            get => _showDesignDimension;
            set
            {
                // The prefix and postfix getters depend on this flag, so their change is raised
                // too. Bound views then re-read them as hidden (null) or restored.
                if (SetProperty(ref _showDesignDimension, value))
                {
                    OnPropertyChanged(() => DesignDimensionPrefix);
                    OnPropertyChanged(() => DesignDimensionPostfix);
                }
            }
        }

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

        public int DimensionOrder
        {
            get => _dimensionOrder;
            set => SetProperty(ref _dimensionOrder, value);
        }

        public string DesignDimensionPrefix
        {
            // Hiding keeps the backing value, so showing the section again brings the old text
            // back.
            get => !ShowDesignDimension ? null : _designDimensionPrefix;
            set => SetProperty(ref _designDimensionPrefix, value);
        }

        public string DesignDimensionPostfix
        {
            get => !ShowDesignDimension ? null : _designDimensionPostfix;
            set => SetProperty(ref _designDimensionPostfix, value);
        }

        public int DesignDimensionColor
        {
            get => _designDimensionColor;
            set => SetProperty(ref _designDimensionColor, value);
        }

        public RGBColor DesignDimensionColorRGB
        {
            get => _designDimensionColorRgb;
            set => SetProperty(ref _designDimensionColorRgb, value);
        }

        public string ActualDimensionPrefix
        {
            get => !ShowActualDimension ? null : _actualDimensionPrefix;
            set => SetProperty(ref _actualDimensionPrefix, value);
        }

        public string ActualDimensionPostfix
        {
            get => !ShowActualDimension ? null : _actualDimensionPostfix;
            set => SetProperty(ref _actualDimensionPostfix, value);
        }

        public int ActualDimensionColor
        {
            get => _actualDimensionColor;
            set => SetProperty(ref _actualDimensionColor, value);
        }

        public RGBColor ActualDimensionColorRGB
        {
            get => _actualDimensionColorRgb;
            set => SetProperty(ref _actualDimensionColorRgb, value);
        }

        public string TextStyle
        {
            get => _textStyle;
            set => SetProperty(ref _textStyle, value);
        }

        /// <summary>
        /// Errors in the layer editor also count as errors of this content.
        /// </summary>
        public override bool HasErrors => base.HasErrors || Layer.HasErrors;

        /// <summary>
        /// Tolerances are compared as text against the formatted profile values, so any textual
        /// difference counts as a change. Prefixes and postfixes count only while their section is
        /// shown. Colors are compared by index, not by RGB preview.
        /// </summary>
        public override bool IsDirty =>
            _profile != null &&
            (DimensionToleranceFrom != _profile.DimensionToleranceFrom.ToGBString() ||
             DimensionToleranceTo != _profile.DimensionToleranceTo.ToGBString() ||
             OutOfDimensionColor != _profile.OutOfDimensionColor ||
             OnePointCorners != _profile.OnePointCorners.ToBool() ||
             ShowDesignDimension != _profile.ShowDesignDimension.ToBool() ||
             ShowActualDimension != _profile.ShowActualDimension.ToBool() ||
             DimensionOrder != _profile.DimensionOrder ||
             (ShowDesignDimension && DesignDimensionPrefix != _profile.DesignDimensionPrefix) ||
             (ShowDesignDimension && DesignDimensionPostfix != _profile.DesignDimensionPostfix) ||
             DesignDimensionColor != _profile.DesignDimensionColor ||
             (ShowActualDimension && ActualDimensionPrefix != _profile.ActualDimensionPrefix) ||
             (ShowActualDimension && ActualDimensionPostfix != _profile.ActualDimensionPostfix) ||
             ActualDimensionColor != _profile.ActualDimensionColor ||
             TextStyle != _profile.TextStyle ||
             Layer.GetModel() != _profile.Layer);

        public override void Init(DimensionProfile profile)
        {
            // The baseline is stored before the setters below raise change notifications.
            _profile = profile;
            DimensionToleranceFrom = profile.DimensionToleranceFrom.ToGBString();
            DimensionToleranceTo = profile.DimensionToleranceTo.ToGBString();
            OutOfDimensionColor = profile.OutOfDimensionColor;
            OutOfDimensionColorRGB = ColorProvider.GetIndexedPreview(OutOfDimensionColor,
                profile.OutOfDimensionColorRGB);
            OnePointCorners = profile.OnePointCorners.ToBool();
            ShowDesignDimension = profile.ShowDesignDimension.ToBool();
            ShowActualDimension = profile.ShowActualDimension.ToBool();
            DimensionOrder = profile.DimensionOrder;
            // Prefixes and postfixes are stored even while their section is hidden, so showing it
            // later reveals the profile's text.
            DesignDimensionPrefix = profile.DesignDimensionPrefix;
            DesignDimensionPostfix = profile.DesignDimensionPostfix;
            DesignDimensionColor = profile.DesignDimensionColor;
            DesignDimensionColorRGB = ColorProvider.GetIndexedPreview(DesignDimensionColor,
                profile.DesignDimensionColorRGB);
            ActualDimensionPrefix = profile.ActualDimensionPrefix;
            ActualDimensionPostfix = profile.ActualDimensionPostfix;
            ActualDimensionColor = profile.ActualDimensionColor;
            ActualDimensionColorRGB = ColorProvider.GetIndexedPreview(ActualDimensionColor,
                profile.ActualDimensionColorRGB);
            // A style name not in DimensionStyles, including null, is replaced by the current
            // dimension style. IsDirty then reports a change against the profile.
            TextStyle = DimensionStyles.Contains(profile.TextStyle)
                ? profile.TextStyle
                : StyleManager.GetCurrentDimStyle();
            Layer.Init(profile.Layer);
            OnPropertyChanged();
        }

        public override DimensionProfile GetModel()
        {
            return new DimensionProfile
            {
                DimensionToleranceFrom = DimensionToleranceFrom.ToDouble(),
                DimensionToleranceTo = DimensionToleranceTo.ToDouble(),
                OutOfDimensionColor = OutOfDimensionColor,
                OutOfDimensionColorRGB = OutOfDimensionColorRGB,
                OnePointCorners = Convert.ToInt32(OnePointCorners),
                ShowDesignDimension = Convert.ToInt32(ShowDesignDimension),
                ShowActualDimension = Convert.ToInt32(ShowActualDimension),
                DimensionOrder = DimensionOrder,
                DesignDimensionPrefix = ShowDesignDimension ? DesignDimensionPrefix : _profile.DesignDimensionPrefix,
                DesignDimensionPostfix = ShowDesignDimension
                    ? DesignDimensionPostfix
                    : _profile.DesignDimensionPostfix,
                DesignDimensionColor = ShowDesignDimension ? DesignDimensionColor : _profile.DesignDimensionColor,
                DesignDimensionColorRGB = ShowDesignDimension
                    ? DesignDimensionColorRGB
                    : _profile.DesignDimensionColorRGB,
                ActualDimensionPrefix = ShowActualDimension ? ActualDimensionPrefix : _profile.ActualDimensionPrefix,
                ActualDimensionPostfix = ShowActualDimension
                    ? ActualDimensionPostfix
                    : _profile.ActualDimensionPostfix,
                ActualDimensionColor = ShowActualDimension ? ActualDimensionColor : _profile.ActualDimensionColor,
                ActualDimensionColorRGB = ShowActualDimension
                    ? ActualDimensionColorRGB
                    : _profile.ActualDimensionColorRGB,
                TextStyle = TextStyle,
                Layer = Layer.GetModel()
            };
        }

        /// <summary>
        /// The layer model is a name string, the same value IsDirty compares with the profile's
        /// layer.
        /// </summary>
        public override string GetLayerName()
        {
            return Layer.GetModel();
        }

        /// <summary>
        /// Runs this view model's rules, then the layer editor's, so both report errors.
        /// </summary>
        public override void Validate()
        {
            base.Validate();
            Layer.Validate();
        }

        /// <summary>
        /// ColorProvider.GetColor receives the current index and preview and returns the pair to
        /// store. Both are assigned so index and preview stay in step.
        /// </summary>
        private void SelectOutOfDimensionColorCommandHandler()
        {
            var (color, rgbColor) = ColorProvider.GetColor(OutOfDimensionColor, OutOfDimensionColorRGB);
            OutOfDimensionColor = color;
            OutOfDimensionColorRGB = rgbColor;
        }

        /// <summary>
        /// Same pattern for the design color. It can change while the section is hidden, but
        /// GetModel then keeps the profile's color and preview.
        /// </summary>
        private void SelectDesignDimensionColorCommandHandler()
        {
            var (color, rgbColor) = ColorProvider.GetColor(DesignDimensionColor, DesignDimensionColorRGB);
            DesignDimensionColor = color;
            DesignDimensionColorRGB = rgbColor;
        }

        /// <summary>
        /// Same pattern for the actual color, with the same hidden-section rule in GetModel.
        /// </summary>
        private void SelectActualDimensionColorCommandHandler()
        {
            var (color, rgbColor) = ColorProvider.GetColor(ActualDimensionColor, ActualDimensionColorRGB);
            ActualDimensionColor = color;
            ActualDimensionColorRGB = rgbColor;
        }
    }
}
