/*
 * Loads and saves a single Settings.json in a per-subfolder directory under roaming application
 * data. Read creates the file with defaults if missing. On corrupt or unreadable content it can
 * switch to in-memory temporary settings, either after the user declines recovery or after a
 * failed backup and rewrite. While temporary settings are active, Save only replaces them in
 * memory, so the original file stays untouched until Init is called again.
 */
using NORSAVAN.Common.IO.Directory;
using NORSAVAN.Common.IO.File;
using NORSAVAN.Common.Serialization;
using NORSAVAN.Model;
using Newtonsoft.Json;
using System;
using System.IO;
using JsonSerializer = NORSAVAN.Common.Serialization.JsonSerializer;

namespace NORSAVAN.Library.Managers
{
    public class SettingsManager
    {
        private readonly JsonSerializer _jsonSerializer;
        private readonly IDirectoryManager _directoryManager;
        private readonly IFileManager<string> _fileManager;
        /// <summary>
        /// Non-null means file writes are disabled: Read returns this object and Save replaces it.
        /// </summary>
        private NorsaVanSettings _temporarySettings;

        /// <summary>
        /// The prompt's default button is No, so dismissing it keeps the original file.
        /// </summary>
        public Func<bool> ConfirmRecovery { get; set; } = () =>
            System.Windows.MessageBox.Show(
                "Settings.json повреждён. Сохранить резервную копию исходного файла и восстановить настройки по умолчанию?\n" +
                "При отказе будут использоваться временные настройки без записи поверх исходного файла.",
                "Восстановление настроек",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning,
                System.Windows.MessageBoxResult.No) == System.Windows.MessageBoxResult.Yes;

        public Action<string> ReportReadError { get; set; } = message =>
            System.Windows.MessageBox.Show(message, "Чтение настроек", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);

        public string Directory { get; set; }


        public SettingsManager(JsonSerializer jsonSerializer, IDirectoryManager directoryManager, IFileManager<string> fileManager)
        {
            _jsonSerializer = jsonSerializer;
            _directoryManager = directoryManager;
            _fileManager = fileManager;
        }

        public void Init(string subDir)
        {
            var appDataDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            Directory = Path.Combine(appDataDir, "GarvoLio", "GarvoLio Deviations", subDir);
            _directoryManager.CreateIfNotExists(Directory);
            // Resetting temporary mode makes the next Read try the file again.
            _temporarySettings = null;
        }

        public NorsaVanSettings Read()
        {
            if (_temporarySettings != null)
                return _temporarySettings;

            var filepath = GetSettingsFilePath();
            // A missing file is written with defaults before reading. That write is outside the
            // try, so its exceptions escape Read.
            if (!_fileManager.Exists(filepath))
            {
                Save(new NorsaVanSettings());
            }

            try
            {
                var json = _fileManager.Read(filepath);
                // A null deserialization counts as corruption and goes to the recovery prompt.
                return _jsonSerializer.Deserialize<NorsaVanSettings>(json) ?? throw new JsonSerializationException("Empty settings.");
            }
            catch (JsonException)
            {
                // Declining keeps defaults in memory only, and later saves go there too.
                if (!ConfirmRecovery())
                    return _temporarySettings = new NorsaVanSettings();

                var settings = new NorsaVanSettings();
                try
                {
                    // The backup name includes a random GUID, so repeated recoveries don't
                    // overwrite earlier backups.
                    _fileManager.Copy(filepath, filepath + ".corrupt-" + Guid.NewGuid().ToString("N") + ".bak");
                    Save(settings);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    // Entering temporary mode after a failed backup or save stops later saves from
                    // touching the file.
                    _temporarySettings = settings;
                    ReportReadError("Восстановление не завершено. Запись Settings.json отключена; сохраните исходный файл и его резервную копию.\n" + ex.Message);
                }
                return settings;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                ReportReadError("Не удалось прочитать Settings.json. Исходный файл сохранён.\n" + ex.Message);
                // Read failures switch straight to temporary mode without a prompt.
                return _temporarySettings = new NorsaVanSettings();
            }
        }

        public void Save(NorsaVanSettings settings)
        {
            // In temporary mode the passed object replaces the in-memory settings and nothing is
            // written.
            if (_temporarySettings != null)
            {
                _temporarySettings = settings;
                return;
            }
            var json = _jsonSerializer.SerializeForStorage(settings);
            var filepath = GetSettingsFilePath();
            _fileManager.Save(json, filepath);
        }

        private string GetSettingsFilePath()
        {
            return Path.Combine(Directory, "Settings.json");
        }
    }
}
