/*
 * Backs the settings screen for an altitude profile. Init copies a saved AltitudeProfile into
 * editable text, flag and enum properties, the screen edits them under the validation rules set up
 * in the constructor, and GetModel builds a new profile from them. The profile kept from Init is
 * the reference for IsDirty and the source of every value GetModel does not take from the screen,
 * so Init has to run before either. The three marks (Design, Actual, Deviation) share one ordering
 * index, MarksOrder, which drives their row positions, MoveMark, the swap commands and the
 * visibility of the swap buttons. The nested LayerViewModel counts toward errors, validation and
 * the saved layer only when the actual object type is PointObjects.
 */
using NORSAVAN.Common.Extensions;
using NORSAVAN.Common.Media;
using NORSAVAN.Library.CadUtils;
using NORSAVAN.Library.CadUtils.Placement;
using NORSAVAN.Library.ViewModels.Common;
using NORSAVAN.Model;
using NORSAVAN.Model.Enums;
using NORSAVAN.Presentation.Commands;
using System;
using System.Linq;
using System.Windows.Input;

namespace NORSAVAN.Library.ViewModels.Altitude
{
	/// <summary>
	/// Edits one AltitudeProfile and overrides the base type's Init, GetModel, IsDirty, HasErrors,
	/// Validate and GetLayerName for it.
	/// </summary>
	public class AltitudeContentViewModel : ContentViewModelBase<AltitudeProfile>
	{
		/// <summary>
		/// Profile passed to Init. It stays null until then, which IsDirty treats as unchanged,
		/// while GetModel and GetLayerName read it in their fallback branches and so need Init to
		/// have run.
		/// </summary>
		private AltitudeProfile _profile;
		/// <summary>
		/// Set while the sample picker is open; the pick command's CanExecute checks it, so a
		/// second pick cannot start during the first.
		/// </summary>
		private bool _isPickingPlacementSamples;

		public AltitudeContentViewModel(LayerViewModel layer)
		{
			Layer = layer;
			// Any change in the layer editor is passed on as this view model's own change
			// notification.
			Layer.Changed += (s, e) => RaiseChanged();
			SelectOutOfElevationColorCommand = new RelayCommand(_ => SelectOutOfElevationColorCommandHandler());
			SelectDesignMarkColorCommand = new RelayCommand(_ => SelectDesignMarkColorCommandHandler());
			SelectActualMarkColorCommand = new RelayCommand(_ => SelectActualMarkColorCommandHandler());
			SelectDeviationMarkColorCommand = new RelayCommand(_ => SelectDeviationMarkColorCommandHandler());
			// Picking needs an editable state, no pick already running, a provider that can pick,
			// and a visible Window as the command parameter, which is then handed to the provider.
			PickPlacementSamplesCommand = new RelayCommand(parameter => PickPlacementSamples((System.Windows.Window)parameter),
				parameter => CanEditPlacementSamples
					&& !_isPickingPlacementSamples
					&& PlacementSampleProvider.CanPick
					&& parameter is System.Windows.Window window
					&& window.IsVisible);
			// Clearing resets the text to the same "[]" the field starts with, going through the
			// setter so the sample flag and summary are re-announced; it is enabled only while at
			// least one sample is stored.
			ClearPlacementSamplesCommand = new RelayCommand(_ => PlacementIgnoredSamples = "[]",
				_ => CanEditPlacementSamples && HasPlacementSamples);
			// Both commands share one handler; the flag chooses between swapping the first two
			// marks and swapping the last two.
			ChangeOrderCommand = new RelayCommand(_ => ChangeMarkOrderCommandHandler(false));
			ChangeBottomOrderCommand = new RelayCommand(_ => ChangeMarkOrderCommandHandler(true));
			// Expects a two-item object array holding a mark name and an int insertion slot; any
			// other parameter shape is ignored without error, and MoveMark's boolean result is
			// dropped.
			MoveMarkCommand = new RelayCommand(parameter =>
			{
				if (parameter is object[] { Length: 2 } markArguments
					&& markArguments[0] is string mark
					&& markArguments[1] is int insertionSlot)
				{
					MoveMark(mark, insertionSlot);
				}
			});

			// Choosing an area as the design source is rejected when the host cannot provide civil
			// surfaces.
			AddValidationFor(() => DesignObjectType)
				.When(() => DesignMarkType == DesignMarkEnum.FromObject
					&& DesignObjectType == DesignObjectTypeEnum.Area
					&& !SupportsCivilSurfaces,
					() => "Поверхности доступны только в Civil 3D. Выберите другой объект.");
			// The lower tolerance must be non-empty, parse as a number and be at most zero, e.g.
			// "-0.05" passes and "0.05" fails; the upper tolerance below mirrors this and must be
			// at least zero.
			AddValidationFor(() => ElevationToleranceFrom)
				.When(() => ElevationToleranceFrom.IsNullOrWhiteSpace(), () => "Значение не может быть пустым")
				.When(() => !ElevationToleranceFrom.TryToDouble(out _), () => "Невозможно привести к числу")
				.When(() => ElevationToleranceFrom.TryToDouble(out var from) && from > 0, () => "Значение должно быть меньше или равно 0");
			AddValidationFor(() => ElevationToleranceTo)
				.When(() => ElevationToleranceTo.IsNullOrWhiteSpace(), () => "Значение не может быть пустым")
				.When(() => !ElevationToleranceTo.TryToDouble(out _), () => "Невозможно привести к числу")
				.When(() => ElevationToleranceTo.TryToDouble(out var to) && to < 0, () => "Значение должно быть больше или равно 0");
			// Typed design-mark text is checked only for FixedValue; the other design sources do
			// not use it.
			AddValidationFor(() => DesignMark)
				.When(() => DesignMarkType == DesignMarkEnum.FixedValue && DesignMark.IsNullOrWhiteSpace(), () => "Значение не может быть пустым")
				.When(() => DesignMarkType == DesignMarkEnum.FixedValue && !DesignMark.TryToDouble(out _), () => "Невозможно привести к числу");
			AddValidationFor(() => DesignMarkFactor)
				.When(() => ShowDesignMark && DesignMarkFactor.IsNullOrWhiteSpace(), () => "Значение не может быть пустым")
				.When(() => ShowDesignMark && !DesignMarkFactor.TryToDouble(out _), () => "Невозможно привести к числу")
				.When(() => ShowDesignMark && DesignMarkFactor.TryToDouble(out var factor) && factor <= 0, () => "Значение должно быть больше 0");
			AddValidationFor(() => ActualMarkFactor)
				.When(() => ShowActualMark && ActualMarkFactor.IsNullOrWhiteSpace(), () => "Значение не может быть пустым")
				.When(() => ShowActualMark && !ActualMarkFactor.TryToDouble(out _), () => "Невозможно привести к числу")
				.When(() => ShowActualMark && ActualMarkFactor.TryToDouble(out var factor) && factor <= 0, () => "Значение должно быть больше 0");
			AddValidationFor(() => DeviationMarkFactor)
				.When(() => ShowDeviationMark && DeviationMarkFactor.IsNullOrWhiteSpace(), () => "Значение не может быть пустым")
				.When(() => ShowDeviationMark && !DeviationMarkFactor.TryToDouble(out _), () => "Невозможно привести к числу")
				.When(() => ShowDeviationMark && DeviationMarkFactor.TryToDouble(out var factor) && factor <= 0, () => "Значение должно быть больше 0");
			// The text size is checked only for the PointObjects object type, the same condition that
			// decides whether GetModel takes it from the screen.
			AddValidationFor(() => TextSize)
				.When(() => ActualObjectType == ActualObjectTypeEnum.PointObjects && TextSize.IsNullOrWhiteSpace(), () => "Значение не может быть пустым")
				.When(() => ActualObjectType == ActualObjectTypeEnum.PointObjects && !TextSize.TryToDouble(out _), () => "Невозможно привести к числу")
				.When(() => ActualObjectType == ActualObjectTypeEnum.PointObjects && TextSize.TryToDouble(out var size) && size <= 0, () => "Значение должно быть больше 0");
		}

