/*
 * Stores named JSON profiles as files in a per-application folder under the user's roaming
 * AppData, which Init creates and must set before any other call, since every path is built from
 * it. ReadAll runs Read on each .json file and skips names that give null. Save, Delete and Rename
 * first check a shared read-only set, which Read fills whenever a damaged or unreadable file is
 * not repaired, so such a file cannot be overwritten later. Recovery questions and error messages
 * go through replaceable delegates that default to WPF message boxes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using NORSAVAN.Common.IO.Directory;
using NORSAVAN.Common.IO.File;
using NORSAVAN.Common.Serialization;
using Newtonsoft.Json;
using JsonSerializer = NORSAVAN.Common.Serialization.JsonSerializer;

namespace NORSAVAN.Library.Managers
{
    public class ProfileManager
    {
        /// <summary>
        /// Full paths of profiles that failed to load and were not repaired, compared
        /// case-insensitively and kept until the next Init.
        /// </summary>
        private readonly HashSet<string> _readOnly = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public ProfileManager(JsonSerializer jsonSerializer,
                              NORSAVAN.Common.IO.Directory.IDirectoryManager directoryManager,
                              NORSAVAN.Common.IO.File.IFileManager<string> fileManager)
        {
            _jsonSerializer = jsonSerializer;
            _directoryManager = directoryManager;
            _fileManager = fileManager;
        }

        private readonly NORSAVAN.Common.IO.Directory.IDirectoryManager _directoryManager;
        private readonly NORSAVAN.Common.IO.File.IFileManager<string> _fileManager;

        private readonly JsonSerializer _jsonSerializer;

        private string _directory;

        /// <summary>
        /// Gets the profile name and returns true to back up the damaged file and reset it to
        /// defaults; the default dialog preselects No.
        /// </summary>
        public Func<string, bool> ConfirmRecovery { get; set; } = name =>
            MessageBox.Show($"Профиль «{name}» повреждён. Сохранить резервную копию исходного файла и восстановить значения по умолчанию?\nПри отказе файл останется без изменений, а временные значения нельзя будет записать поверх него.",
                            "Восстановление профиля",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Warning,
                            MessageBoxResult.No) == MessageBoxResult.Yes;
        public Action<string> ReportReadError { get; set; } = message =>
            MessageBox.Show(message, "Чтение профиля", MessageBoxButton.OK, MessageBoxImage.Warning);

        public void Init(string subDir)
        {
            var profileDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

            _directory = Path.Combine(profileDirectory,
                                      "GarvoLio",
                                      "GarvoLio Deviations",
                                      subDir,
                                      "Profiles");

            _directoryManager.CreateIfNotExists(_directory);
            _readOnly.Clear();
        }

        public IEnumerable<(string name, TProfile profile)> ReadAll<TProfile>() where TProfile : class, new()
        {
            var profiles = new List<(string name, TProfile profile)>();
            foreach (var path in _directoryManager.EnumerateFiles(_directory).ToArray())
            {
                if (!string.Equals(Path.GetExtension(path), ".json", StringComparison.OrdinalIgnoreCase))
                    continue;
                var name = Path.GetFileNameWithoutExtension(path);
                // A file gone between listing and reading gives null and is left out; a damaged
                // one gives defaults and is kept.
                var profile = Read<TProfile>(name);
                if (profile != null)
                    profiles.Add((name, profile));
            }
            return profiles;
        }

        public T Read<T>(string name) where T : class, new()
        {
            var filepath = GetProfileFilePath(name);
            // A path already marked read-only is not read again: callers get fresh defaults and no
            // second prompt.
            if (_readOnly.Contains(filepath))
                return new T();

            try
            {
                if (!_fileManager.Exists(filepath))
                    return null;

                var json = _fileManager.Read(filepath);
                // A null result is turned into JsonSerializationException, which derives from
                // JsonException, so it takes the same recovery path as malformed text.
                return _jsonSerializer.Deserialize<T>(json)
                       ?? throw new JsonSerializationException("Empty profile.");
            }
            catch (JsonException)
            {
                // Declining leaves the file untouched and marks it read-only, so the defaults
                // returned here can never be saved over it.
                if (!ConfirmRecovery(name))
                {
                    _readOnly.Add(filepath);
                    return new T();
                }

                var fallback = new T();
                try
                {
                    // The original is copied aside under a unique name, e.g. Foo.json.corrupt-<32
                    // hex digits>.bak, and only then overwritten with defaults by Save.
                    _fileManager.Copy(filepath, $"{filepath}.corrupt-{Guid.NewGuid():N}.bak");
                    Save(name, fallback);
                }
                catch (Exception readonlyRecoveryException) when (readonlyRecoveryException is IOException || readonlyRecoveryException is UnauthorizedAccessException)
                {
                    // If the backup or the write fails, the defaults are still returned but the
                    // path becomes read-only.
                    _readOnly.Add(filepath);
                    ReportReadError("Восстановление не завершено. Запись в профиль отключена; сохраните исходный файл и его резервную копию.\n" + readonlyRecoveryException.Message);
                }
                return fallback;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // I/O or access failures while checking or reading also lock the path and return
                // defaults.
                _readOnly.Add(filepath);
                ReportReadError($"Не удалось прочитать профиль «{name}». Исходный файл сохранён.\n{ex.Message}");
                return new T();
            }
        }

        /// <summary>
        /// Writes to name.json in directory, or in the Init folder when directory is null; a
        /// read-only path throws InvalidOperationException before writing.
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

        public bool Exists(string name) => _fileManager.Exists(GetProfileFilePath(name));

        /// <summary>
        /// Both paths must be writable; an existing target is copied to a unique .rollback file
        /// first so a failed rename can restore it.
        /// </summary>
        public void Rename(string oldName, string newName)
        {
            var oldPath = GetProfileFilePath(oldName);
            var newPath = GetProfileFilePath(newName);
            EnsureWritable(oldPath);
            EnsureWritable(newPath);
            var sameTarget = string.Equals(oldPath, newPath, StringComparison.OrdinalIgnoreCase);
            var targetExisted = _fileManager.Exists(newPath);
            var targetBackup = $"{newPath}.rollback-{Guid.NewGuid():N}";
            if (targetExisted)
                _fileManager.Copy(newPath, targetBackup);
            try
            {
                if (sameTarget)
                {
                    // Same file: a move runs only when names differ in case, e.g. "road" to "Road"
                    // changes just the stored casing; identical names do nothing.
                    if (!string.Equals(oldName, newName, StringComparison.Ordinal))
                        _fileManager.Move(oldPath, newPath);
                }
                else
                {
                    // Different files: copy over the target, then delete the source through
                    // Delete, which rechecks the old path.
                    _fileManager.Copy(oldPath, newPath, overwrite: true);
                    Delete(oldName);
                }
            }
            catch
            {
                // On any failure the target is restored from its backup, or removed if there was
                // none, and the exception is rethrown.
                if (targetExisted)
                    _fileManager.Copy(targetBackup, newPath, overwrite: true);
                else
                    _fileManager.Delete(newPath);
                if (targetExisted)
                    DeleteBackupIfPossible(targetBackup);
                throw;
            }
            if (targetExisted)
                DeleteBackupIfPossible(targetBackup);
        }

        /// <summary>
        /// Best-effort cleanup: I/O and access errors are swallowed so they cannot replace the
        /// rename's own outcome.
        /// </summary>
        private void DeleteBackupIfPossible(string filepath)
        {
            try { _fileManager.Delete(filepath); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        private string GetProfileFilePath(string name) => Path.Combine(_directory, $"{name}.json");

        private void EnsureWritable(string filepath)
        {
            if (_readOnly.Contains(filepath))
                throw new InvalidOperationException("Исходный повреждённый или недоступный профиль защищён от изменений. Выберите другое имя или согласитесь на восстановление при следующем открытии окна.");
        }

        private string GetProfileFilePath(string directory, string name) => Path.Combine(directory ?? _directory, $"{name}.json");
    }
}
