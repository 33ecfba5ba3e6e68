/*
 * View model for a license window that runs in one of two modes chosen by SubscriptionOnly. In
 * subscription mode, checks and sign-in go through SubscriptionAccess; UpdateSubscriptionAsync
 * lets only one check run at a time, and UpdateSubscriptionCoreAsync turns each LicenseCheckResult
 * into status, error, account and license cards, raising AccessGranted when access is allowed. In
 * the other mode, ApiManager logs in, online cards come from UserInfo.Licenses, and offline cards
 * come from locally activated plugins. Commands run through RunCommandAsync, which turns
 * exceptions into Error and CommandError. PluginCode and SubscriptionOnly should be set before
 * Init; PluginCode is read again after each await so that results for a plugin that has since
 * changed are dropped.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Linq.Expressions;
using System.Windows.Input;
using NORSAVAN.Library.Licensing;
using NORSAVAN.Library.Views.License;
using NORSAVAN.Model.Exceptions;
using NORSAVAN.Model.Licensing;
using NORSAVAN.Model.Managers;
using NORSAVAN.Presentation.Commands;
using NORSAVAN.Presentation.ViewModels.Validation;

namespace NORSAVAN.Library.ViewModels.License
{
	public class LicenseInfoWindowViewModel : ValidationSupportableViewModel
	{
		private readonly ApiManager _apiManager;
		private readonly SubscriptionAccess _subscriptions;
		private string _subscriptionStatus;
		private DateTime? _reminderExpirationDate;
		private bool _isBusy;
		/// <summary>
		/// The subscription check that is running or last ran; UpdateSubscriptionAsync hands it to
		/// any caller that arrives while it is still running.
		/// </summary>
		private Task _subscriptionUpdate;
		/// <summary>
		/// Stores version lookups per plugin code as tasks, not results, so every card for one code
		/// shares a single lookup and reuses its outcome until Clean empties the cache.
		/// </summary>
		private readonly Dictionary<string, Task<string>> _versionChecks = new Dictionary<string, Task<string>>();
		private readonly PluginManager _pluginManager;
		private readonly AuthenticationManager _authenticationManager;
		private bool _isLoginMode;
		private bool _isEditComputerNameMode;
		private string _login;
		private string _computerName;
		private UserInfo _userInfo;
		/// <summary>
		/// The saved login, kept only while the last subscription result was offline; together with
		/// UserInfo it decides AccountEmail and IsLoggedIn.
		/// </summary>
		private string _offlineAccountEmail;
		/// <summary>
		/// The last LoginView passed to LoginCommand; logout clears its password box through it.
		/// </summary>
		private LoginView _passwordOwner;
		private string _error;
		private string _commandError;
		private string _customError;
		private bool _canAddOfflineLicense;
		private bool _hasLimetExceededError;
		private bool _hasComputerBlockedError;
		private bool _hasLicenses;
		private bool _isAddLicenseMode;
		private OfflineLicenseActivatorViewModel _licenseActivator;

		/// <summary>
		/// The command lambdas wrap their handlers in RunCommandAsync, so exceptions from the
		/// handler, including a failed cast of LoginCommand's parameter to LoginView, end up in
		/// Error rather than escaping the command.
		/// </summary>
		public LicenseInfoWindowViewModel(ApiManager apiManager, PluginManager pluginManager, AuthenticationManager authenticationManager, OfflineLicenseActivatorViewModel licenseActivator, SubscriptionAccess subscriptions)
		{
			_apiManager = apiManager;
			_subscriptions = subscriptions;
			_pluginManager = pluginManager;
			_authenticationManager = authenticationManager;
			EnableLoginModeCommand = new RelayCommand(x => { IsLoginMode = true; });
			LoginCommand = new RelayCommand(async x => await RunCommandAsync(() => LoginCommandHandler((LoginView)x)));
			LogoutCommand = new RelayCommand(async x => await RunCommandAsync(LogoutCommandHandler));
			EditComputerNameCommand = new RelayCommand(x => { IsEditComputerNameMode = true; });
			SaveComputerNameCommand = new RelayCommand(async x => await RunCommandAsync(SaveComputerNameCommandHandler));
			LicenseActivator = licenseActivator;
			LicenseActivator.Activated += LicenseActivator_OnActivated;
			OnlineLicenses = new ObservableCollection<OnlineLicenseViewModel>();
			OfflineLicenses = new ObservableCollection<OfflineLicenseViewModel>();
			// Only offline licenses are watched, so HasLicenses ignores the online cards.
			OfflineLicenses.CollectionChanged += Licenses_OnCollectionChanged;
			AddLicenseCommand = new RelayCommand(x => { AddLicenseCommandHandler(); });
		}

		public ObservableCollection<OnlineLicenseViewModel> OnlineLicenses { get; }
		public ObservableCollection<OfflineLicenseViewModel> OfflineLicenses { get; }
		public ICommand EnableLoginModeCommand { get; }
		public ICommand LoginCommand { get; }
		public ICommand LogoutCommand { get; }
		public ICommand EditComputerNameCommand { get; }
		public ICommand SaveComputerNameCommand { get; }
		public ICommand AddLicenseCommand { get; }

		/// <summary>
		/// Код подписки открываемого плагина.
		/// </summary>
		public string PluginCode { get; set; }

		/// <summary>
		/// Окно управления подпиской.
		/// </summary>
		public bool SubscriptionOnly { get; set; }

		/// <summary>
		/// Подписка этого плагина разрешает работу.
		/// </summary>
		public bool HasSubscriptionAccess { get; private set; }

		/// <summary>
		/// True для модального окна напоминания: показывает дату окончания подписки.
		/// </summary>
		internal bool IsRenewalReminder { get; set; }

		public DateTime? ReminderExpirationDate
		{
			get => _reminderExpirationDate;
			private set => SetProperty(ref _reminderExpirationDate, value);
		}

		/// <summary>
		/// Access is reset before the check, so a true value from an earlier plugin cannot survive
		/// a failed or still-running check.
		/// </summary>
		public Task PrepareSubscriptionAsync(bool refresh)
		{
			HasSubscriptionAccess = false;
			return InitSubscriptionAsync(refresh, true);
		}

		public event EventHandler AccessGranted;

		/// <summary>
		/// Asked only when logging out of an account remembered for offline work; a null delegate
		/// or a false answer cancels the logout.
		/// </summary>
		internal Func<bool> ConfirmOfflineLogout { get; set; }

		public string SubscriptionStatus
		{
			get => _subscriptionStatus;
			set => SetProperty(ref _subscriptionStatus, value);
		}

		public bool IsBusy
		{
			get => _isBusy;
			set => SetProperty(ref _isBusy, value);
		}

		public Task<LicenseCheckResult> CheckSubscriptionAsync(string code, bool refresh = false)
		{
			return _subscriptions.CheckAsync(code, refresh);
		}

		/// <summary>
		/// With no saved account, the window switches to the login prompt without contacting the
		/// server; otherwise the saved login is passed along so that an offline result can still
		/// show it as the account.
		/// </summary>
		private async Task InitSubscriptionAsync(bool refresh = false, bool resumeCommand = true)
		{
			var (login, password) = _authenticationManager.GetCredentials();
			// Без сохранённого аккаунта запрос к серверу бессмыслен: сразу предлагаем вход.
			if (string.IsNullOrWhiteSpace(login) || string.IsNullOrEmpty(password))
			{
				ReminderExpirationDate = null;
				UserInfo = null;
				Login = null;
				IsLoginMode = true;
				// A LicenseCheckResult is created only to get the message text for this status.
				SubscriptionStatus = new LicenseCheckResult { Status = "authentication-required" }.Message;
				OnlineLicenses.Clear();
				HasSubscriptionAccess = false;
				// Even when signed out, the installed product for this plugin is still shown as a
				// card.
				AddInstalledSubscriptionCard(_pluginManager.GetInstalledSubscriptionProduct(PluginCode));
				return;
			}
			Login = login;
			await UpdateSubscriptionAsync(() => _subscriptions.CheckAsync(PluginCode, refresh), login, resumeCommand);
		}

		private Task LoginSubscriptionAsync(string login, string password)
		{
			return UpdateSubscriptionAsync(() => _subscriptions.SignInAsync(login, password, PluginCode));
		}

		/// <summary>
		/// While a check is running, a second call gets the running task back, and its own check,
		/// login and resumeCommand are not used.
		/// </summary>
		private Task UpdateSubscriptionAsync(Func<Task<LicenseCheckResult>> check, string savedLogin = null, bool resumeCommand = true)
		{
			// Пока идёт проверка, повторная лишь ждёт первую.
			if (_subscriptionUpdate != null && !_subscriptionUpdate.IsCompleted)
				return _subscriptionUpdate;
			_subscriptionUpdate = UpdateSubscriptionCoreAsync(check, savedLogin, resumeCommand);
			return _subscriptionUpdate;
		}

		private async Task UpdateSubscriptionCoreAsync(Func<Task<LicenseCheckResult>> check, string savedLogin, bool resumeCommand)
		{
			IsBusy = true;
			SubscriptionStatus = new LicenseCheckResult { Status = "checking" }.Message;
			// The code is captured before awaiting; if PluginCode changes in the meantime (another
			// plugin or Clean), the result is discarded, though IsBusy is still cleared in
			// finally.
			var code = PluginCode;
			try
			{
				var result = await check();
				if (PluginCode != code)
					return;
				// When the server sends no message, an offline result shows the offline-through
				// date in dd.MM.yyyy format, and an online result shows a plain confirmation.
				SubscriptionStatus = result.Message ?? (result.IsOffline ? $"Работа без связи с сервером разрешена до {result.OfflineThroughDate:dd.MM.yyyy}" : "Подписка подтверждена.");
				HasSubscriptionAccess = result.Allowed;
				// The expiration date is shown only in the reminder window, and only when
				// SubscriptionReminders.InPeriod accepts the result for today.
				ReminderExpirationDate = IsRenewalReminder && SubscriptionReminders.InPeriod(result, DateTime.Today, false) ? result.ExpirationDate : null;
				// An offline result keeps the saved login as the account email; an online result
				// clears it, so AccountEmail then comes from the server profile.
				SetAccount(_subscriptions.UserInfo, result.IsOffline ? savedLogin : null);
				// Being logged in closes the login form and the two authentication statuses open
				// it; any other status leaves the mode unchanged.
				if (IsLoggedIn)
					IsLoginMode = false;
				else if (result.Status == "authentication-required" || result.Status == "authentication-error")
					IsLoginMode = true;
				// Error is assigned after IsLoginMode, because changing that mode clears Error. An
				// allowed result or trial-unavailable shows no error.
				Error = result.Allowed || result.Status == "trial-unavailable" ? null : result.Message;
				// The cards are rebuilt from scratch on every check that finishes for the current
				// plugin.
				OnlineLicenses.Clear();
				HasComputerBlockedError = UserInfo?.HasComputerBlockedError == true;
				HasLimetExceededError = UserInfo?.HasLimetExceededError == true;
				CustomError = result.Message;
				var installedSubscription = _pluginManager.GetInstalledSubscriptionProduct(code);
				if (UserInfo != null)
				{
					ComputerName = UserInfo.ComputerName;
					// Only licenses for the current code become cards; if the product is not
					// installed, the card is named after the code.
					foreach (var license in UserInfo.SubscriptionLicenses.Where(x => x.ProgramCode == code))
					{
						var plugin = new PluginInfo
						{
							Code = license.ProgramCode,
							Name = installedSubscription?.Name ?? license.ProgramCode,
							Version = installedSubscription?.Version,
							Url = installedSubscription?.Url,
							Owner = UserInfo.Company,
							LicenseType = license.LicenseType,
							ExpirationDate = license.ExpirationDate,
							SpentTrial = license.TrialUnavailable ? "used" : ""
						};
						var card = new OnlineLicenseViewModel(_pluginManager);
						// InitAsync and RefreshVersionAsync are not awaited, so cards fill in
						// their data in the background while the loop continues.
						card.InitAsync(plugin, GetSubscriptionTokenAsync, result.IsOffline ? result.OfflineThroughDate : (DateTime?)null);
						OnlineLicenses.Add(card);
						card.RefreshVersionAsync(CheckVersionAsync);
					}
				}
				else if (code == "3578" && result.Allowed && result.IsOffline && result.OfflineThroughDate.HasValue)
				{
					var offlineThrough = result.OfflineThroughDate.Value;
					AddSubscriptionCard(new PluginInfo
					{
						Code = code,
						Name = installedSubscription?.Name ?? "BD Deviation",
						Version = installedSubscription?.Version,
						Url = installedSubscription?.Url,
						ExpirationDate = result.ExpirationDate ?? offlineThrough
					}, offlineThrough);
				}
				// This does nothing if a license card was already added above.
				AddInstalledSubscriptionCard(installedSubscription);
				// Logout calls this with resumeCommand false, so its re-check never raises
				// AccessGranted.
				if (resumeCommand && result.Allowed)
					AccessGranted?.Invoke(this, EventArgs.Empty);
			}
			catch (Exception)
			{
				// Any failure in the check or in building the cards is shown as a server error;
				// HasSubscriptionAccess keeps its previous value.
				SubscriptionStatus = new LicenseCheckResult { Status = "server-error" }.Message;
				Error = SubscriptionStatus;
			}
			finally
			{
				IsBusy = false;
			}
		}

		/// <summary>
		/// Adds a card only when the list is empty, metadata exists and it belongs to the current
		/// plugin, so it never duplicates a license card.
		/// </summary>
		private void AddInstalledSubscriptionCard(PluginInfo metadata)
		{
			if (OnlineLicenses.Count > 0 || metadata == null || metadata.Code != PluginCode)
				return;
			AddSubscriptionCard(new PluginInfo
			{
				Code = metadata.Code,
				Name = metadata.Name,
				Version = metadata.Version,
				Url = metadata.Url,
				LicenseType = "installed"
			}, null);
		}

		// Карточка в разделе подписки: переход в личный кабинет с подтверждённым токеном и проверка версии релиза.
		private void AddSubscriptionCard(PluginInfo plugin, DateTime? offlineThrough)
		{
			var card = new OnlineLicenseViewModel(_pluginManager);
			// With no server profile, the token provider returns null instead of forcing a server
			// check through GetSubscriptionTokenAsync.
			card.InitAsync(plugin, () => UserInfo == null ? Task.FromResult((string)null) : GetSubscriptionTokenAsync(), offlineThrough);
			OnlineLicenses.Add(card);
			card.RefreshVersionAsync(CheckVersionAsync);
		}

		// Один код проверяется не более одного раза.
		private Task<string> CheckVersionAsync(PluginInfo plugin)
		{
			if (!_versionChecks.TryGetValue(plugin.Code, out var check))
			{
				check = _pluginManager.GetLatestVersionAsync(plugin);
				_versionChecks.Add(plugin.Code, check);
			}
			return check;
		}

		/// <summary>
		/// Forces a refreshed check before reading the token; if no token is available it throws,
		/// and the message is meant for the user.
		/// </summary>
		private async Task<string> GetSubscriptionTokenAsync()
		{
			await _subscriptions.CheckAsync(PluginCode, true);
			var token = _subscriptions.UserInfo?.AccessToken;
			if (string.IsNullOrWhiteSpace(token))
				throw new InvalidOperationException("Для перехода в личный кабинет требуется подключение к серверу.");
			return token;
		}

		public bool IsLoginMode
		{
			get => _isLoginMode;
			set
			{
				// Error is cleared only when the mode actually changes value.
				if (SetProperty(ref _isLoginMode, value))
					Error = null;
			}
		}

		public string Error
		{
			get => _error;
			set => SetProperty(ref _error, value);
		}

		/// <summary>
		/// Ошибка исполнения команды.
		/// </summary>
		public string CommandError
		{
			get => _commandError;
			private set => SetProperty(ref _commandError, value);
		}

		/// <summary>
		/// Exceptions never leave this method. Error is always set; CommandError stays null in
		/// login mode.
		/// </summary>
		private async Task RunCommandAsync(Func<Task> execute)
		{
			CommandError = null;
			try
			{
				await execute();
			}
			catch (Exception exception)
			{
				// В режиме входа сообщение показывает страница входа: одного сообщения достаточно.
				Error = exception.Message;
				CommandError = IsLoginMode ? null : Error;
			}
		}

		public string CustomError
		{
			get => _customError;
			set => SetProperty(ref _customError, value);
		}

		public bool IsEditComputerNameMode
		{
			get => _isEditComputerNameMode;
			set => SetProperty(ref _isEditComputerNameMode, value);
		}

		public string Login
		{
			get => _login;
			set => SetProperty(ref _login, value);
		}

		public string ComputerName
		{
			get => _computerName;
			set => SetProperty(ref _computerName, value);
		}

		public UserInfo UserInfo
		{
			get => _userInfo;
			// Assigning UserInfo directly also clears the remembered offline email.
			set => SetAccount(value, null);
		}

		/// <summary>
		/// The non-short-circuit | makes SetProperty run even when the email changed. For example,
		/// if UserInfo stays null and the email goes from null to the saved login, SetProperty
		/// returns false, offlineChanged is true, and both dependent properties are still notified.
		/// </summary>
		private void SetAccount(UserInfo online, string offlineEmail)
		{
			var offlineChanged = _offlineAccountEmail != offlineEmail;
			_offlineAccountEmail = offlineEmail;
			if (SetProperty(ref _userInfo, online) | offlineChanged)
			{
				OnPropertyChanged(() => AccountEmail);
				OnPropertyChanged(() => IsLoggedIn);
			}
		}

		/// <summary>
		/// Имя аккаунта: серверный профиль, а без связи — последняя авторизованная почта.
		/// </summary>
		public string AccountEmail => UserInfo?.Email ?? _offlineAccountEmail;

		/// <summary>
		/// Вход выполнен: либо подтверждён сервером, либо сохранён для работы без связи.
		/// </summary>
		public bool IsLoggedIn => UserInfo != null || _offlineAccountEmail != null;

		public bool HasLicenses
		{
			get => _hasLicenses;
			set => SetProperty(ref _hasLicenses, value);
		}

		public OfflineLicenseActivatorViewModel LicenseActivator
		{
			get => _licenseActivator;
			set => SetProperty(ref _licenseActivator, value);
		}

		public bool IsAddLicenseMode
		{
			get => _isAddLicenseMode;
			set => SetProperty(ref _isAddLicenseMode, value);
		}

		public bool CanAddOfflineLicense
		{
			get => _canAddOfflineLicense;
			set => SetProperty(ref _canAddOfflineLicense, value);
		}

		public bool HasLimetExceededError
		{
			get => _hasLimetExceededError;
			set => SetProperty(ref _hasLimetExceededError, value);
		}

		public bool HasComputerBlockedError
		{
			get => _hasComputerBlockedError;
			set => SetProperty(ref _hasComputerBlockedError, value);
		}

		/// <summary>
		/// Subscription mode always re-checks with refresh. The other mode does nothing if a
		/// profile is already loaded or a saved credential is null.
		/// </summary>
		public async Task Init()
		{
			if (SubscriptionOnly)
			{
				await InitSubscriptionAsync(true);
				return;
			}
			if (UserInfo != null)
				return;

			var (login, password) = _authenticationManager.GetCredentials();
			if (login == null || password == null)
				return;

			await LoginAsync(login, password);
		}

		/// <summary>
		/// Setting PluginCode to null also makes any check still running discard its result.
		/// </summary>
		public void Clean()
		{
			PluginCode = null;
			_versionChecks.Clear();
		}

		/// <summary>
		/// Only AuthenticationException is caught here; other exceptions reach the caller, which is
		/// RunCommandAsync for the command or the caller of Init.
		/// </summary>
		private async Task LoginAsync(string login, string password)
		{
			try
			{
				HasLimetExceededError = false;
				HasComputerBlockedError = false;
				foreach (var activatedPlugin in _pluginManager.GetActivatedPlugins())
				{
					if (PluginCode == null || PluginCode == activatedPlugin.Code)
					{
						var license = new OfflineLicenseViewModel(_pluginManager);
						license.Init(activatedPlugin);
						// Keeps licenses that are valid or expired no more than 183 days ago: a
						// license 200 days past gives 200 > 183 and is dropped, while a future
						// date gives a negative value and is kept.
						if ((int)(DateTime.Today - license.ExpirationDate).TotalDays <= 183)
							OfflineLicenses.Add(license);
					}
				}
				InitLicenseActivator();

				// Offline cards and the activator are set up before this call, so they appear even
				// if login fails.
				UserInfo = await _apiManager.Login(login, password);
				IsLoginMode = false;
				ComputerName = UserInfo.ComputerName;
				foreach (var activatedPlugin in UserInfo.Licenses)
				{
					if (PluginCode == null || PluginCode == activatedPlugin.Code)
					{
						var license = new OnlineLicenseViewModel(_pluginManager);
						license.Init(activatedPlugin, GetAccessToken);
						OnlineLicenses.Add(license);
					}
				}
				Error = null;
				// The computer-limit error takes precedence over the blocked-computer error.
				if (UserInfo.HasLimetExceededError)
				{
					CustomError = "Работа с плагином по онлайн лицензии доступна не более чем с 4-х ПК. К вашему аккаунту уже привязано 4 других ПК. Если вы обновили компьютер или решили работать с другого ПК, перейдите в личный кабинет и отредактируйте список ПК для работы.";
					HasLimetExceededError = true;
				}
				else if (UserInfo.HasComputerBlockedError)
				{
					CustomError = "Ранее в личном кабинете вы заблокировали работу с этого ПК. Если блокировка была случайной, свяжитесь с технической поддержкой.";
					HasComputerBlockedError = true;
				}
				else
					CustomError = null;
				// Credentials are saved only after a login that did not throw.
				_authenticationManager.SaveCreadentials(login, password);
			}
			catch (AuthenticationException exception)
			{
				Error = exception.Message;
			}
		}

		/// <summary>
		/// Logs in again, synchronously, with the stored credentials to get a fresh token; this
		/// replaces UserInfo, so property notifications fire. Returns null when there is no profile
		/// or no stored credentials.
		/// </summary>
		private string GetAccessToken()
		{
			if (UserInfo == null)
				return null;

			var (login, password) = _authenticationManager.GetCredentials();
			if (login == null || password == null)
				return null;

			UserInfo = _apiManager.Login(login, password).GetAwaiter().GetResult();
			return UserInfo.AccessToken;
		}

		/// <summary>
		/// The password is read from the view when the command runs instead of being bound to a
		/// property.
		/// </summary>
		private async Task LoginCommandHandler(LoginView userControl)
		{
			_passwordOwner = userControl;
			var login = Login;
			var password = _passwordOwner.GetPassword();
			if (SubscriptionOnly)
				await LoginSubscriptionAsync(login, password);
			else
				await LoginAsync(login, password);
		}

		/// <summary>
		/// In subscription mode, logout is ignored while busy, and a server-backed account is
		/// re-checked first; an offline-remembered account needs confirmation. A sign-out failure
		/// is reported as storage-error, but the local reset below still runs.
		/// </summary>
		private async Task LogoutCommandHandler()
		{
			if (SubscriptionOnly)
			{
				if (IsBusy)
					return;
				// Сессия входа и текущая проверка могут пересечься: сначала дождаться её, чтобы не стереть только что сохранённый вход.
				if (UserInfo != null)
				{
					var code = PluginCode;
					await InitSubscriptionAsync(true, false);
					if (PluginCode != code)
						return;
				}
				if (_offlineAccountEmail != null && ConfirmOfflineLogout?.Invoke() != true)
					return;
				ReminderExpirationDate = null;
				HasSubscriptionAccess = false;
				try
				{
					await _subscriptions.SignOutAsync();
					SubscriptionStatus = new LicenseCheckResult { Status = "authentication-required" }.Message;
				}
				catch (Exception)
				{
					CommandError = SubscriptionStatus = new LicenseCheckResult { Status = "storage-error" }.Message;
				}
			}
			// Runs in both modes; the id is null when there is no server profile.
			await _apiManager.Logout(UserInfo?.Id);
			UserInfo = null;
			Login = null;
			IsLoginMode = false;
			IsEditComputerNameMode = false;
			Error = null;
			CustomError = null;
			OnlineLicenses.Clear();
			HasLimetExceededError = false;
			HasComputerBlockedError = false;
			if (SubscriptionOnly)
				AddInstalledSubscriptionCard(_pluginManager.GetInstalledSubscriptionProduct(PluginCode));
			_passwordOwner?.ResetPassword();
			// Saved credentials are reset here only outside subscription mode.
			if (!SubscriptionOnly)
				_authenticationManager.ResetCredentials();
		}

		/// <summary>
		/// In subscription mode, a missing profile, a blocked computer or an exceeded limit stops
		/// the save with the check message, and any exception becomes a server error; in both cases
		/// edit mode stays on.
		/// </summary>
		private async Task SaveComputerNameCommandHandler()
		{
			if (SubscriptionOnly)
			{
				// Перед сменой ПК обязательна живая проверка: карточка могла открыться по локальной подписке без связи.
				try
				{
					var checkResult = await _subscriptions.CheckAsync(PluginCode, true);
					if (_subscriptions.UserInfo == null || _subscriptions.UserInfo.HasComputerBlockedError || _subscriptions.UserInfo.HasLimetExceededError)
					{
						SubscriptionStatus = CommandError = checkResult.Message;
						return;
					}
					await _apiManager.SaveComputerName(ComputerName);
					ComputerName = (await _apiManager.GetUserInfo()).ComputerName;
					IsEditComputerNameMode = false;
				}
				catch (Exception)
				{
					CommandError = SubscriptionStatus = new LicenseCheckResult { Status = "server-error" }.Message;
				}
				return;
			}
			// Outside subscription mode, exceptions go to RunCommandAsync.
			await _apiManager.SaveComputerName(ComputerName);
			UserInfo = await _apiManager.GetUserInfo();
			ComputerName = UserInfo.ComputerName;
			IsEditComputerNameMode = false;
		}

		private void AddLicenseCommandHandler()
		{
			InitLicenseActivator();
			IsAddLicenseMode = true;
		}

		/// <summary>
		/// Tries the online license first when credentials are saved, then the activated offline
		/// plugin, and returns "unknown" when neither is found.
		/// </summary>
		public async Task<string> CheckLicenseAsync(string code)
		{
			var (login, password) = _authenticationManager.GetCredentials();
			if (login != null && password != null)
			{
				var state = await CheckOnlineLicense(login, password, code);
				if (state != null)
					return state;
			}
			return CheckOfflineLicense(code) ?? "unknown";
		}

		/// <summary>
		/// A failed silent login is swallowed and returns null, which makes the caller fall back to
		/// the offline check.
		/// </summary>
		private async Task<string> CheckOnlineLicense(string login, string password, string code)
		{
			var userInfo = UserInfo;
			if (userInfo == null)
			{
				try
				{
					userInfo = await _apiManager.Login(login, password);
				}
				catch
				{
				}
			}
			return userInfo == null ? null : CheckLicense(userInfo.Licenses.SingleOrDefault(x => x.Code == code));
		}

		private string CheckOfflineLicense(string code)
		{
			var pluginInfo = _pluginManager.GetActivatedPlugin(code);
			return CheckLicense(pluginInfo);
		}

		/// <summary>
		/// For example, expiry in 20 days gives "expiring" because 20 &lt; 31, expiry today also
		/// gives "expiring", 40 days gives "success", and yesterday gives "expired". A null plugin
		/// returns null.
		/// </summary>
		private string CheckLicense(PluginInfo pluginInfo)
		{
			if (pluginInfo == null)
				return null;
			if (pluginInfo.ExpirationDate < DateTime.Today)
				return "expired";
			if ((pluginInfo.ExpirationDate - DateTime.Today).TotalDays < 31)
				return "expiring";
			return "success";
		}

		/// <summary>
		/// Passes the codes of offline licenses already listed, plus the current plugin code. The
		/// add form opens by itself only when a specific plugin is open and something can be
		/// activated.
		/// </summary>
		private void InitLicenseActivator()
		{
			var codes = OfflineLicenses.Select(x => x.Code).ToArray();
			LicenseActivator.Init(codes, PluginCode);
			CanAddOfflineLicense = LicenseActivator.Plugins.Length > 0;
			if (CanAddOfflineLicense && PluginCode != null)
				IsAddLicenseMode = true;
		}

		/// <summary>
		/// Each activation adds a card and closes the add form.
		/// </summary>
		private void LicenseActivator_OnActivated(object sender, PluginInfo plugin)
		{
			var license = new OfflineLicenseViewModel(_pluginManager);
			license.Init(plugin);
			OfflineLicenses.Add(license);
			IsAddLicenseMode = false;
		}

		private void Licenses_OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			HasLicenses = OfflineLicenses.Count > 0;
		}
	}
}