		/// <summary>
		/// Decimal places offered for each mark's precision selection.
		/// </summary>
		public int[] Precisions { get; } = new[] { 0, 1, 2, 3, 4 };

		public LayerViewModel Layer { get; }
		public ICommand SelectOutOfElevationColorCommand { get; set; }
		public ICommand SelectDesignMarkColorCommand { get; set; }
		public ICommand SelectActualMarkColorCommand { get; set; }
		public ICommand SelectDeviationMarkColorCommand { get; set; }
		public ICommand PickPlacementSamplesCommand { get; }
		public ICommand ClearPlacementSamplesCommand { get; }
		public ICommand ChangeOrderCommand { get; set; }
		public ICommand ChangeBottomOrderCommand { get; set; }
		public ICommand MoveMarkCommand { get; }

		private string _elevationToleranceFrom;
		public string ElevationToleranceFrom
		{
			get => _elevationToleranceFrom;
			set => SetProperty(ref _elevationToleranceFrom, value);
		}

		private string _elevationToleranceTo;
		public string ElevationToleranceTo
		{
			get => _elevationToleranceTo;
			set => SetProperty(ref _elevationToleranceTo, value);
		}

		private int _outOfElevationColor;
		public int OutOfElevationColor
		{
			get => _outOfElevationColor;
			set => SetProperty(ref _outOfElevationColor, value);
		}

		/// <summary>
		/// Each indexed color int sits beside an RGB preview; the color handlers and Init always
		/// set the pair together.
		/// </summary>
		private RGBColor _outOfElevationColorRGB;
		public RGBColor OutOfElevationColorRGB
		{
			get => _outOfElevationColorRGB;
			set => SetProperty(ref _outOfElevationColorRGB, value);
		}

		private DesignMarkEnum _designMarkType;
		public DesignMarkEnum DesignMarkType
		{
			get => _designMarkType;
			set
			{
				// Only on a real change are the design value, object and plane re-announced, since
				// which of them is used and validated depends on this type.
				if (SetProperty(ref _designMarkType, value))
				{
					OnPropertyChanged(() => DesignMark);
					OnPropertyChanged(() => DesignObjectType);
					OnPropertyChanged(() => PlaneType);
				}
			}
		}

