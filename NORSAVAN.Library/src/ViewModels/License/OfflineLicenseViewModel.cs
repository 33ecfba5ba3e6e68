/*
 * Displays the license state of one offline-activated plugin and lets the user replace its
 * activation key. Init copies a PluginInfo into bindable properties and computes the expiry flag
 * and a "days left" message with the correct Russian plural form. The commands start an update,
 * open the purchase page for the serial number, copy the serial number, or switch into key editing
 * and save. Saving validates the key, stores it through PluginManager against the PluginInfo kept
 * by the last Init, then reloads the activated plugin and runs Init again so every field matches
 * the new key.
 */
using System;
using System.Diagnostics;
using System.Windows;
using NORSAVAN.Model.Managers;
using NORSAVAN.Presentation.Commands;
using NORSAVAN.Presentation.ViewModels.Validation;

namespace NORSAVAN.Library.ViewModels.License
{
    public class OfflineLicenseViewModel
        : ValidationSupportableViewModel
    {
        private readonly PluginManager _pluginManager;

        public OfflineLicenseViewModel(PluginManager pluginManager)
        {
            this._pluginManager = pluginManager;

            // Update is enabled either for the code "3578" or when the plugin has a non-blank Url
            // to open.
            this.UpdateCommand = new RelayCommand(x => this.UpdateCommandHandler(), _ => this.Code == "3578" || !String.IsNullOrWhiteSpace(this.Url));
            this.ProlongCommand = new RelayCommand(x => this.ProlongCommandHandler());
            this.CopySerialNumberCommand = new RelayCommand(x => this.CopySerialNumberCommandHandler((string)x));
            this.EditActivationKeyCommand = new RelayCommand(x => this.EditActivationKeyCommandHandler());
            this.SaveActivationKeyCommand = new RelayCommand(x => this.SaveActivationKeyCommandHandler(), x => this.SaveActivationKeyCommandCanHandler());

            // Unlike the activator, this rule always runs; it checks the key against the Code and
            // SerialNumber loaded by Init.
            this.AddValidationFor(() => this.ActivationKey).When(() => !pluginManager.IsActivationKeyValie(this.Code, this.SerialNumber, this.ActivationKey), () => "Неверный ключ активации");
        }

        public System.Windows.Input.ICommand UpdateCommand { get; }

        public System.Windows.Input.ICommand ProlongCommand { get; }

        public System.Windows.Input.ICommand CopySerialNumberCommand { get; }


        public System.Windows.Input.ICommand EditActivationKeyCommand { get; }


        public System.Windows.Input.ICommand SaveActivationKeyCommand { get; }


        public string PluginName
        {
            get { return this._pluginName; }
            set { this.SetProperty(ref this._pluginName, value, () => this.PluginName); }
        }

        public string Code
        {
            get { return this._code; }
            set { this.SetProperty(ref this._code, value, () => this.Code); }
        }

        public string Version
        {
            get { return this._version; }
            set { this.SetProperty(ref this._version, value, () => this.Version); }
        }

        public string Url
        {
            get { return this._url; }
            set { this.SetProperty(ref this._url, value, () => this.Url); }
        }


        public DateTime ExpirationDate
        {
            get { return this._expirationDate; }
            set { this.SetProperty(ref this._expirationDate, value, () => this.ExpirationDate); }
        }

        public string SerialNumber
        {
            get { return this._serialNumber; }
            set { this.SetProperty(ref this._serialNumber, value, () => this.SerialNumber); }
        }

        public string ActivationKey
        {
            get { return this._activationKey; }
            set { this.SetProperty(ref this._activationKey, value, () => this.ActivationKey); }
        }


        public bool? IsLastVersion
        {
            get { return this._isLastVersion; }
            set { this.SetProperty(ref this._isLastVersion, value, () => this.IsLastVersion); }
        }

        public bool IsExpired
        {
            get { return this._isExpired; }
            set { this.SetProperty(ref this._isExpired, value, () => this.IsExpired); }
        }

        public string ExpirationMessage
        {
            get { return this._expirationMessage; }
            set { this.SetProperty(ref this._expirationMessage, value, () => this.ExpirationMessage); }
        }

        public bool ExpirationMessageVisible
        {
            get { return this._expirationMessageVisible; }
            set { this.SetProperty(ref this._expirationMessageVisible, value, () => this.ExpirationMessageVisible); }
        }

        public bool IsActivationKeyEditing
        {
            get { return this._isActivationKeyEditing; }
            set { this.SetProperty(ref this._isActivationKeyEditing, value, () => this.IsActivationKeyEditing); }
        }

        /// <summary>
        /// A blank name falls back to the code, and a blank version falls back to placeholder text.
        /// Comparing with DateTime.Today means a license that expires today is not yet expired. The
        /// message appears only when fewer than 31 whole days remain. TotalDays is truncated by the
        /// cast: for an expiry 3 days ahead, days = 3 and the message reads "(осталось 3 дня)"; for
        /// 1 day it reads "(остался 1 день)".
        /// </summary>
        public void Init(PluginInfo plugin)
        {
            this._plugin = plugin;
            this.PluginName = String.IsNullOrWhiteSpace(plugin.Name) ? plugin.Code : plugin.Name;
            this.Code = plugin.Code;
            this.Version = String.IsNullOrWhiteSpace(plugin.Version) ? "не указана" : plugin.Version;
            this.Url = plugin.Url;
            this.ExpirationDate = plugin.ExpirationDate;
            this.SerialNumber = plugin.SerialNumber;
            this.ActivationKey = plugin.ActivationKey;
            this.IsLastVersion = plugin.IsLastVersion;
            this.IsExpired = this.ExpirationDate < DateTime.Today;
            if (!this.IsExpired)
            {
                TimeSpan timeSpan = this.ExpirationDate - DateTime.Today;
                int days = (int)timeSpan.TotalDays;
                if (days < 31)
                {
                    string left = days == 1 ? "остался" : "осталось";
                    this.ExpirationMessage = $"({left} {days} {this.GetDaysQuantity(days)})";
                    this.ExpirationMessageVisible = true;
                }
            }

        }

        /// <summary>
        /// Russian day-count noun. Counts ending in 0 and the teens 11–19 take "дней", counts
        /// ending in 1 take "день", counts ending in 2–4 take "дня", and the rest take "дней".
        /// Examples: 21 gives "день", 22 gives "дня", 12 gives "дней", 0 gives "дней".
        /// </summary>
        private String GetDaysQuantity(int days)
        {
            if (days % 10 == 0 || (days >= 11 && days <= 19))
                return "дней";

            if (days % 10 == 1)
                return "день";

            if (days % 10 < 5)
                return "дня";

            return "дней";
        }

        /// <summary>
        /// HandleUpdate receives the plugin code and a callback that asks the user to confirm. When
        /// it returns true the update is handled and nothing else happens. Otherwise Url is opened
        /// through the shell, and a null Url throws into the catch below. Any exception is shown
        /// with its full text.
        /// </summary>
        private void UpdateCommandHandler()
        {
            try
            {
                if (new UpdaterLauncher().HandleUpdate(this.Code, () => MessageBox.Show(
                    $"Открыть актуализатор BD Deviation для обновления? Перед установкой сохраните чертежи и закройте CAD. Программа не будет закрыта автоматически.",
                    "Обновление BD Deviation", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes))
                    return;

                System.Diagnostics.Process.Start(new ProcessStartInfo(this.Url ?? throw new ArgumentNullException("fileName")) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The URL-encoded serial number goes into the purchase-page query, and UseShellExecute
        /// opens it in the default browser.
        /// </summary>
        private void ProlongCommandHandler()
        {
            string url = "https://shop.example/ru/get-code/?serial=" + System.Web.HttpUtility.UrlEncode(this.SerialNumber);
            try
            {
                System.Diagnostics.Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void CopySerialNumberCommandHandler(string serialNumber)
        {
            System.Windows.Clipboard.SetText(serialNumber);
        }

        private void EditActivationKeyCommandHandler()
        {
            this.IsActivationKeyEditing = true;
        }

        /// <summary>
        /// Validation runs first, so an invalid key is neither saved nor exits editing mode. After
        /// saving, the plugin is read back from PluginManager and passed to Init. This refreshes
        /// the expiry date and message derived from the stored key.
        /// </summary>
        private void SaveActivationKeyCommandHandler()
        {
            this.Validate();
            if (this.HasErrors)
                return;

            this._pluginManager.SaveActivationKey(this._plugin, this.ActivationKey);

            PluginInfo plugin = this._pluginManager.GetActivatedPlugin(this.Code);
            this.Init(plugin);
            this.IsActivationKeyEditing = false;
        }

        /// <summary>
        /// HasErrors reflects the last validation run, so the button state follows the most recent
        /// check rather than the text currently typed.
        /// </summary>
        private bool SaveActivationKeyCommandCanHandler()
        {
            return !this.HasErrors;
        }

        private PluginInfo _plugin;
        private string _pluginName;
        private string _code;
        private string _version;
        private string _url;
        private DateTime _expirationDate;
        private string _serialNumber;
        private string _activationKey;
        private bool? _isLastVersion;
        private bool _isExpired;
        private String _expirationMessage;
        private bool _expirationMessageVisible;
        private bool _isActivationKeyEditing;
    }
}
