/*
 * Keeps one Settings.json in a per-application AppData folder set by Init and reads and writes it
 * as NorsaVanSettings. When the file is damaged or unreadable and not repaired, the manager
 * switches to in-memory settings: from then on Read returns that object and Save only replaces it,
 * so the file on disk stays untouched until the next Init.
 */
using System;
using System.IO;
using System.Windows;
using NORSAVAN.Common.IO.Directory;
using NORSAVAN.Common.IO.File;
using NORSAVAN.Common.Serialization;
using NORSAVAN.Model;
using Newtonsoft.Json;
using JsonSerializer = NORSAVAN.Common.Serialization.JsonSerializer;

namespace NORSAVAN.Library.Managers
{
    public class SettingsManager
    {
        public SettingsManager(JsonSerializer jsonSerializer,
                               IDirectoryManager directoryManager,
                               IFileManager<string> fileManager)
        {
            _jsonSerializer = jsonSerializer;
            _directoryManager = directoryManager;
            _fileManager = fileManager;
        }

        public string Directory { get; set; }

        public Func<bool> ConfirmRecovery { get; set; } = () =>
            MessageBox.Show("Settings.json повреждён. Сохранить резервную копию исходного файла и восстановить настройки по умолчанию?\nПри отказе будут использоваться временные настройки без записи поверх исходного файла.",
                            "Восстановление настроек",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Warning,
                            MessageBoxResult.No) == MessageBoxResult.Yes;
        public Action<string> ReportReadError { get; set; } = message =>
            MessageBox.Show(message, "Чтение настроек", MessageBoxButton.OK, MessageBoxImage.Warning);

        private readonly IDirectoryManager _directoryManager;

        private readonly IFileManager<string> _fileManager;
        private readonly JsonSerializer _jsonSerializer;
        /// <summary>
        /// Non-null only in in-memory mode; it short-circuits Read and diverts Save.
        /// </summary>
        private NorsaVanSettings _temporarySettings;

        public void Init(string subDir)
        {
            var settingsDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            Directory = Path.Combine(settingsDirectory,
                                     "GarvoLio",
                                     "GarvoLio Deviations",
                                     subDir);
            _directoryManager.CreateIfNotExists(Directory);
            // Leaves in-memory mode, so the next Read tries the file again.
            _temporarySettings = null;
        }

        public NorsaVanSettings Read()
        {
            if (_temporarySettings != null)
                return _temporarySettings;
            var filepath = GetSettingsFilePath();
            // A missing file is first written with defaults; this Save sits outside the try, so
            // its I/O errors reach the caller.
            if (!_fileManager.Exists(filepath))
                Save(new NorsaVanSettings());

            try
            {
                var json = _fileManager.Read(filepath);
                // A null result is converted to a JsonException so it is handled like malformed
                // JSON.
                return _jsonSerializer.Deserialize<NorsaVanSettings>(json)
                       ?? throw new JsonSerializationException("Empty settings.");
            }
            catch (JsonException)
            {
                // Declining keeps the damaged file and switches to in-memory defaults.
                if (!ConfirmRecovery())
                {
                    _temporarySettings = new NorsaVanSettings();
                    return _temporarySettings;
                }

                var settings = new NorsaVanSettings();
                try
                {
                    // Backup first, then defaults; in-memory mode is off here, so Save really
                    // writes the file and later Reads parse it again.
                    _fileManager.Copy(filepath, $"{filepath}.corrupt-{Guid.NewGuid():N}.bak");
                    Save(settings);
                }
                catch (Exception readonlyRecoveryException) when (readonlyRecoveryException is IOException || readonlyRecoveryException is UnauthorizedAccessException)
                {
                    // If the backup or write fails, the defaults become the in-memory settings,
                    // blocking further writes.
                    _temporarySettings = settings;
                    ReportReadError("Восстановление не завершено. Запись Settings.json отключена; сохраните исходный файл и его резервную копию.\n" + readonlyRecoveryException.Message);
                }
                return settings;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // Read failures other than bad JSON switch to in-memory defaults without
                // prompting.
                ReportReadError("Не удалось прочитать Settings.json. Исходный файл сохранён.\n" + ex.Message);
                _temporarySettings = new NorsaVanSettings();
                return _temporarySettings;
            }
        }

        public void Save(NorsaVanSettings settings)
        {
            // In in-memory mode the new object replaces the held one, so callers still see their
            // changes through Read.
            if (_temporarySettings != null)
            {
                _temporarySettings = settings;
                return;
            }
            var json = _jsonSerializer.SerializeForStorage(settings);
            var filepath = GetSettingsFilePath();
            _fileManager.Save(json, filepath);
        }

        private string GetSettingsFilePath() => Path.Combine(Directory, "Settings.json");
    }
}