		private string _designMark;
		public string DesignMark
		{
			get => _designMark;
			set => SetProperty(ref _designMark, value);
		}

		/// <summary>
		/// Read from the host capabilities on every access; in this class it feeds the area
		/// validation rule.
		/// </summary>
		public bool SupportsCivilSurfaces => CadHostCapabilities.CivilSurfaces;

		private DesignObjectTypeEnum _designObjectType;
		public DesignObjectTypeEnum DesignObjectType
		{
			get => _designObjectType;
			set => SetProperty(ref _designObjectType, value);
		}

		private PlaneTypeEnum _planeType;
		public PlaneTypeEnum PlaneType
		{
			get => _planeType;
			set => SetProperty(ref _planeType, value);
		}

		private ActualObjectTypeEnum _actualObjectType;
		public ActualObjectTypeEnum ActualObjectType
		{
			get => _actualObjectType;
			set
			{
				// Raising HasErrors here is needed because the layer's errors count only for the
				// PointObjects type.
				if (SetProperty(ref _actualObjectType, value))
				{
					// The text size rules depend on the object type, so that field is re-announced
					// too.
					OnPropertyChanged(() => TextSize);
					OnPropertyChanged(() => HasErrors);
				}
			}
		}

		private bool _showDesignMark;
		public bool ShowDesignMark
		{
			get => _showDesignMark;
			set
			{
				// The shown flag decides whether the mark's factor is validated and whether either
				// swap button is visible, so those are re-announced; the other two flags below do
				// the same.
				if (SetProperty(ref _showDesignMark, value))
				{
					OnPropertyChanged(() => ShowChangeOrderButton);
					OnPropertyChanged(() => DesignMarkFactor);
					OnPropertyChanged(() => ShowBottomChangeOrderButton);
				}
			}
		}

		private bool _showActualMark;
		public bool ShowActualMark
		{
			get => _showActualMark;
			set
			{
				if (SetProperty(ref _showActualMark, value))
				{
					OnPropertyChanged(() => ShowChangeOrderButton);
					OnPropertyChanged(() => ActualMarkFactor);
					OnPropertyChanged(() => ShowBottomChangeOrderButton);
				}
			}
		}

		private bool _showDeviationMark;
		public bool ShowDeviationMark
		{
			get => _showDeviationMark;
			set
			{
				if (SetProperty(ref _showDeviationMark, value))
				{
					OnPropertyChanged(() => DeviationMarkFactor);
					OnPropertyChanged(() => ShowChangeOrderButton);
					OnPropertyChanged(() => ShowBottomChangeOrderButton);
				}
			}
		}

		private int _marksOrder;
		public int MarksOrder
		{
			get => _marksOrder;
			set
			{
				// A new order moves all three marks, so all three row properties are re-announced.
				if (SetProperty(ref _marksOrder, value))
				{
					OnPropertyChanged(() => DesignMarkRow);
					OnPropertyChanged(() => ActualMarkRow);
					OnPropertyChanged(() => DeviationMarkRow);
				}
			}
		}

		/// <summary>
		/// Each mark takes every second grid row: position 0, 1 or 2 gives row 0, 2 or 4.
		/// </summary>
		public int DesignMarkRow => GetMarkPosition("Design") * 2;
		public int ActualMarkRow => GetMarkPosition("Actual") * 2;
		public int DeviationMarkRow => GetMarkPosition("Deviation") * 2;

		/// <summary>
		/// Returns the mark's zero-based place in the current order, or -1 for a name not in it. An
		/// out-of-range MarksOrder is read as order 0 rather than throwing.
		/// </summary>
		public int GetMarkPosition(string mark)
		{
			var order = MarkOrders[MarksOrder >= 0 && MarksOrder < MarkOrders.Length ? MarksOrder : 0];
			return Array.IndexOf(order, mark);
		}

		/// <summary>
		/// Slots 0 to 3 are the gaps before, between and after the three marks. A slot past the
		/// mark's own place is reduced by one, because removing the mark shifts the later ones up.
		/// A slot equal to the current place, or one past it, leaves the order unchanged and
		/// returns false. Example: in Design, Actual, Deviation, moving Design to slot 3 gives
		/// target 2 and the list Actual, Deviation, Design, which is row 3 of MarkOrders.
		/// </summary>
		public bool MoveMark(string mark, int insertionSlot)
		{
			var current = GetMarkPosition(mark);
			if (current < 0 || insertionSlot < 0 || insertionSlot > 3)
			{
				return false;
			}

			var target = insertionSlot > current ? insertionSlot - 1 : insertionSlot;
			if (target == current)
			{
				return false;
			}

			// Reads the same order GetMarkPosition used, including its fallback to order 0.
			var reordered = MarkOrders[MarksOrder >= 0 && MarksOrder < MarkOrders.Length ? MarksOrder : 0].ToList();
			reordered.RemoveAt(current);
			reordered.Insert(target, mark);
			// MarkOrders holds all six orderings of the three names, so the search always finds
			// the new list.
			MarksOrder = Array.FindIndex(MarkOrders, candidate => candidate.SequenceEqual(reordered));
			return true;
		}

