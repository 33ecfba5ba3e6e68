/*
 * Stores named profiles as name.json files in a Profiles folder under roaming application data,
 * located by Init. Read deserializes a profile, and on corrupt JSON asks through ConfirmRecovery
 * whether to back up the file and write defaults. Declining, or failing I/O, adds the path to a
 * read-only set. Save, Delete and Rename check that set through EnsureWritable, so these methods
 * don't overwrite a damaged original while in-memory defaults are in use. Rename backs up an
 * existing target and restores it if the operation fails.
 */
using NORSAVAN.Common.IO.Directory;
using NORSAVAN.Common.IO.File;
using NORSAVAN.Common.Serialization;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JsonSerializer = NORSAVAN.Common.Serialization.JsonSerializer;

namespace NORSAVAN.Library.Managers
{
    public class ProfileManager
    {
        private readonly JsonSerializer _jsonSerializer;
        private readonly IDirectoryManager _directoryManager;
        private readonly IFileManager<string> _fileManager;
        private string _directory;
        /// <summary>
        /// Case-insensitive, so the same file spelled with a different case is still blocked.
        /// Cleared by Init.
        /// </summary>
        private readonly HashSet<string> _readOnly = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The prompt's default button is No, so dismissing it keeps the file unchanged. It is a
        /// settable property, so callers can supply a non-interactive answer.
        /// </summary>
        public Func<string, bool> ConfirmRecovery { get; set; } = name =>
            System.Windows.MessageBox.Show(
                $"Профиль «{name}» повреждён. Сохранить резервную копию исходного файла и восстановить значения по умолчанию?\n" +
                "При отказе файл останется без изменений, а временные значения нельзя будет записать поверх него.",
                "Восстановление профиля",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning,
                System.Windows.MessageBoxResult.No) == System.Windows.MessageBoxResult.Yes;

        public Action<string> ReportReadError { get; set; } = message =>
            System.Windows.MessageBox.Show(message, "Чтение профиля", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);

        public ProfileManager(JsonSerializer jsonSerializer, IDirectoryManager directoryManager, IFileManager<string> fileManager)
        {
            _jsonSerializer = jsonSerializer;
            _directoryManager = directoryManager;
            _fileManager = fileManager;
        }

        /// <summary>
        /// Must run before other methods, since _directory is null until then. Clearing the
        /// read-only set lets a new session retry damaged profiles.
        /// </summary>
        public void Init(string subDir)
        {
            var appDataDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            _directory = Path.Combine(appDataDir, "GarvoLio", "GarvoLio Deviations", subDir, "Profiles");
            _directoryManager.CreateIfNotExists(_directory);
            _readOnly.Clear();
        }

        public IEnumerable<(string Name, TProfile Profile)> ReadAll<TProfile>()
            where TProfile : class, new()
        {
            var profiles = new List<(string Name, TProfile Profile)>();
            // ToArray takes a snapshot, so backups and saves made by recovery during the loop
            // don't alter the listing. A null from Read (file gone since listing) is skipped.
            foreach (var filepath in _directoryManager.EnumerateFiles(_directory, 0, "*").ToArray())
            {
                // Only .json files, in any letter case, are loaded; .bak and .rollback files are
                // ignored.
                if (!string.Equals(Path.GetExtension(filepath), ".json", StringComparison.OrdinalIgnoreCase))
                    continue;

                var name = Path.GetFileNameWithoutExtension(filepath);
                var profile = Read<TProfile>(name);
                if (profile != null)
                    profiles.Add((name, profile));
            }
            return profiles;
        }

