using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using NORSAVAN.Model.Licensing;
using NORSAVAN.Model.Managers;

namespace NORSAVAN.Library.Licensing;

/// <summary>
/// The plug-in's one door to the subscription check: it reads the saved credentials and never
/// lets a check fault.
/// </summary>
public sealed class SubscriptionAccess
{
    const string DefaultCode = UpdaterLauncher.ApplicationCode;
    readonly SubscriptionManager _manager;
    readonly AuthenticationManager _authentication;
    readonly Dictionary<string, Task<LicenseCheckResult>> _polls = new();

    public SubscriptionAccess(SubscriptionManager manager, AuthenticationManager authentication)
    {
        _manager = manager;
        _authentication = authentication;
    }

    public UserInfo UserInfo => _manager.UserInfo;

    /// <summary>
    /// The saved login, or null when none is saved.
    /// </summary>
    public string AccountEmail => _authentication.GetCredentials().login;

    public Task<LicenseCheckResult> WarmUpAsync() => CheckAsync(DefaultCode);

    public async Task<LicenseCheckResult> CheckAsync(string code, bool refresh = false)
    {
        try
        {
            var (login, password) = _authentication.GetCredentials();
            return await _manager.CheckAsync(login, password, code, refresh).ConfigureAwait(false);
        }
        catch (Exception)
        {
            return new LicenseCheckResult { Status = "server-error" };
        }
    }

    /// <summary>
    /// Never waits: gives the finished result, or "checking" while the one check of this code
    /// runs; the next poll after that gives its result.
    /// </summary>
    public LicenseCheckResult Poll(string code, bool refresh = false)
    {
        lock (_polls)
        {
            if (_polls.TryGetValue(code, out var running))
            {
                if (!running.IsCompleted) return new LicenseCheckResult { Status = "checking" };
                _polls.Remove(code);
                if (!refresh) return running.Result;
            }
            var check = CheckAsync(code, refresh);
            if (check.IsCompleted) return check.Result;
            _polls[code] = check;
            return new LicenseCheckResult { Status = "checking" };
        }
    }

    /// <summary>
    /// Checks with the given credentials and keeps them only when the server accepted them.
    /// </summary>
    public async Task<LicenseCheckResult> SignInAsync(string login, string password, string code)
    {
        LicenseCheckResult result;
        try
        {
            result = await _manager.CheckAsync(login, password, code, true).ConfigureAwait(false);
        }
        catch (Exception)
        {
            return new LicenseCheckResult { Status = "server-error" };
        }
        if (_manager.UserInfo != null) _authentication.SaveCreadentials(login.Trim(), password);
        return result;
    }

    public async Task SignOutAsync()
    {
        _authentication.ResetCredentials();
        await _manager.ClearAsync().ConfigureAwait(false);
        lock (_polls) _polls.Clear();
    }
}