		/// <summary>
		/// The row index is the value stored in MarksOrder. The same integer is also cast to
		/// MarkOrderEnum in the swap handler and the button checks, so reordering these rows
		/// changes what those switches see.
		/// </summary>
		private static readonly string[][] MarkOrders =
		{
			new[] { "Design", "Actual", "Deviation" },
			new[] { "Actual", "Design", "Deviation" },
			new[] { "Design", "Deviation", "Actual" },
			new[] { "Actual", "Deviation", "Design" },
			new[] { "Deviation", "Design", "Actual" },
			new[] { "Deviation", "Actual", "Design" }
		};

		private int _designMarkColor;
		public int DesignMarkColor
		{
			get => _designMarkColor;
			set => SetProperty(ref _designMarkColor, value);
		}

		private RGBColor _designMarkColorRGB;
		public RGBColor DesignMarkColorRGB
		{
			get => _designMarkColorRGB;
			set => SetProperty(ref _designMarkColorRGB, value);
		}

		private string _designMarkFactor;
		public string DesignMarkFactor
		{
			get => _designMarkFactor;
			set => SetProperty(ref _designMarkFactor, value);
		}

		private int _designMarkPrecision;
		public int DesignMarkPrecision
		{
			get => _designMarkPrecision;
			set => SetProperty(ref _designMarkPrecision, value);
		}

		private int _actualMarkColor;
		public int ActualMarkColor
		{
			get => _actualMarkColor;
			set => SetProperty(ref _actualMarkColor, value);
		}

		private RGBColor _actualMarkColorRGB;
		public RGBColor ActualMarkColorRGB
		{
			get => _actualMarkColorRGB;
			set => SetProperty(ref _actualMarkColorRGB, value);
		}

		private string _actualMarkFactor;
		public string ActualMarkFactor
		{
			get => _actualMarkFactor;
			set => SetProperty(ref _actualMarkFactor, value);
		}

		private int _actualMarkPrecision;
		public int ActualMarkPrecision
		{
			get => _actualMarkPrecision;
			set => SetProperty(ref _actualMarkPrecision, value);
		}

		private int _deviationMarkColor;
		public int DeviationMarkColor
		{
			get => _deviationMarkColor;
			set => SetProperty(ref _deviationMarkColor, value);
		}

		private RGBColor _deviationMarkColorRGB;
		public RGBColor DeviationMarkColorRGB
		{
			get => _deviationMarkColorRGB;
			set => SetProperty(ref _deviationMarkColorRGB, value);
		}

		private string _deviationMarkFactor;
		public string DeviationMarkFactor
		{
			get => _deviationMarkFactor;
			set => SetProperty(ref _deviationMarkFactor, value);
		}

		private int _deviationMarkPrecision;
		public int DeviationMarkPrecision
		{
			get => _deviationMarkPrecision;
			set => SetProperty(ref _deviationMarkPrecision, value);
		}

		private bool _intelligentPlacement;
		public bool IntelligentPlacement
		{
			get => _intelligentPlacement;
			set
			{
				if (SetProperty(ref _intelligentPlacement, value))
				{
					// The effective value also depends on label type and text offset, so it is
					// re-announced with the stored flag.
					OnPropertyChanged(() => IntelligentPlacementActive);
				}
			}
		}

		/// <summary>
		/// Starts true, so before Init the text offset rule does not block smart placement.
		/// </summary>
		private bool _textOffsetEnabled = true;
		public bool TextOffsetEnabled
		{
			get => _textOffsetEnabled;
			set
			{
				if (SetProperty(ref _textOffsetEnabled, value))
				{
					// Text offset feeds both the availability and the effective value of smart
					// placement.
					OnPropertyChanged(() => IntelligentPlacementAvailable);
					OnPropertyChanged(() => IntelligentPlacementActive);
				}
			}
		}

		/// <summary>
		/// Smart placement is unavailable only for a Text label with text offset turned off.
		/// </summary>
		public bool IntelligentPlacementAvailable => LabelType != LabelTypeEnum.Text || TextOffsetEnabled;

		/// <summary>
		/// Reads false whenever placement is unavailable, but the setter still stores the flag. An
		/// earlier choice therefore comes back once placement is available again, and GetModel
		/// saves the stored flag rather than this result.
		/// </summary>
		public bool IntelligentPlacementActive
		{
			get => IntelligentPlacementAvailable && IntelligentPlacement;
			set => IntelligentPlacement = value;
		}

		/// <summary>
		/// Holds normalized sample-list text; "[]" is both the start value and what the clear
		/// command writes.
		/// </summary>
		private string _placementIgnoredSamples = "[]";
		public string PlacementIgnoredSamples
		{
			get => _placementIgnoredSamples;
			set
			{
				// Normalizing before the comparison means two inputs that normalize alike do not
				// count as a change; IsDirty normalizes the saved text the same way.
				if (SetProperty(ref _placementIgnoredSamples, NormalizePlacementSamples(value)))
				{
					OnPropertyChanged(() => HasPlacementSamples);
					OnPropertyChanged(() => PlacementSamplesSummary);
				}
			}
		}

