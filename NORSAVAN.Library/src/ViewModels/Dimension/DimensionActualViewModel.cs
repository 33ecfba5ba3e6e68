using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using NORSAVAN.Common.Media;
using NORSAVAN.Presentation.Commands;
using NORSAVAN.Presentation.ViewModels;

namespace NORSAVAN.Library.ViewModels.Dimension;

/// <summary>
/// Dialog state over a tree of profiles: the tree must carry Version 1, a Profiles list and a
/// Current name, or the constructor throws ArgumentException.
/// </summary>
public sealed class DimensionActualViewModel : ViewModelBase
{
    private DimensionActualProfile? _selected;
    private bool _loading;
    private DimensionActualProfile? _editing;
    private bool _isEditMode;
    private string[] _baseline = [];
    private string _newProfileName = string.Empty;
    private string _status = string.Empty;

    public RGBColor CanvasBackgroundColor { get; set; } = new RGBColor(255, 255, 255);
    public RGBColor CanvasBorderColor { get; } = new RGBColor(90, 90, 120) { Opacity = 15 };
    public bool IsCanvasBorderVisible { get; set; } = true;
    public Func<string, bool> ConfirmOverwrite { get; set; } = static name =>
        System.Windows.MessageBox.Show(
            $"Заменить существующий профиль «{name}»?",
            "Сохранение профиля",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Question,
            System.Windows.MessageBoxResult.No) ==
        System.Windows.MessageBoxResult.Yes;

    public DimensionActualViewModel(object tree, Func<int, RGBColor> preview, Func<int, RGBColor, Tuple<int, RGBColor>> pick)
    {
        var data = DimensionActualData.Pairs(tree);
        if (!Equals(DimensionActualData.Get(data, "Version"), 1))
        {
            throw new ArgumentException("UnsupportedProfileVersion");
        }

        IsReadOnly = Equals(DimensionActualData.Get(data, "ReadOnly"), 1);
        if (DimensionActualData.Get(data, "Profiles") is not List<object> source)
        {
            throw new ArgumentException("MissingProfiles");
        }

        Profiles = [];
        foreach (var item in source)
        {
            // Each entry must be a two-item list of a valid name and its parameters; names must be
            // unique ignoring case, so "Base" and "base" cannot both load.
            if (item is not List<object> pair || pair.Count != 2 ||
                pair[0] is not string name || !DimensionActualData.NameValid(name) ||
                Profiles.Any(profile =>
                    string.Equals(name, profile.Key, StringComparison.OrdinalIgnoreCase)))
            {
                throw new ArgumentException("InvalidProfileName");
            }

            Profiles.Add(new DimensionActualProfile(name, DimensionActualData.Pairs(pair[1])));
        }

        // Every option reports edits through Changed, so the preview and command states refresh
        // together.
        DimensionActualOption Option(string key, string label, string kind, string fallback) => new(
            key, label, kind, fallback, Changed, preview, pick);
        Tolerances = [Option("DimensionToleranceFrom", "Нижнее отклонение", "Number", "-0.01"), Option("DimensionToleranceTo", "Верхнее отклонение", "Number", "0.01")];
        Affixes = [Option("ActualDimensionPrefix", "Префикс факта", "Text", string.Empty), Option("ActualDimensionPostfix", "Суффикс факта", "Text", string.Empty)];
        Colors = [Option("ActualDimensionColor", "Факт в допуске", "Color", "106"), Option("OutOfDimensionColor", "Факт вне допуска", "Color", "1")];
        // Order matters: the baseline, IsDirty and the export all walk AllOptions in this
        // sequence, and the preview reads Affixes[0], Affixes[1] and Tolerances[1] by position.
        AllOptions = [.. Tolerances, .. Affixes, .. Colors];

        CreateProfileCommand = new RelayCommand(_ => EditName(null), _ => !IsReadOnly && !HasErrors);
        EditProfileCommand = new RelayCommand(
            p => EditName((DimensionActualProfile)p),
            CanEdit);
        DeleteProfileCommand = new RelayCommand(p => MarkDeleted((DimensionActualProfile)p), CanEdit);
        RestoreProfileCommand = new RelayCommand(
            p =>
            {
                ((DimensionActualProfile)p).IsDeleted = false;
                // Restoring only clears the flag; SavedState is rebuilt so that the profile is
                // written again.
                SavedState = CreateState();
            },
            p => !IsReadOnly && p is DimensionActualProfile { IsDeleted: true });
        CancelEditProfileCommand = new RelayCommand(_ => IsEditMode = false);
        SaveNewProfileCommand = new RelayCommand(
            _ => SaveName(),
            _ => !IsReadOnly && DimensionActualData.NameValid(ProfileName) &&
                 (_editing != null || !HasErrors));
        ResetChangesCommand = new RelayCommand(_ => LoadSelected(), _ => IsDirty);
        SaveChangesCommand = new RelayCommand(
            _ => SaveChanges(), _ => !IsReadOnly && !HasErrors && IsDirty);
        ApplyCommand = new RelayCommand(
            window =>
            {
                if (Capture()) ((System.Windows.Window)window).DialogResult = true;
            },
            window => window is System.Windows.Window && !HasErrors && !IsEditMode);
        // Current is matched ignoring case; a missing or unmatched name throws instead of falling
        // back to the first profile.
        var current = DimensionActualData.Get(data, "Current") as string;
        _selected = Profiles.FirstOrDefault(profile =>
            string.Equals(profile.Key, current, StringComparison.OrdinalIgnoreCase)) ??
            throw new ArgumentException("MissingCurrentProfile");
        LoadSelected();
        if (IsReadOnly)
        {
            Status = "Хранилище профилей защищено от записи. Доступен расчёт с текущими настройками.";
        }
    }