        /// <summary>
        /// Returns null when no file exists and a fresh T for a blocked, unreadable or
        /// declined-corrupt profile. After a confirmed recovery it returns the defaults.
        /// </summary>
        public T Read<T>(string name)
            where T : class, new()
        {
            var filepath = GetProfileFilePath(name);
            // A blocked profile isn't read again, so the user isn't prompted again for the same
            // file until Init.
            if (_readOnly.Contains(filepath))
                return new T();
            try
            {
                if (!_fileManager.Exists(filepath))
                    return default;

                var json = _fileManager.Read(filepath);
                // A null result, as from JSON text "null", counts as corruption by throwing into
                // the JsonException handler below.
                return _jsonSerializer.Deserialize<T>(json) ?? throw new JsonSerializationException("Empty profile.");
            }
            catch (JsonException)
            {
                if (!ConfirmRecovery(name))
                {
                    _readOnly.Add(filepath);
                    return new T();
                }

                var defaults = new T();
                try
                {
                    // The corrupt file is copied to a uniquely named .bak beside it before
                    // defaults overwrite it. The path isn't blocked yet, so Save passes
                    // EnsureWritable.
                    _fileManager.Copy(filepath, filepath + ".corrupt-" + Guid.NewGuid().ToString("N") + ".bak");
                    Save(name, defaults);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    // If the backup or save fails, the file is blocked, and the defaults are still
                    // returned for in-memory use.
                    _readOnly.Add(filepath);
                    ReportReadError("Восстановление не завершено. Запись в профиль отключена; сохраните исходный файл и его резервную копию.\n" + ex.Message);
                }
                return defaults;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                _readOnly.Add(filepath);
                ReportReadError($"Не удалось прочитать профиль «{name}». Исходный файл сохранён.\n{ex.Message}");
                return new T();
            }
        }

        /// <summary>
        /// A directory argument redirects the write, and the read-only check applies to the
        /// redirected path.
        /// </summary>
        public void Save<T>(string name, T profile, string directory = null)
        {
            var json = _jsonSerializer.SerializeForStorage(profile);
            var filepath = GetProfileFilePath(directory, name);
            EnsureWritable(filepath);
            _fileManager.Save(json, filepath);
        }

        public void Delete(string name)
        {
            var filepath = GetProfileFilePath(name);
            EnsureWritable(filepath);
            _fileManager.Delete(filepath);
        }

        public bool Exists(string name)
        {
            var filepath = GetProfileFilePath(name);
            return _fileManager.Exists(filepath);
        }

        /// <summary>
        /// Renaming onto an existing profile replaces it. The target is first copied to a unique
        /// .rollback file so a failure can restore it, while a target that was new is deleted on
        /// failure.
        /// </summary>
        public void Rename(string oldName, string newName)
        {
            var oldFilepath = GetProfileFilePath(oldName);
            var newFilepath = GetProfileFilePath(newName);
            EnsureWritable(oldFilepath);
            EnsureWritable(newFilepath);

            // Names that differ only in case map to the same file. Then Move runs only when the
            // spelling changes, as for "a" to "A", and identical names do nothing.
            bool isSameFile = string.Equals(oldFilepath, newFilepath, StringComparison.OrdinalIgnoreCase);
            bool replacingExistingFile = _fileManager.Exists(newFilepath);
            var backupFilepath = newFilepath + ".rollback-" + Guid.NewGuid().ToString("N");

            if (replacingExistingFile)
                _fileManager.Copy(newFilepath, backupFilepath);

            try
            {
                if (isSameFile)
                {
                    if (!string.Equals(oldName, newName, StringComparison.Ordinal))
                        _fileManager.Move(oldFilepath, newFilepath);
                }
                else
                {
                    // Different files are handled by copy-then-delete, with the copy overwriting
                    // the target.
                    _fileManager.Copy(oldFilepath, newFilepath, true);
                    Delete(oldName);
                }
            }
            catch
            {
                // Restoring happens before rethrow. If deleting the old file failed, a new target
                // is removed and the old file remains.
                if (replacingExistingFile)
                    _fileManager.Copy(backupFilepath, newFilepath, true);
                else
                    _fileManager.Delete(newFilepath);

                if (replacingExistingFile)
                    DeleteBackupIfPossible(backupFilepath);
                throw;
            }

            if (replacingExistingFile)
                DeleteBackupIfPossible(backupFilepath);
        }

        private void DeleteBackupIfPossible(string filepath)
        {
            try
            {
                // I/O errors are ignored too, leaving at most a stray .rollback file.
                _fileManager.Delete(filepath);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
                // The completed rename is more important than deleting a transient sibling backup.
            }
        }

        private string GetProfileFilePath(string name)
        {
            return Path.Combine(_directory, $"{name}.json");
        }

        private void EnsureWritable(string filepath)
        {
            if (_readOnly.Contains(filepath))
                throw new InvalidOperationException("Исходный повреждённый или недоступный профиль защищён от изменений. Выберите другое имя или согласитесь на восстановление при следующем открытии окна.");
        }

        private string GetProfileFilePath(string directory, string name)
        {
            // A null directory falls back to the folder set by Init.
            return Path.Combine(directory ?? _directory, $"{name}.json");
        }
    }
}