		public bool HasPlacementSamples => PlacementSamplesCount > 0;

		/// <summary>
		/// Constant true in this class.
		/// </summary>
		public bool PlacementSamplesAvailable => true;

		/// <summary>
		/// Parses the text on each read, so HasPlacementSamples and the summary each parse it
		/// again.
		/// </summary>
		private int PlacementSamplesCount => PlacementExclusions.Parse(PlacementIgnoredSamples).Count;

		private static string NormalizePlacementSamples(string value) => PlacementExclusions.Normalize(value);

		public string PlacementSamplesSummary => HasPlacementSamples
			? $"Выбрано образцов: {PlacementSamplesCount}"
			: "Учитываются все объекты";

		/// <summary>
		/// Samples can be edited only while smart placement is active and the object type is
		/// PointObjects.
		/// </summary>
		private bool CanEditPlacementSamples => IntelligentPlacementActive
			&& ActualObjectType == ActualObjectTypeEnum.PointObjects;

		/// <summary>
		/// The flag is set before the provider runs and cleared in finally, so an exception from
		/// the picker cannot leave the pick command disabled. A null result leaves the current
		/// samples untouched. Invalidating the suggested requery makes WPF re-run CanExecute,
		/// because the flag change raises no event of its own.
		/// </summary>
		private void PickPlacementSamples(System.Windows.Window window)
		{
			_isPickingPlacementSamples = true;
			try
			{
				var selected = PlacementSampleProvider.Pick(window);
				if (selected is not null)
				{
					PlacementIgnoredSamples = selected;
				}
			}
			finally
			{
				_isPickingPlacementSamples = false;
				System.Windows.Input.CommandManager.InvalidateRequerySuggested();
			}
		}

		private ZeroTypeEnum _zeroType;
		public ZeroTypeEnum ZeroType
		{
			get => _zeroType;
			set => SetProperty(ref _zeroType, value);
		}

		private LabelTypeEnum _labelType;
		public LabelTypeEnum LabelType
		{
			get => _labelType;
			set
			{
				if (SetProperty(ref _labelType, value))
				{
					// Label type decides which style IsDirty compares and whether smart placement
					// is available, so both styles and both placement properties are re-announced.
					OnPropertyChanged(() => TextStyle);
					OnPropertyChanged(() => LeaderStyle);
					OnPropertyChanged(() => IntelligentPlacementAvailable);
					OnPropertyChanged(() => IntelligentPlacementActive);
				}
			}
		}

		private string _textStyle;
		public string TextStyle
		{
			get => _textStyle;
			set => SetProperty(ref _textStyle, value);
		}

		private string _leaderStyle;
		public string LeaderStyle
		{
			get => _leaderStyle;
			set => SetProperty(ref _leaderStyle, value);
		}

		private string _textSize;
		public string TextSize
		{
			get => _textSize;
			set => SetProperty(ref _textSize, value);
		}

		/// <summary>
		/// Top swap button. For each order named by MarkOrderEnum, it shows when the first-named
		/// mark is visible together with at least one of the other two, e.g. DesignActualDeviation
		/// with Design and Deviation shown. Any other value hides it.
		/// </summary>
		public bool ShowChangeOrderButton => ShowChangeOrder();
		private bool ShowChangeOrder()
		{
			return (MarkOrderEnum)MarksOrder switch
			{
				MarkOrderEnum.DesignActualDeviation => ShowActualMark && ShowDesignMark || ShowDesignMark && ShowDeviationMark,
				MarkOrderEnum.DesignDeviationActual => ShowDesignMark && ShowDeviationMark || ShowDesignMark && ShowActualMark,
				MarkOrderEnum.ActualDesignDeviation => ShowActualMark && ShowDesignMark || ShowDeviationMark && ShowActualMark,
				MarkOrderEnum.ActualDeviationDesign => ShowActualMark && ShowDeviationMark || ShowActualMark && ShowDesignMark,
				MarkOrderEnum.DeviationDesignActual => ShowDeviationMark && ShowDesignMark || ShowDeviationMark && ShowActualMark,
				MarkOrderEnum.DeviationActualDesign => ShowActualMark && ShowDeviationMark || ShowDesignMark && ShowDeviationMark,
				_ => false,
			};
		}
		/// <summary>
		/// Bottom swap button. It shows only when the second- and third-named marks are both
		/// visible, e.g. DesignActualDeviation needs Actual and Deviation, the pair the bottom
		/// handler swaps.
		/// </summary>
		public bool ShowBottomChangeOrderButton => ShowBottomChangeOrder();
		private bool ShowBottomChangeOrder()
		{
			return (MarkOrderEnum)MarksOrder switch
			{
				MarkOrderEnum.DesignActualDeviation => ShowActualMark && ShowDeviationMark,
				MarkOrderEnum.DesignDeviationActual => ShowActualMark && ShowDeviationMark,
				MarkOrderEnum.ActualDesignDeviation => ShowDeviationMark && ShowDesignMark,
				MarkOrderEnum.ActualDeviationDesign => ShowDeviationMark && ShowDesignMark,
				MarkOrderEnum.DeviationDesignActual => ShowActualMark && ShowDesignMark,
				MarkOrderEnum.DeviationActualDesign => ShowActualMark && ShowDesignMark,
				_ => false,
			};
		}