    public ObservableCollection<DimensionActualProfile> Profiles { get; }
    public IReadOnlyList<DimensionActualOption> Tolerances { get; }
    public IReadOnlyList<DimensionActualOption> Affixes { get; }
    public IReadOnlyList<DimensionActualOption> Colors { get; }
    public IReadOnlyList<DimensionActualOption> AllOptions { get; }
    public bool IsReadOnly { get; }
    public object? SavedState { get; private set; }
    public string PreviewPrefix => Affixes[0].Text;
    public string PreviewSuffix => Affixes[1].Text;
    /// <summary>
    /// Picks the in-tolerance colour when the upper limit parses to at least 0.008, otherwise the
    /// out-of-tolerance one; for example 0.01 gives Colors[0] and 0.005 gives Colors[1].
    /// </summary>
    public RGBColor PreviewColor => Colors[Tolerances[1].TryValue(out var value) && (double)value >= 0.008 ? 0 : 1].Color;
    public ICommand CreateProfileCommand { get; }
    public ICommand EditProfileCommand { get; }
    public ICommand DeleteProfileCommand { get; }
    public ICommand RestoreProfileCommand { get; }
    public ICommand CancelEditProfileCommand { get; }
    public ICommand SaveNewProfileCommand { get; }
    public ICommand ResetChangesCommand { get; }
    public ICommand SaveChangesCommand { get; }
    public ICommand ApplyCommand { get; }
    public bool IsEditMode { get => _isEditMode; private set => SetProperty(ref _isEditMode, value); }
    /// <summary>
    /// Compares the texts with the snapshot taken at the last load, so typing a value back to its
    /// loaded text clears the dirty state.
    /// </summary>
    public bool IsDirty => !AllOptions.Select(o => o.Text).SequenceEqual(_baseline);
    public string ProfileName
    {
        get => _newProfileName;
        set => SetProperty(ref _newProfileName, value);
    }
    public string ProfileNameHint => _editing is null
        ? "Введите название нового профиля."
        : "Введите новое название профиля.";
    public string Status { get => _status; private set => SetProperty(ref _status, value); }
    public bool HasErrors => AllOptions.Any(option => option.HasErrors);

    public DimensionActualProfile? SelectedProfile
    {
        get => _selected;
        set
        {
            if (value is null || ReferenceEquals(value, _selected)) return;
            // A change is refused while the options have errors (they would be lost) or when the
            // target is deleted; raising the event anyway makes the bound list snap back to the
            // current profile.
            if (HasErrors || value.IsDeleted)
            {
                OnPropertyChanged(nameof(SelectedProfile));
                return;
            }

            _selected = value;
            LoadSelected();
            OnPropertyChanged(nameof(SelectedProfile));
        }
    }

    private void Changed()
    {
        // Loading sets every option at once; without this guard each Load would raise a burst of
        // notifications against half-filled state.
        if (_loading) return;
        OnPropertyChanged(nameof(HasErrors));
        OnPropertyChanged(nameof(IsDirty));
        OnPropertyChanged(nameof(PreviewPrefix));
        OnPropertyChanged(nameof(PreviewSuffix));
        OnPropertyChanged(nameof(PreviewColor));
        System.Windows.Input.CommandManager.InvalidateRequerySuggested();
    }

