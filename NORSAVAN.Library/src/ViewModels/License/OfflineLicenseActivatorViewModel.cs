/*
 * Lists installed plugins that are not yet activated, lets the user pick one, shows a serial
 * number generated for it and checks a typed activation key before saving it. Init builds the
 * plugin list and resets the form. Setting Plugin then runs OnPluginChanged, which produces the
 * serial number and refreshes the derived properties. ActivateLicenseCommand validates the key,
 * saves a copy of the selected plugin carrying the new key through PluginManager, and raises
 * Activated with that copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NORSAVAN.Model.Managers;
using NORSAVAN.Presentation.Commands;
using NORSAVAN.Presentation.ViewModels.Validation;

namespace NORSAVAN.Library.ViewModels.License
{
    public class OfflineLicenseActivatorViewModel
        : ValidationSupportableViewModel
    {
        private readonly PluginManager _pluginManager;

        public OfflineLicenseActivatorViewModel(PluginManager pluginManager)
        {
            _pluginManager = pluginManager;

            // The handler casts its parameter to string, so the view must pass the serial number
            // text; a null parameter disables the command.
            this.CopySerialNumberCommand = new RelayCommand(x => this.CopySerialNumberCommandHandler((string)x), x => x != null);
            // CanExecute tests the command parameter, not this.Plugin, so the view must bind the
            // parameter to the selected plugin; the handler itself ignores the parameter.
            this.ActivateLicenseCommand = new RelayCommand(x => this.ActivateLicenseCommandHandler(), x => this.ActivateLicenseCommandCanHandler(x as PluginInfo));

            // While SerialNumber is null the rule reports no error. Only OnPluginChanged fills
            // SerialNumber, and only when a plugin is selected, so this null check also keeps
            // SelectedPlugin from throwing.
            this.AddValidationFor(() => this.ActivationKey).When(() => this.SerialNumber != null ? !pluginManager.IsActivationKeyValie(this.SelectedPlugin().Code, this.SerialNumber, this.ActivationKey) : false, () => "Неверный ключ активации");
        }

        public PluginInfo[] Plugins
        {
            get { return this._plugins; }
            set { this.SetProperty(ref this._plugins, value, () => this.Plugins); }
        }

        public PluginInfo Plugin
        {
            get { return this._plugin; }
            set
            {
                // OnPluginChanged runs only when SetProperty reports a new value, so reselecting
                // the same plugin keeps the current serial number.
                if (this.SetProperty(ref this._plugin, value, () => this.Plugin))
                    this.OnPluginChanged();
            }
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

        public bool IsPluginSelected
        {
            get { return this.Plugin != null; }
        }

        public string BuyLicenseUrl
        {
            // The serial number is URL-encoded into the query string; the property is null while
            // no plugin is selected.
            get { return this.Plugin == null ? null : "https://shop.example/ru/get-code/?serial=" + System.Web.HttpUtility.UrlEncode(this.SerialNumber); }
        }

        /// <summary>
        /// With pluginCode null, every installed plugin whose code is absent from activatedPlugins
        /// is offered; otherwise only the plugin with that code. Setting Plugin to null first
        /// clears the serial number through OnPluginChanged. If the requested plugin is already
        /// activated, the list is empty and Plugin stays null.
        /// </summary>
        public void Init(string[] activatedPlugins, string pluginCode = null)
        {
            List<PluginInfo> plugins = new List<PluginInfo>();
            foreach (PluginInfo plugin in this._pluginManager.GetInstalledPlugins())
                if (pluginCode == null || plugin.Code == pluginCode)
                    if (!activatedPlugins.Contains(plugin.Code))
                        plugins.Add(plugin);

            this.Plugins = plugins.ToArray();
            this.Plugin = null;
            this.SerialNumber = null;
            this.ActivationKey = null;

            if (pluginCode != null)
                this.Plugin = this.Plugins.SingleOrDefault(x => x.Code == pluginCode);
        }

        public event EventHandler<PluginInfo> Activated;

        public System.Windows.Input.ICommand ActivateLicenseCommand { get; }

        public System.Windows.Input.ICommand CopySerialNumberCommand { get; }

        private void CopySerialNumberCommandHandler(string serialNumber)
        {
            System.Windows.Clipboard.SetText(serialNumber);
        }

        private void ActivateLicenseCommandHandler()
        {
            this.Validate();
            if (this.HasErrors)
                return;

            // A new PluginInfo is built so that the entry in Plugins keeps its original serial
            // number and key; the expiration date is derived from the key.
            PluginInfo sourcePlugin = this.SelectedPlugin();
            PluginInfo plugin = new PluginInfo
            {
                Name = sourcePlugin.Name,
                Description = sourcePlugin.Description,
                Code = sourcePlugin.Code,
                Version = sourcePlugin.Version,
                SerialNumber = this.SerialNumber,
                ActivationKey = this.ActivationKey,
                ExpirationDate = this._pluginManager.GetExpirationDate(this.ActivationKey),
            };

            // Any exception from saving, including a NullReferenceException when no Activated
            // handler is attached, ends in the same administrator-rights error box.
            try
            {
                this._pluginManager.SaveActivationKey(plugin, this.ActivationKey);
                (this.Activated ?? throw new NullReferenceException()).Invoke(this, plugin);
            }
            catch (Exception)
            {
                System.Windows.MessageBox.Show("Для выполнения операции нужны права администратора.", "Ошибка", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }
        private PluginInfo SelectedPlugin()
        {
            return this.Plugin ?? throw new NullReferenceException();
        }

        /// <summary>
        /// The activate button stays disabled until a plugin is passed in and the last validation
        /// left no errors.
        /// </summary>
        private bool ActivateLicenseCommandCanHandler(PluginInfo plugin)
        {
            if (plugin == null)
                return false;

            if (this.HasErrors)
                return false;
            return true;
        }

        /// <summary>
        /// A fresh serial number is generated for the chosen plugin's code. IsPluginSelected and
        /// BuyLicenseUrl are computed, so their change notifications are raised here by hand.
        /// </summary>
        private void OnPluginChanged()
        {
            if (this.Plugin == null)
                this.SerialNumber = null;
            else
                this.SerialNumber = this._pluginManager.GenerateSerialNumber(this.Plugin.Code);
            this.OnPropertyChanged(() => this.IsPluginSelected);
            this.OnPropertyChanged(() => this.BuyLicenseUrl);
        }

        private PluginInfo[] _plugins;
        private PluginInfo _plugin;
        private string _serialNumber;
        private string _activationKey;
    }
}