		/// <summary>
		/// Layer errors block saving only when the layer is actually used, that is, for the
		/// PointObjects type.
		/// </summary>
		public override bool HasErrors => base.HasErrors || (ActualObjectType == ActualObjectTypeEnum.PointObjects && Layer.HasErrors);

		public override bool IsDirty
		{
			get
			{
				// Before Init there is nothing to compare against, so the screen counts as
				// unchanged.
				if (_profile is null)
					return false;
				// Numbers are compared as text against the saved value formatted by ToGBString, so
				// the result depends on how the typed text matches that formatting. The design
				// value, object and plane count only for the design type that uses them, and each
				// style only for its label type.
				return ElevationToleranceFrom != _profile.ElevationToleranceFrom.ToGBString()
					|| ElevationToleranceTo != _profile.ElevationToleranceTo.ToGBString()
					|| OutOfElevationColor != _profile.OutOfElevationColor
					|| DesignMarkType != _profile.DesignMarkType
					|| DesignMarkType == DesignMarkEnum.FixedValue && DesignMark != _profile.DesignMark.ToGBString()
					|| DesignMarkType == DesignMarkEnum.FromObject && DesignObjectType != _profile.DesignObjectType
					|| DesignMarkType == DesignMarkEnum.FromPlane && PlaneType != _profile.PlaneType
					|| ActualObjectType != _profile.ActualObjectType
					|| ShowDesignMark != _profile.ShowDesignMark.ToBool()
					|| ShowActualMark != _profile.ShowActualMark.ToBool()
					|| ShowDeviationMark != _profile.ShowDeviationMark.ToBool()
					|| MarksOrder != _profile.MarksOrder
					|| IsDesignMarkDirty
					|| IsActualMarkDirty
					|| IsDeviationMarkDirty
					|| IntelligentPlacement != _profile.IntelligentPlacement.ToBool()
					|| TextOffsetEnabled != _profile.TextOffsetEnabled.ToBool()
					|| PlacementIgnoredSamples != NormalizePlacementSamples(_profile.PlacementIgnoredSamples)
					|| ZeroType != _profile.ZeroType
					|| LabelType != _profile.LabelType
					|| LabelType == LabelTypeEnum.Text && TextStyle != _profile.TextStyle
					|| LabelType == LabelTypeEnum.Callout && LeaderStyle != _profile.LeaderStyle
					|| TextSize != _profile.TextSize.ToGBString()
					|| Layer.GetModel() != _profile.AltitudeLayer;
			}
		}

		/// <summary>
		/// Color, factor text and precision are compared whether or not the mark is shown. These
		/// helpers read _profile directly and are reached only through IsDirty, after its null
		/// check.
		/// </summary>
		private bool IsDesignMarkDirty =>
			   DesignMarkColor != _profile.DesignMarkColor
			|| DesignMarkFactor != _profile.DesignMarkFactor.ToGBString()
			|| DesignMarkPrecision != _profile.DesignMarkPrecision;

		private bool IsActualMarkDirty =>
			   ActualMarkColor != _profile.ActualMarkColor
			|| ActualMarkFactor != _profile.ActualMarkFactor.ToGBString()
			|| ActualMarkPrecision != _profile.ActualMarkPrecision;

		private bool IsDeviationMarkDirty =>
			   DeviationMarkColor != _profile.DeviationMarkColor
			|| DeviationMarkFactor != _profile.DeviationMarkFactor.ToGBString()
			|| DeviationMarkPrecision != _profile.DeviationMarkPrecision;