    private void LoadSelected()
    {
        // The baseline is taken only after all options are loaded, so the freshly loaded profile
        // counts as clean.
        _loading = true;
        foreach (var option in AllOptions)
        {
            option.Load(DimensionActualData.Get(_selected!.Parameters, option.Key));
        }

        _baseline = [.. AllOptions.Select(option => option.Text)];
        _loading = false;
        Changed();
    }

    public bool Capture()
    {
        // Validates every option before writing anything, so a failed capture leaves the profile's
        // parameters untouched.
        foreach (var option in AllOptions) option.Validate();
        if (HasErrors)
        {
            Status = "Исправьте выделенные значения.";
            return false;
        }

        if (!IsReadOnly) Status = string.Empty;
        foreach (var option in AllOptions)
        {
            _selected!.Parameters[option.Key] = option.Export();
        }

        return true;
    }

    private bool CanEdit(object? value) =>
        !IsReadOnly && value is DimensionActualProfile { IsDefault: false, IsDeleted: false };

    private void EditName(DimensionActualProfile? profile)
    {
        _editing = profile;
        ProfileName = profile?.Key ?? string.Empty;
        OnPropertyChanged(nameof(ProfileNameHint));
        IsEditMode = true;
    }

    private void MarkDeleted(DimensionActualProfile profile)
    {
        // The selected profile can be deleted only after moving to another live profile; if none
        // exists or the options have errors, nothing is deleted.
        if (ReferenceEquals(profile, SelectedProfile))
        {
            var target = Profiles.FirstOrDefault(candidate =>
                !ReferenceEquals(candidate, profile) && !candidate.IsDeleted);
            if (target is null || HasErrors) return;
            SelectedProfile = target;
        }

        profile.IsDeleted = true;
        SavedState = CreateState();
    }

    private void SaveChanges()
    {
        if (IsReadOnly || !Capture()) return;
        SavedState = CreateState();
        LoadSelected();
    }

    private void SaveName()
    {
        if (IsReadOnly || !DimensionActualData.NameValid(ProfileName)) return;
        var existing = Profiles.FirstOrDefault(profile =>
            string.Equals(profile.Key, ProfileName, StringComparison.OrdinalIgnoreCase));
        if (existing is not null && !ReferenceEquals(existing, _editing) &&
            !ConfirmOverwrite(existing.Name)) return;

        if (_editing is null)
        {
            if (HasErrors) return;
            // Capture writes into the selected profile, so it runs against a deep copy and the
            // original parameters are put back; the new profile gets the edited values and the old
            // one stays unchanged.
            var saved = _selected!.Parameters;
            _selected.Parameters = DimensionActualData.Pairs(DimensionActualData.Tree(saved));
            var captured = Capture();
            var parameters = _selected.Parameters;
            _selected.Parameters = saved;
            if (!captured) return;
            if (existing is null)
            {
                existing = new DimensionActualProfile(ProfileName, parameters);
                Profiles.Add(existing);
            }
            // An existing profile whose name matched (after confirmation) is overwritten and
            // revived if it was deleted.
            existing.Parameters = parameters;
            existing.IsDeleted = false;
            _selected = existing;
            LoadSelected();
            OnPropertyChanged(nameof(SelectedProfile));
        }
        else
        {
            // Renaming onto another profile's name takes over that profile's exact key spelling
            // and removes it; if it is selected, selection moves to the renamed profile first.
            var key = existing is not null && !ReferenceEquals(existing, _editing)
                ? existing.Key : ProfileName;
            if (existing is not null && !ReferenceEquals(existing, _editing))
            {
                if (ReferenceEquals(existing, SelectedProfile)) SelectedProfile = _editing;
                // The selection can be refused when options have errors; the rename is then
                // abandoned so the selected profile is never removed.
                if (ReferenceEquals(existing, SelectedProfile)) return;
                Profiles.Remove(existing);
            }

            _editing.Rename(key);
        }

        SavedState = CreateState();
        IsEditMode = false;
    }

    /// <summary>
    /// Deleted profiles are left out, and ReadOnly is kept so that a reload stays write-protected;
    /// SelectedProfile must be set.
    /// </summary>
    public object CreateState()
    {
        Dictionary<string, object> value = new()
        {
            ["Version"] = 1,
            ["Current"] = SelectedProfile!.Key,
            ["Profiles"] = Profiles.Where(profile => !profile.IsDeleted)
                .Select(profile => (object)new List<object> { profile.Key, DimensionActualData.Tree(profile.Parameters) })
                .ToList()
        };
        if (IsReadOnly) value["ReadOnly"] = 1;
        return DimensionActualData.Tree(value);
    }
}
