/*
 * Shows the license status of an online-licensed plugin and offers update and purchase or prolong
 * actions. InitAsync copies a PluginInfo into bindable properties and works out the display expiry
 * date, capping it by an offline-through date when one is given. It also sets the expiry and trial
 * flags, whether prolonging is allowed and the button caption, and raises notifications for the
 * computed properties. RefreshVersionAsync asks a caller-supplied check for the server version; a
 * generation counter, bumped by each InitAsync, lets it drop results that arrive after the view
 * was re-initialised. ProlongCommand calls the token function stored by Init and opens the
 * purchase page with the token appended.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using NORSAVAN.Model.Managers;
using NORSAVAN.Presentation.Commands;
using NORSAVAN.Presentation.ViewModels.Validation;

namespace NORSAVAN.Library.ViewModels.License
{
    public class OnlineLicenseViewModel
        : ValidationSupportableViewModel
    {
        private readonly PluginManager _pluginManager;

        public OnlineLicenseViewModel(PluginManager pluginManager)
        {
            this._pluginManager = pluginManager;

            // Update is enabled either for the code "3578" or when a non-blank Url exists.
            this.UpdateCommand = new RelayCommand(x => this.UpdateCommandHandler(), _ => this.Code == "3578" || !String.IsNullOrWhiteSpace(this.Url));
            // The async lambda runs fire-and-forget, so ProlongCommandHandler catches its own
            // exceptions and shows them in a message box.
            this.ProlongCommand = new RelayCommand(async x => await this.ProlongCommandHandler());
        }

        public System.Windows.Input.ICommand UpdateCommand { get; }

        public System.Windows.Input.ICommand ProlongCommand { get; }
        /// <summary>
        /// These plain auto-properties raise no notifications themselves; InitAsync raises them for
        /// CanProlong and ProlongMessage after it sets them.
        /// </summary>
        public string ProlongMessage { get; set; }
        public bool CanProlong { get; set; }

        public bool SpentTrial { get; set; }

        /// <summary>
        /// The message uses ExpirationDate, not the offline-capped DisplayExpirationDate.
        /// </summary>
        public string SpentTrialMessage
        {
            get
            {
                return $"Вам доступен пробный период до {this.ExpirationDate:dd.MM.yyyy}.\n" +
                       "На этом ПК воспользоваться им нельзя:\n" +
                       "другой пользователь уже использовал здесь пробный период.";
            }
        }

        public bool IsInstalledOnly => this.LicenseType == "installed";

        /// <summary>
        /// For every type except "installed", the plugin code is escaped into a query string, with
        /// a null code becoming empty. The "installed" page has no query, which is why
        /// ProlongCommandHandler chooses "?" or "&amp;" before the token.
        /// </summary>
        public string PurchasePageUrl
        {
            get
            {
                if (!this.IsInstalledOnly)
                {
                    return "https://shop.example/ru/account/buy/*?code=" +
                           Uri.EscapeDataString(this.Code ?? "");
                }
                else
                {
                    return "https://shop.example/ru/account/shop/*"; // главная/магазин
                }
            }
        }

        /// <summary>
        /// The checks run in order. "installed" shows nothing. A past display date reads "Истёк",
        /// with the date prefixed for every type but "free". A spent trial reads "Недоступно".
        /// Anything else reads "До" followed by the date. For example, a free license whose display
        /// date was yesterday shows only "Истёк".
        /// </summary>
        public string ExpirationText
        {
            get
            {
                if (this.IsInstalledOnly)
                    return "";

                string formattedDate = this.DisplayExpirationDate.ToString("dd.MM.yyyy");
                if (this.DisplayExpirationDate < DateTime.Today)
                    return this.LicenseType == "free" ? "Истёк" : $"{formattedDate} — Истёк";
                if (this.SpentTrial)
                    return "Недоступно";
                return $"До {formattedDate}";
            }
        }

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

        public string LicenseType
        {
            get { return this._licenseType; }
            set { this.SetProperty(ref this._licenseType, value, () => this.LicenseType); }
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

        public DateTime DisplayExpirationDate
        {
            get { return this._displayExpirationDate; }
            private set { this.SetProperty(ref this._displayExpirationDate, value, () => this.DisplayExpirationDate); }
        }

        public bool IsOffline
        {
            get { return this._isOffline; }
            private set { this.SetProperty(ref this._isOffline, value, () => this.IsOffline); }
        }

        public bool? IsLastVersion
        {
            get { return this._isLastVersion; }
            set { this.SetProperty(ref this._isLastVersion, value, () => this.IsLastVersion); }
        }

        public bool IsCheckingVersion
        {
            get { return this._isCheckingVersion; }
            private set { this.SetProperty(ref this._isCheckingVersion, value, () => this.IsCheckingVersion); }
        }

        public bool VersionCheckFailed
        {
            get { return this._versionCheckFailed; }
            private set { this.SetProperty(ref this._versionCheckFailed, value, () => this.VersionCheckFailed); }
        }

        public bool IsExpired
        {
            get { return this._isExpired; }
            set { this.SetProperty(ref this._isExpired, value, () => this.IsExpired); }
        }

        public bool ExpirationMessageVisible
        {
            get { return this._expirationMessageVisible; }
            set { this.SetProperty(ref this._expirationMessageVisible, value, () => this.ExpirationMessageVisible); }
        }

        public string Owner
        {
            get { return this._owner; }
            set { this.SetProperty(ref this._owner, value, () => this.Owner); }
        }

        public bool IsOwnerVisible
        {
            get { return this._isOwnerVisible; }
            set { this.SetProperty(ref this._isOwnerVisible, value, () => this.IsOwnerVisible); }
        }

        /// <summary>
        /// The offline state takes precedence over the license type; unrecognised types map to
        /// "Неизвестно".
        /// </summary>
        public string LicenseTypeDescription
        {
            get
            {
                if (this.IsOffline)
                    return "Офлайн";
                switch (this.LicenseType)
                {
                    case "installed":
                        return "Только установлено";
                    case "free":
                        return "Пробная";
                    case "paid":
                        return "Персональная";
                    case "corporate":
                        return "Корпоративная";
                    default:
                        return "Неизвестно";
                }

            }
        }

        /// <summary>
        /// The synchronous token function is wrapped, not called here; it runs only when Prolong
        /// executes.
        /// </summary>
        public void Init(PluginInfo plugin, Func<string> getTokenFunc)
        {
            this.InitAsync(plugin, () => Task.FromResult(getTokenFunc()));
        }

        /// <summary>
        /// Runs synchronously; only the stored token function is asynchronous. Incrementing
        /// _versionGeneration makes any RefreshVersionAsync still in flight discard its result.
        /// </summary>
        public void InitAsync(PluginInfo plugin, Func<Task<string>> getTokenFunc, DateTime? offlineThroughDate = null)
        {
            this._plugin = plugin;
            this._getTokenFunc = getTokenFunc;
            this._versionGeneration++;
            this.IsCheckingVersion = false;
            this.VersionCheckFailed = false;
            this.PluginName = String.IsNullOrWhiteSpace(plugin.Name) ? plugin.Code : plugin.Name;
            this.Code = plugin.Code;
            this.LicenseType = plugin.LicenseType;
            this.Version = String.IsNullOrWhiteSpace(plugin.Version) ? "не указана" : plugin.Version;
            this.Url = plugin.Url;
            this.ExpirationDate = plugin.ExpirationDate;
            this.IsOffline = offlineThroughDate != null;
            // The earlier of the two dates is shown. With the offline date 10 days ahead and
            // expiration 60 days ahead, the display date is 10 days ahead; if the offline date is
            // later, ExpirationDate is used.
            this.DisplayExpirationDate = offlineThroughDate != null && offlineThroughDate.Value < this.ExpirationDate
                ? offlineThroughDate.Value
                : this.ExpirationDate;
            // LicenseTypeDescription depends on IsOffline and LicenseType, which were set just
            // above, so it is notified after them.
            this.OnPropertyChanged(() => this.LicenseTypeDescription);
            this.IsLastVersion = plugin.IsLastVersion;
            // "installed" licenses never count as expired, and a spent trial forces the expired
            // state whatever the date.
            this.IsExpired = !this.IsInstalledOnly && this.DisplayExpirationDate < DateTime.Today;
            this.SpentTrial = !String.IsNullOrWhiteSpace(plugin.SpentTrial);
            if (this.SpentTrial)
                this.IsExpired = true;
            this.Owner = (this.LicenseType == "corporate") ? plugin.Owner : null;
            this.IsOwnerVisible = this.LicenseType == "corporate";

            // Prolonging is always allowed for "installed". Otherwise it is refused when offline
            // with an empty license type, refused for corporate licenses, and allowed only while
            // expiration is fewer than 23 calendar months ahead. For example, an expiry 24 months
            // ahead gives MonthDifference 24 and disables it.
            this.CanProlong = this.IsInstalledOnly || (!(this.IsOffline && String.IsNullOrEmpty(this.LicenseType))
                && !this.IsOwnerVisible && (MonthDifference(this.ExpirationDate, DateTime.Today) < 23));
            this.ProlongMessage = this.IsInstalledOnly ? "Получить демо-период" : (this.LicenseType == "free" ? "Купить" : "Продлить");
            // Shown for any type except "installed" when the trial is spent or fewer than 30 whole
            // days remain until the display date; past dates give negative counts and also show
            // it.
            this.ExpirationMessageVisible = !this.IsInstalledOnly && ((this.SpentTrial || (int)(this.DisplayExpirationDate - DateTime.Today).TotalDays < 30));

            // These properties are computed from the values set above, so they are notified only
            // after all of those inputs are in place.
            this.OnPropertyChanged(() => this.ExpirationText);
            this.OnPropertyChanged(() => this.SpentTrialMessage);
            this.OnPropertyChanged(() => this.IsInstalledOnly);
            this.OnPropertyChanged(() => this.PurchasePageUrl);
            this.OnPropertyChanged(() => this.CanProlong);
            this.OnPropertyChanged(() => this.ProlongMessage);
        }

        /// <summary>
        /// The generation and plugin are captured before awaiting. If InitAsync runs meanwhile, the
        /// result and any error are ignored. CompareLatestVersion updates the captured plugin, and
        /// a null IsLastVersion afterwards counts as a failed check. The finally block clears
        /// IsCheckingVersion only while still current, so a stale check cannot hide a newer check's
        /// progress.
        /// </summary>
        public async Task RefreshVersionAsync(Func<PluginInfo, Task<string>> check)
        {
            int generation = this._versionGeneration;
            PluginInfo plugin = this._plugin;
            this.IsCheckingVersion = true;
            this.VersionCheckFailed = false;
            try
            {
                string server = await check(plugin);
                if (generation != this._versionGeneration)
                    return;   // пользователь уже переключил плагин — результат устарел
                plugin.CompareLatestVersion(server);
                this.IsLastVersion = plugin.IsLastVersion;
                this.VersionCheckFailed = this.IsLastVersion == null;
            }
            catch
            {
                if (generation != this._versionGeneration)
                    return;
                this.IsLastVersion = null;
                this.VersionCheckFailed = true;
            }
            finally
            {
                if (generation == this._versionGeneration)
                    this.IsCheckingVersion = false;
            }
        }

        /// <summary>
        /// Counts calendar months and ignores the day of month. With lValue in month 3 of year Y+1
        /// and rValue in month 11 of year Y, the result is (3−11) + 12·1 = 4. It is negative when
        /// lValue is earlier.
        /// </summary>
        public static int MonthDifference(DateTime lValue, DateTime rValue)
        {
            return ((lValue.Month - rValue.Month) + (12 * (lValue.Year - rValue.Year)));
        }

        /// <summary>
        /// Chooses the noun form by the last digit: 0 and 5–9 give "дней", 1 gives "день", 2–4 give
        /// "дня".
        /// </summary>
        private string GetDaysQuantity(int days)
        {
            if (days % 10 == 0 || days <= 11 && days >= 19)
                return "дней";

            if (days % 10 == 1)
                return "день";

            if (days % 10 < 5)
                return "дня";

            return "дней";
        }

        private void UpdateCommandHandler()
        {
            try
            {
                // HandleUpdate receives the code and a confirmation callback. A true result ends
                // the command; otherwise Url is opened through the shell, and a null Url throws
                // into the catch.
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
        /// A blank token leaves the URL unchanged; otherwise the escaped token is appended. Any
        /// exception, including one from the token function, is shown with its full text.
        /// </summary>
        private async Task ProlongCommandHandler()
        {
            try
            {
                var token = await _getTokenFunc();
                var url = this.PurchasePageUrl;

                if (!string.IsNullOrWhiteSpace(token))
                {
                    url = url + (this.IsInstalledOnly ? "?token=" : "&token=") + Uri.EscapeDataString(token);
                }

                System.Diagnostics.Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private PluginInfo _plugin;
        private string _pluginName;
        private string _code;
        private string _licenseType;
        private string _version;
        private string _url;
        private DateTime _expirationDate;
        private bool? _isLastVersion;
        private bool _isExpired;
        private bool _expirationMessageVisible;
        private string _owner;
        private bool _isOwnerVisible;
        private bool _isOffline;
        private DateTime _displayExpirationDate;
        private bool _isCheckingVersion;
        private bool _versionCheckFailed;
        /// <summary>
        /// Bumped by each InitAsync; RefreshVersionAsync compares it with its captured value to
        /// recognise outdated results.
        /// </summary>
        private int _versionGeneration;
        private Func<Task<string>> _getTokenFunc;
    }
}