		public override void Init(AltitudeProfile profile)
		{
			_profile = profile;
			ElevationToleranceFrom = profile.ElevationToleranceFrom.ToGBString();
			ElevationToleranceTo = profile.ElevationToleranceTo.ToGBString();
			OutOfElevationColor = profile.OutOfElevationColor;
			// Each RGB preview is built from the stored index and the saved RGB value, the same
			// call the color handlers make after a pick.
			OutOfElevationColorRGB = ColorProvider.GetIndexedPreview(OutOfElevationColor, profile.OutOfElevationColorRGB);
			// The type is set before the values whose validation and dirty checks depend on it.
			DesignMarkType = profile.DesignMarkType;
			DesignMark = profile.DesignMark.ToGBString();
			DesignObjectType = profile.DesignObjectType;
			PlaneType = profile.PlaneType;
			ActualObjectType = profile.ActualObjectType;
			ShowDesignMark = profile.ShowDesignMark.ToBool();
			ShowActualMark = profile.ShowActualMark.ToBool();
			ShowDeviationMark = profile.ShowDeviationMark.ToBool();
			MarksOrder = profile.MarksOrder;
			DesignMarkColor = profile.DesignMarkColor;
			DesignMarkColorRGB = ColorProvider.GetIndexedPreview(DesignMarkColor, profile.DesignMarkColorRGB);
			DesignMarkFactor = profile.DesignMarkFactor.ToGBString();
			DesignMarkPrecision = profile.DesignMarkPrecision;
			ActualMarkColor = profile.ActualMarkColor;
			ActualMarkColorRGB = ColorProvider.GetIndexedPreview(ActualMarkColor, profile.ActualMarkColorRGB);
			ActualMarkFactor = profile.ActualMarkFactor.ToGBString();
			ActualMarkPrecision = profile.ActualMarkPrecision;
			DeviationMarkColor = profile.DeviationMarkColor;
			DeviationMarkColorRGB = ColorProvider.GetIndexedPreview(DeviationMarkColor, profile.DeviationMarkColorRGB);
			DeviationMarkFactor = profile.DeviationMarkFactor.ToGBString();
			DeviationMarkPrecision = profile.DeviationMarkPrecision;
			// Sets the stored flag; TextOffsetEnabled and LabelType, assigned after it, decide
			// whether it is active.
			IntelligentPlacement = profile.IntelligentPlacement.ToBool();
			TextOffsetEnabled = profile.TextOffsetEnabled.ToBool();
			// Goes through the setter, so the saved text is normalized here as well.
			PlacementIgnoredSamples = profile.PlacementIgnoredSamples;
			ZeroType = profile.ZeroType;
			LabelType = profile.LabelType;
			// A saved leader style not found in LeaderTypes is replaced by the host's current
			// multileader style, and the text style below gets the same treatment against
			// LabelTypes; IsDirty then reports the replaced style as a change when the label type
			// uses it.
			if (LeaderTypes.ToList().Contains(profile.LeaderStyle))
			{
				LeaderStyle = profile.LeaderStyle;
			}
			else
			{
				LeaderStyle = StyleManager.GetCurrentMLeaderStyle();
			}
			if (LabelTypes.ToList().Contains(profile.TextStyle))
			{
				TextStyle = profile.TextStyle;
			}
			else
			{
				TextStyle = StyleManager.GetCurrentMTextStyle();
			}
			TextSize = profile.TextSize.ToGBString();
			// The layer editor is filled last; IsDirty compares its model text with the saved
			// AltitudeLayer.
			Layer.Init(profile.AltitudeLayer);
			OnPropertyChanged();
		}

		public override AltitudeProfile GetModel()
		{
			// SplitLabels is always saved as 1. For object types other than PointObjects, the
			// saved layer is kept, or the host's current layer when none was saved.
			return new AltitudeProfile()
			{
				ElevationToleranceFrom = ElevationToleranceFrom.ToDouble(),
				ElevationToleranceTo = ElevationToleranceTo.ToDouble(),
				OutOfElevationColor = OutOfElevationColor,
				OutOfElevationColorRGB = OutOfElevationColorRGB,
				DesignMarkType = DesignMarkType,
				DesignMark = DesignMarkType == DesignMarkEnum.FixedValue ? DesignMark.ToDouble() : RetainNumber(DesignMark, _profile.DesignMark, 0, value => true),
				DesignObjectType = DesignMarkType == DesignMarkEnum.FromObject ? DesignObjectType : _profile.DesignObjectType,
				PlaneType = DesignMarkType == DesignMarkEnum.FromPlane ? PlaneType : _profile.PlaneType,
				ActualObjectType = ActualObjectType,
				ShowDesignMark = Convert.ToInt32(ShowDesignMark),
				ShowActualMark = Convert.ToInt32(ShowActualMark),
				ShowDeviationMark = Convert.ToInt32(ShowDeviationMark),
				MarksOrder = MarksOrder,
				DesignMarkColor = ShowDesignMark ? DesignMarkColor : _profile.DesignMarkColor,
				DesignMarkColorRGB = ShowDesignMark ? DesignMarkColorRGB : _profile.DesignMarkColorRGB,
				DesignMarkFactor = ShowDesignMark ? DesignMarkFactor.ToDouble() : RetainNumber(DesignMarkFactor, _profile.DesignMarkFactor, 1, value => value > 0),
				DesignMarkPrecision = ShowDesignMark ? DesignMarkPrecision : _profile.DesignMarkPrecision,
				ActualMarkColor = ShowActualMark ? ActualMarkColor : _profile.ActualMarkColor,
				ActualMarkColorRGB = ShowActualMark ? ActualMarkColorRGB : _profile.ActualMarkColorRGB,
				ActualMarkFactor = ShowActualMark ? ActualMarkFactor.ToDouble() : RetainNumber(ActualMarkFactor, _profile.ActualMarkFactor, 1, value => value > 0),
				ActualMarkPrecision = ShowActualMark ? ActualMarkPrecision : _profile.ActualMarkPrecision,
				DeviationMarkColor = ShowDeviationMark ? DeviationMarkColor : _profile.DeviationMarkColor,
				DeviationMarkColorRGB = ShowDeviationMark ? DeviationMarkColorRGB : _profile.DeviationMarkColorRGB,
				DeviationMarkFactor = ShowDeviationMark ? DeviationMarkFactor.ToDouble() : RetainNumber(DeviationMarkFactor, _profile.DeviationMarkFactor, 1000, value => value > 0),
				DeviationMarkPrecision = ShowDeviationMark ? DeviationMarkPrecision : _profile.DeviationMarkPrecision,
				SplitLabels = Convert.ToInt32(true),
				IntelligentPlacement = Convert.ToInt32(IntelligentPlacement),
				TextOffsetEnabled = Convert.ToInt32(TextOffsetEnabled),
				PlacementIgnoredSamples = PlacementIgnoredSamples,
				ZeroType = ZeroType,
				LabelType = LabelType,
				TextStyle = TextStyle,
				LeaderStyle = LeaderStyle,
				TextSize = ActualObjectType == ActualObjectTypeEnum.PointObjects ? TextSize.ToDouble() : RetainNumber(TextSize, _profile.TextSize, 0.2, value => value > 0d),
				AltitudeLayer = ActualObjectType == ActualObjectTypeEnum.PointObjects ? Layer.GetModel() : (_profile.AltitudeLayer ?? LayerManager.GetCurrentLayer()),
			};
		}

