/*
 * Lets the user either pick an existing drawing layer or type the name of a new one, and reports
 * the chosen name as the model. IsEditMode switches between the two: off returns Layer, on returns
 * Name, and the Name rules apply only in edit mode. Any property change is re-raised as Changed,
 * which content view models pass on to their own listeners. Call Init with a stored layer name
 * before reading GetModel or GetRetainedModel.
 */
using NORSAVAN.Common;
using NORSAVAN.Common.Extensions;
using NORSAVAN.Library.CadUtils;
using NORSAVAN.Presentation.Commands;
using NORSAVAN.Presentation.ViewModels.Validation;
using System;
using System.Linq;
using System.Windows.Input;

namespace NORSAVAN.Library.ViewModels.Common
{
    public class LayerViewModel : ValidationSupportableViewModel
    {
        public LayerViewModel()
        {
            KnowsLayers = LayerManager.GetLayers().Keys
                .ToArray() ?? ["0"];

            PropertyChanged += (s, e) => ActionsHelper.Raise(Changed, this);

            // Sets the backing field directly, so unlike the IsEditMode setter this raises a
            // notification for IsEditMode alone and not for Name.
            EditLayerCommand = new RelayCommand(_ =>
            {
                _isEditMode = true;
                OnPropertyChanged(() => IsEditMode);
            });
            CancelEditLayerCommand = new RelayCommand(_ =>
            {
                IsEditMode = false;
            });

            // Every rule requires edit mode, so a picked existing layer is never flagged; the last
            // rule rejects a typed name equal to a known layer, using case-sensitive string
            // comparison.
            AddValidationFor(() => Name)
                .When(() => IsEditMode && Name.IsNullOrWhiteSpace(), () => "Значение не может быть пустым")
                .When(() => IsEditMode && Name.ContainsInvalidCadChars(), () => "Название слоя содержит недопустимые символы")
                .When(() => IsEditMode && KnowsLayers.Contains(Name), () => "Такой слой уже существует");
        }

        public event EventHandler Changed;

        public string[] KnowsLayers { get; }
        public ICommand EditLayerCommand { get; set; }
        public ICommand CancelEditLayerCommand { get; set; }
        private string _title;
        public string Title { get => _title; set => SetProperty(ref _title, value); }
        private string _layer;
        public string Layer { get => _layer; set => SetProperty(ref _layer, value); }
        private string _name;
        public string Name { get => _name; set => SetProperty(ref _name, value); }
        private bool _isEditMode;
        /// <summary>
        /// Raising Name after a real change makes its validation re-run, because each Name rule
        /// depends on IsEditMode.
        /// </summary>
        public bool IsEditMode { get => _isEditMode; set { if (SetProperty(ref _isEditMode, value)) OnPropertyChanged(() => Name); } }
        private bool _isVisible;
        public bool IsVisible { get => _isVisible; set => SetProperty(ref _isVisible, value); }
        private bool _isTitleVisible;
        public bool IsTitleVisible { get => _isTitleVisible; set => SetProperty(ref _isTitleVisible, value); }

        /// <summary>
        /// A null name selects the current layer, and a known name selects that layer. An unknown
        /// name keeps the current layer as the pick but pre-fills it as a new name in edit mode,
        /// e.g. Init("Roads") with no such layer gives Name "Roads" and IsEditMode true.
        /// </summary>
        public void Init(string layer)
        {
            if (layer != null)
            {
                if (KnowsLayers.Contains(layer))
                {
                    Layer = layer;
                    Name = null;
                    IsEditMode = false;
                }
                else
                {
                    Layer = LayerManager.GetCurrentLayer();
                    Name = layer;
                    IsEditMode = true;
                }
            }
            else
            {
                Layer = LayerManager.GetCurrentLayer();
                Name = null;
                IsEditMode = false;
            }
        }

        public string GetModel()
        {
            if (IsEditMode) return Name;
            else return Layer;
        }

        /// <summary>
        /// Returns the chosen name only if validation passes; otherwise it falls back to previous
        /// when that is non-blank and free of invalid CAD characters, and otherwise to the current
        /// layer.
        /// </summary>
        public string GetRetainedModel(string previous)
        {
            Validate();

            if (!HasErrors) return GetModel();
            if (!previous.IsNullOrWhiteSpace() && !previous.ContainsInvalidCadChars()) return previous;
            return LayerManager.GetCurrentLayer();
        }
    }
}
