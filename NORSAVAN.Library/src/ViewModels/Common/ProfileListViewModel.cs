/*
 * Manages the list of named profiles behind a settings dialog and the editing of the selected one.
 * Init scopes both managers to the view type, makes sure the default profile exists, loads all
 * profiles with the default first and the rest alphabetical, and selects the one recorded in
 * settings. The commands create, rename, overwrite, mark or unmark profiles for deletion, save or
 * reset the content. Content supplies the edited model and its validation state.
 * SelectedProfileChanged tells listeners when the selection or its stored model changes. Disk
 * deletion waits until DeleteProfiles is called, and Apply saves the current content and closes
 * the window.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using NORSAVAN.Common;
using NORSAVAN.Common.Extensions;
using NORSAVAN.Library.CadUtils;
using NORSAVAN.Library.Managers;
using NORSAVAN.Model;
using NORSAVAN.Model.Enums;
using NORSAVAN.Presentation.Commands;
using NORSAVAN.Presentation.ViewModels.Validation;

namespace NORSAVAN.Library.ViewModels.Common;

public class ProfileListViewModel<TProfile> : ValidationSupportableViewModel where TProfile : class, new()
{
    /// <summary>
    /// Reserved default profile name, matched case-insensitively: Init creates it when missing,
    /// sorts it first and marks its entry IsDefault, so it cannot be deleted, restored or renamed.
    /// </summary>
    private const string DefaultProfileName = "По умолчанию";
    /// <summary>
    /// Name under which SaveActiveProfile stores the current content, passing the settings
    /// manager's directory to the save call.
    /// </summary>
    private const string ActualProfileName = "Actual";
    private readonly SettingsManager _settingsManager;
    private readonly ProfileManager _profileManager;
    private ProfileViewModel<TProfile> _selectedProfile;
    private string _profileName;
    private bool _isEditMode;
    /// <summary>
    /// Not assigned anywhere in this class; it only enables the reset and save-changes commands.
    /// </summary>
    private bool _isDirty;
    private bool _contentHasErrors;
    /// <summary>
    /// Null means the name prompt creates a new profile; non-null means it renames this entry.
    /// SaveNewProfileCommandHandler branches on this.
    /// </summary>
    private ProfileViewModel<TProfile> _editingProfile;
    private string _profileNameHint;

    /// <summary>
    /// вызывается при попытке сохранения новой конфигурации с именем, которое уже существует. Возвращает true — перезаписать, false — отмена.
    /// По умолчанию: модальное окно Да/Нет. В WPF без диалога можно переопределить.
    /// </summary>
    public Func<string, bool> ConfirmOverwrite { get; set; } = name =>
        MessageBox.Show(
            $"Заменить существующий профиль «{name}»?",
            "Сохранение профиля",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question,
            MessageBoxResult.No
        ) == MessageBoxResult.Yes;

    /// <summary>
    /// сообщает о сбое операции по работе с профилем (сохранение/переименование/удаление): при
    /// успешной работе исключения не возникает. По умолчанию MessageBox.Show.
    /// Переопределить в случае работы без окна.
    /// </summary>
    public Action<string> ReportSaveError { get; set; } = message =>
        MessageBox.Show(message, "Сохранение профиля", MessageBoxButton.OK, MessageBoxImage.Hand);

    /// <summary>
    /// Every name comparison here is ordinal and ignores case, so "Draft" and "draft" are treated
    /// as the same profile.
    /// </summary>
    private static bool SameName(string first, string second)
        => string.Equals(first, second, StringComparison.OrdinalIgnoreCase);
    public ICommand CreateProfileCommand { get; }
    public ICommand ResetChangesCommand { get; }
    public ICommand SaveChangesCommand { get; }
    public ICommand CancelEditProfileCommand { get; }
    public ICommand SaveNewProfileCommand { get; }
    public ICommand DeleteProfileCommand { get; }
    public ICommand RestoreProfileCommand { get; }
    public ICommand EditProfileCommand { get; }
    public ICommand ApplyCommand { get; }
    public IContentViewModel<TProfile> Content { get; set; }
    public ObservableCollection<ProfileViewModel<TProfile>> Profiles { get; set; }
    
    public ProfileViewModel<TProfile> SelectedProfile
    {
        get => _selectedProfile;
        set
        {
            // SetProperty returns true only for a different value, so re-selecting the same entry
            // raises nothing; handlers that change the selected model raise the event themselves.
            if (SetProperty(ref _selectedProfile, value))
            {
                SelectedProfileChanged.Raise(this);
            }
        }
    }
    
    public ProfileViewModel<TProfile> EditingProfile
    {
        get => _editingProfile;
        set
        {
            if (SetProperty(ref _editingProfile, value))
            {
                OnPropertyChanged(() => ProfileNameHint);
            }
        }
    }
    
    public string ProfileName
    {
        get => _profileName;
        set => SetProperty(ref _profileName, value);
    }
    
    public bool IsEditMode
    {
        get => _isEditMode;
        set => SetProperty(ref _isEditMode, value);
    }
    
    public bool IsDirty
    {
        get => _isDirty;
        set => SetProperty(ref _isDirty, value);
    }

    public bool ContentHasErrors
    {
        get => _contentHasErrors;
        set => SetProperty(ref _contentHasErrors, value);
    }
    
    public string ProfileNameHint
    {
        get => _profileNameHint;
        set => SetProperty(ref _profileNameHint, value);
    }

    public event EventHandler SelectedProfileChanged;

    public ProfileListViewModel(SettingsManager settingsManager, ProfileManager profileManager)
    {
        _settingsManager = settingsManager;
        _profileManager = profileManager;
        Profiles = [];
        CreateProfileCommand = new RelayCommand(_ => CreateProfileCommandHandler(), _ => CanCreateProfileCommandHandler());
        ResetChangesCommand = new RelayCommand(_ => ResetChangesCommandHandler(), _ => CanResetChangesCommandHandler());
        SaveChangesCommand = new RelayCommand(_ => SaveChangesCommandHandler(), _ => CanSaveChangesCommandHandler());
        CancelEditProfileCommand = new RelayCommand(_ => CancelEditProfileCommandHandler());
        SaveNewProfileCommand = new RelayCommand(_ => SaveNewProfileCommandHandler(), _ => CanSaveNewProfileCommandHandler());
        // Execute casts the parameter, while can-execute uses as, so a missing or wrong parameter
        // disables the command instead of throwing.
        DeleteProfileCommand = new RelayCommand(a => DeleteProfileCommandHandler((ProfileViewModel<TProfile>)a), a => CanDeleteProfileCommandHandler(a as ProfileViewModel<TProfile>));
        RestoreProfileCommand = new RelayCommand(a => RestoreProfileCommandHandler((ProfileViewModel<TProfile>)a), a => CanRestoreProfileCommandHandler(a as ProfileViewModel<TProfile>));
        EditProfileCommand = new RelayCommand(a => EditProfileCommandHandler((ProfileViewModel<TProfile>)a), a => CanEditProfileCommandHandler(a as ProfileViewModel<TProfile>));
        ApplyCommand = new RelayCommand(a => ApplyCommandHandler((Window)a), a => ApplyCommandCanHandler(a as Window));
        // Every rule requires IsEditMode, so the name field reports no errors until a create or
        // rename prompt is open.
        AddValidationFor(() => ProfileName)
            .When(() => IsEditMode && ProfileName.IsNullOrWhiteSpace(), 
                () => "Название профиля не может быть пустым")
            .When(() => IsEditMode && ProfileName?.Length > 255, 
                () => "Название профиля не должно превышать 255 символов")
            .When(() => IsEditMode && ProfileName.ContainsInvalidChars(), 
                () => $"Название профиля содержит недопустимые символы");
    }

    public void Init(ViewTypeEnum viewType)
    {
        _settingsManager.Init(viewType.ToString());
        _profileManager.Init(viewType.ToString());
        CreateDefaultProfileIfNotExists();

        // OrderBy on the negated match puts the default first, because false sorts before true;
        // for example "Zeta", default, "Alpha" becomes default, "Alpha", "Zeta".
        var profileViewModels = _profileManager.ReadAll<TProfile>()
            .OrderBy(x => !SameName(x.Name, DefaultProfileName)) // сначала "По умолчанию", далее — алфавитно
            .ThenBy(x => x.Name)
            .Select(x => new ProfileViewModel<TProfile>(x.Name, x.Profile, SameName(x.Name, DefaultProfileName)))
            .ToArray();

        foreach (var profileViewModel in profileViewModels)
        {
            Profiles.Add(profileViewModel);
        }
        
        var settings = _settingsManager.Read();
        // With no settings or no matching CurrentProfile, the name is null or unmatched, and the
        // first entry is selected, which is the default whenever ReadAll returns it.
        SelectedProfile = Profiles.SingleOrDefault(x => SameName(x.Name, settings?.CurrentProfile)) ?? Profiles[0];
    }
    
    /// <summary>
    /// Saves whatever Content currently holds, regardless of which profile is selected.
    /// </summary>
    public void SaveActiveProfile()
    {
        var model = Content.GetModel();
        _profileManager.Save(ActualProfileName, model, _settingsManager.Directory);
    }
    
    public void DeleteProfiles()
    {
        // Performs the deletions that DeleteProfileCommand only flagged, and leaves every entry in
        // Profiles.
        var deletedProfiles = Profiles.Where(x => x.IsDeleted).ToArray();
        if (deletedProfiles.Length == 0)
        {
            return;
        }

        foreach (var profileViewModel in deletedProfiles)
        {
            try
            {
                _profileManager.Delete(profileViewModel.Name);
            }
            catch (Exception ex)
            {
                // A failed deletion clears the flag so the entry shows as restored; the loop still
                // goes on to the remaining profiles.
                profileViewModel.IsDeleted = false;
                ReportSaveError(ex.Message);
            }
        }
    }

    /// <summary>
    /// A missing default profile is saved as a fresh TProfile; an existing one is written back only
    /// when the colour upgrade changed something.
    /// </summary>
    private void CreateDefaultProfileIfNotExists()
    {
        var profile = _profileManager.Read<TProfile>(DefaultProfileName);
        if (profile is null)
        {
            _profileManager.Save(DefaultProfileName, new TProfile());
            return;
        }

        // В существующем профиле "По умолчанию" старые дефолты цветов не меняются приложением —
        // подменяем их на текущие автоматически и сохраняем обратно. Пользовательские цвета не трогаются.
        if (UpgradeLegacyDefaultColors(profile))
        {
            _profileManager.Save(DefaultProfileName, profile);
        }
    }

    private static bool UpgradeLegacyDefaultColors(TProfile profile)
    {
        // Only these three profile types have an upgrade; any other TProfile yields false, so
        // nothing is rewritten.
        return profile switch
        {
            AltitudeProfile p => p.UpgradeLegacyDefaultColors(),
            DimensionProfile p => p.UpgradeLegacyDefaultColors(),
            CurveDimensionProfile p => p.UpgradeLegacyDefaultColors(),
            _ => false,
        };
    }
    
    private void CreateProfileCommandHandler()
    {
        // A null EditingProfile marks the prompt as creating a new profile, and IsEditMode turns
        // the name validation on.
        EditingProfile = null;
        ProfileNameHint = "Введите название нового профиля.";
        ProfileName = string.Empty;
        IsEditMode = true;
    }

    private bool CanCreateProfileCommandHandler()
    {
        return !Content.HasErrors;
    }

    private void ResetChangesCommandHandler()
    {
        // Reloads Content from the last saved model, which discards unsaved edits.
        Content.Init(SelectedProfile.Model);
    }

    private bool CanResetChangesCommandHandler()
    {
        return IsDirty;
    }

    private void SaveChangesCommandHandler()
    {
        Content.Validate();
        if (Content.HasErrors)
        {
            return;
        }
        
        var model = Content.GetModel();
        try
        {
            // Model and the notification are updated only after this save succeeds, so a failure
            // leaves the entry holding its previous stored model.
            _profileManager.Save(SelectedProfile.Name, model);
        }
        catch (Exception ex)
        {
            ReportSaveError(ex.Message);
            return;
        }

        SelectedProfile.Model = model;
        // The selection is unchanged, so the setter would not raise the event; listeners are
        // notified directly.
        SelectedProfileChanged.Raise(this);
    }

    private bool CanSaveChangesCommandHandler()
    {
        return IsDirty && !Content.HasErrors;
    }

    private void CancelEditProfileCommandHandler()
    {
        IsEditMode = false;
        EditingProfile = null;
    }

    private void SaveNewProfileCommandHandler()
    {
        // Content is validated only when creating, because a rename keeps the entry's stored
        // model.
        Validate(); // Валидация ProfileName
        if (EditingProfile is null)
        {
            Content.Validate();
        }

        if (HasErrors || (EditingProfile is null && Content.HasErrors))
        {
            return;
        }

        var model = EditingProfile is not null ? EditingProfile.Model : Content.GetModel();

        // Профиль с тем же именем: уже есть в списке (в т.ч. помеченный на удаление, но ещё не удалённый на диске)
        var takenProfile = Profiles.SingleOrDefault(x => SameName(x.Name, ProfileName));
        // The name is taken if a different entry already uses it, or if no entry does but the
        // store still has it. Renaming "Alpha" to "alpha" finds the entry itself and is no
        // conflict.
        var nameIsTaken = (takenProfile is not null && !ReferenceEquals(takenProfile, EditingProfile))
                        || (takenProfile is null && _profileManager.Exists(ProfileName));
        if (nameIsTaken && !ConfirmOverwrite(ProfileName))
        {
            return;
        }

        // Используем каноничное имя существующего профиля (если совпало без учёта регистра), чтобы действовать над ним и его записью в списке, а не создавать второй.
        var resultName = takenProfile is not null && !ReferenceEquals(takenProfile, EditingProfile)
            ? takenProfile.Name
            : ProfileName;

        try
        {
            // If this throws, the prompt stays open and nothing in the list changes.
            if (EditingProfile is not null) // mode == Edit
            {
                _profileManager.Rename(EditingProfile.Name, resultName);
            }
            else // mode == New
            {
                _profileManager.Save(resultName, model);
            }
        }
        catch (Exception ex)
        {
            ReportSaveError(ex.Message);
            return;
        }

        if (EditingProfile is not null)
        {
            if (takenProfile is not null && !ReferenceEquals(takenProfile, EditingProfile)) // редактирование в существующий профиль (пользователь принял перезапись)
            {
                // Checked before the removal, because removing the replaced entry is what leaves
                // the selection without its profile.
                var wasSelected = ReferenceEquals(SelectedProfile, takenProfile);
                EditingProfile.IsDefault = takenProfile.IsDefault; // не потерять признак имени-по-умолчанию
                Profiles.Remove(takenProfile); // заменяемый профиль убирается из списка
                EditingProfile.Name = resultName; // действуем над записью, уже имеющей это имя
                if (wasSelected) // если заменённый профиль был выбранным, берём его преемника
                {
                    SelectedProfile = EditingProfile;
                }
                // если был выбран редактируемый — обновление столбца не требуется
            }
            else // простое переименование
            {
                EditingProfile.Name = resultName;
            }
        }
        else // создание или сохранение текущего профиля
        {
            // A new entry is added only when no entry had the name; otherwise the existing entry
            // is overwritten in place.
            if (takenProfile is null) // чистое создание
            {
                takenProfile = new ProfileViewModel<TProfile>(resultName, model, false);
                Profiles.Add(takenProfile);
            }
            takenProfile.Model = model; // новое содержимое
            // Overwriting an entry that is flagged for deletion cancels that flag, so
            // DeleteProfiles will not remove the file just written.
            takenProfile.IsDeleted = false; // перезаписанный профиль больше не помечен на удаление
            if (ReferenceEquals(SelectedProfile, takenProfile))
            {
                SelectedProfileChanged.Raise(this); // обновление столбца: выбранное не изменилось — сеттер SelectedProfile это не вызовет
            }
            else
            {
                SelectedProfile = takenProfile; // переключается на (в т.ч. самоперезаписанный) профиль: столбец обновится посредством сеттера SelectedProfile
            }
        }

        // The prompt closes only after a successful save or rename; an early return keeps it open
        // for correction.
        IsEditMode = false;
        EditingProfile = null;
    }

    private bool CanSaveNewProfileCommandHandler()
    {
        // A rename ignores content errors, since it does not save Content.
        return !HasErrors && (EditingProfile is not null || !Content.HasErrors);
    }

    private void DeleteProfileCommandHandler(ProfileViewModel<TProfile> profile)
    {
        // Only flags the entry; the file is removed later by DeleteProfiles.
        profile.IsDeleted = true;
    }

    private bool CanDeleteProfileCommandHandler(ProfileViewModel<TProfile> profile)
    {
        // The default profile can never be flagged, and a flagged profile cannot be flagged again.
        return profile is not null && !profile.IsDeleted && !profile.IsDefault;
    }

    private void RestoreProfileCommandHandler(ProfileViewModel<TProfile> profile)
    {
        profile.IsDeleted = false;
    }

    private bool CanRestoreProfileCommandHandler(ProfileViewModel<TProfile> profile)
    {
        return profile is not null && profile.IsDeleted && !profile.IsDefault;
    }

    private void EditProfileCommandHandler(ProfileViewModel<TProfile> profile)
    {
        ProfileNameHint = "Введите новое название профиля.";
        EditingProfile = profile;
        // Prefills the current name so validation and the overwrite check start from it.
        ProfileName = profile.Name;
        IsEditMode = true;
    }

    private bool CanEditProfileCommandHandler(ProfileViewModel<TProfile> profile)
    {
        // Flagged profiles and the default profile cannot be renamed.
        return profile is not null && !profile.IsDeleted && !profile.IsDefault;
    }

    private void ApplyCommandHandler(Window window)
    {
        Content.Validate();
        if (Content.HasErrors)
        {
            return;
        } 
        // The active content is saved and the layer created before the dialog result is set;
        // validation errors stop the window from closing.
        SaveActiveProfile();
        CreateLayer();
        
        window.DialogResult = true;
        window.Close();
    }
    
    private void CreateLayer()
    {
        string layer = Content.GetLayerName();
        // Content may supply no layer name, and then no layer is created.
        if (string.IsNullOrEmpty(layer))
        {
            return;
        }
        LayerManager.CreateLayer(layer, false);
    }

    private bool ApplyCommandCanHandler(Window window)
    {
        // With no Window passed as the parameter, the command is disabled.
        return window is not null // команда доступна только при переданном окне
               && !Content.HasErrors;
    }
}