		public override string GetLayerName()
		{
			// Chooses the layer the same way as GetModel's AltitudeLayer, so the two have to be
			// changed together.
			return ActualObjectType == ActualObjectTypeEnum.PointObjects
				? Layer.GetModel()
				: (_profile.AltitudeLayer ?? LayerManager.GetCurrentLayer());
		}

		public override void Validate()
		{
			// Layer validation follows the same PointObjects rule as HasErrors, so the layer
			// editor adds no errors for other object types.
			base.Validate();
			if (ActualObjectType == ActualObjectTypeEnum.PointObjects)
				Layer.Validate();
		}

		private void SelectOutOfElevationColorCommandHandler()
		{
			(int index, RGBColor color) = ColorProvider.GetColor(OutOfElevationColor, OutOfElevationColorRGB);
			OutOfElevationColor = index;
			OutOfElevationColorRGB = ColorProvider.GetIndexedPreview(index, color);
		}
		private void ChangeMarkOrderCommandHandler(bool bottom)
		{
			// Without bottom, the first two marks of the current order are swapped; with bottom,
			// the last two. For example, DesignActualDeviation becomes ActualDesignDeviation or
			// DesignDeviationActual. A value that matches no case is written back unchanged.
			MarkOrderEnum markOrder = (MarkOrderEnum)MarksOrder;
			switch (markOrder)
			{
				case MarkOrderEnum.DesignActualDeviation:
				{
					if (bottom)
					{
						markOrder = MarkOrderEnum.DesignDeviationActual;
					}
					else
					{
						markOrder = MarkOrderEnum.ActualDesignDeviation;
					}
					break;
				}
				case MarkOrderEnum.DesignDeviationActual:
				{
					if (bottom)
					{
						markOrder = MarkOrderEnum.DesignActualDeviation;
					}
					else
					{
						markOrder = MarkOrderEnum.DeviationDesignActual;
					}
					break;
				}
				case MarkOrderEnum.ActualDesignDeviation:
				{
					if (bottom)
					{
						markOrder = MarkOrderEnum.ActualDeviationDesign;
					}
					else
					{
						markOrder = MarkOrderEnum.DesignActualDeviation;
					}
					break;
				}
				case MarkOrderEnum.ActualDeviationDesign:
				{
					if (bottom)
					{
						markOrder = MarkOrderEnum.ActualDesignDeviation;
					}
					else
					{
						markOrder = MarkOrderEnum.DeviationActualDesign;
					}
					break;
				}
				case MarkOrderEnum.DeviationDesignActual:
				{
					if (bottom)
					{
						markOrder = MarkOrderEnum.DeviationActualDesign;
					}
					else
					{
						markOrder = MarkOrderEnum.DesignDeviationActual;
					}
					break;
				}
				case MarkOrderEnum.DeviationActualDesign:
				{
					if (bottom)
					{
						markOrder = MarkOrderEnum.DeviationDesignActual;
					}
					else
					{
						markOrder = MarkOrderEnum.ActualDeviationDesign;
					}
					break;
				}
			}
			MarksOrder = (int)markOrder;
		}
		private void SelectDesignMarkColorCommandHandler()
		{
			(int index, RGBColor color) = ColorProvider.GetColor(DesignMarkColor, DesignMarkColorRGB);
			DesignMarkColor = index;
			DesignMarkColorRGB = ColorProvider.GetIndexedPreview(index, color);
		}
		private void SelectActualMarkColorCommandHandler()
		{
			(int index, RGBColor color) = ColorProvider.GetColor(ActualMarkColor, ActualMarkColorRGB);
			ActualMarkColor = index;
			ActualMarkColorRGB = ColorProvider.GetIndexedPreview(index, color);
		}
		private void SelectDeviationMarkColorCommandHandler()
		{
			(int index, RGBColor color) = ColorProvider.GetColor(DeviationMarkColor, DeviationMarkColorRGB);
			DeviationMarkColor = index;
			DeviationMarkColorRGB = ColorProvider.GetIndexedPreview(index, color);
		}
	}
}
