/*
 * Decides whether the product may run by combining an online subscription lookup with a locally
 * stored state that allows work for nine days after the last online check. CheckAsync runs calls
 * one at a time through a one-slot semaphore and loads the stored state once. It contacts the
 * server at most once per day and credential set unless a refresh is requested, then hands the
 * cached state to Evaluate, which picks a license and derives the status. Successful lookups are
 * saved through the store, authentication, block and response failures delete it, and storage
 * exceptions become storage-error.
 */
using NORSAVAN.Model.Exceptions;
using NORSAVAN.Model.Managers;
using System;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace NORSAVAN.Model.Licensing
{
    public sealed class SubscriptionManager
    {
        private readonly ISubscriptionApi _api;
        private readonly ISubscriptionStore _store;
        private readonly Func<string> _computerId;
        private readonly Func<DateTime> _today;
        private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);
        private SubscriptionState _state;
        private bool _loaded;
        /// <summary>
        /// Inputs of the last server attempt, which _failure holds the outcome of; a call with the
        /// same day and credentials reuses that outcome instead of calling the server again.
        /// </summary>
        private string _attemptEmail, _attemptPassword, _attemptComputer;
        private DateTime? _attemptDate;
        private string _failure;
        private bool _offline;
        /// <summary>
        /// Counts finished server attempts, so a refresh can tell whether another caller already
        /// checked while it waited on the gate.
        /// </summary>
        private long _completedOnlineChecks;

        public SubscriptionManager(ISubscriptionApi api, ISubscriptionStore store, Func<string> computerId, Func<DateTime> today = null)
        {
            _api = api;
            _store = store;
            _computerId = computerId;
            _today = today ?? (() => DateTime.Today);
        }

        public UserInfo UserInfo { get; private set; }

        public async Task<LicenseCheckResult> CheckAsync(string email, string password, string code, bool refresh = false)
        {
            // These argument checks return before the gate is taken, so they never touch shared
            // state.
            if (string.IsNullOrWhiteSpace(code)) return Result("invalid-arguments");
            if (string.IsNullOrWhiteSpace(email) || string.IsNullOrEmpty(password))
                return Result("authentication-required");
            email = email.Trim();
            // Read before waiting on the gate: if the count changes meanwhile, a concurrent check
            // has already gone to the server and this refresh reuses its result.
            long observedOnlineCheck = Interlocked.Read(ref _completedOnlineChecks);
            await _gate.WaitAsync().ConfigureAwait(false);
            try
            {
                DateTime today = _today().Date;
                string computer = _computerId();
                if (string.IsNullOrWhiteSpace(computer)) return Result("computer-id-unavailable");
                // The store is read only on the first call, and later calls work on the in-memory
                // state.
                Load();
                // State belonging to another account or computer is dropped in memory only, and
                // the stored copy stays until it is overwritten or deleted.
                if (!Matches(email, computer)) _state = null;
                // A local date before the last recorded run fails at once unless a refresh is
                // sending the check to the server.
                if (!refresh && _state != null && today < _state.LastRunDate) return Result("date-error");
                // The && binds first. A refresh contacts the server only if no other check
                // finished since the counter was read, and any change of day, email, password or
                // computer also forces a call.
                if (refresh && observedOnlineCheck == _completedOnlineChecks ||
                    _attemptDate != today || _attemptEmail != email || _attemptPassword != password || _attemptComputer != computer)
                {
                    _attemptDate = today; _attemptEmail = email; _attemptPassword = password; _attemptComputer = computer;
                    // These are the defaults: if the call throws an exception that is not caught
                    // here, the attempt stays recorded with server-error and UserInfo stays null.
                    _failure = "server-error"; _offline = false; UserInfo = null;
                    try
                    {
                        // An unavailable server leaves _failure null and sets _offline, so
                        // Evaluate runs on the stored state. Authentication and response errors
                        // delete the state, and the counter rises however the call ends.
                        var info = await _api.GetSubscriptionInfo(email, password, computer).ConfigureAwait(false);
                        // The date is read again because the awaited call may cross midnight.
                        today = _today().Date;
                        UserInfo = info; _failure = null;
                        if (info.HasComputerBlockedError || info.HasLimetExceededError)
                        {
                            Invalidate();
                            _failure = info.HasComputerBlockedError
                                ? "computer-blocked"
                                : "computer-limit";
                        }
                        else if (info.ServerDate == null)
                        {
                            Invalidate();
                            _failure = "server-date-unavailable";
                        }
                        else if (today.Date < info.ServerDate.Value.Date)
                        {
                            // The server date is ahead of the local date, so the cached state is
                            // kept but not refreshed or saved.
                            _failure = "date-error";
                        }
                        else
                        {
                            // Only a complete, date-consistent answer replaces and persists the
                            // state, and it restarts the offline window from the server's date.
                            _state = new SubscriptionState
                            {
                                Email = email,
                                ComputerId = computer,
                                LastOnlineDate = info.ServerDate.Value.Date,
                                LastRunDate = today,
                                Licenses = info.SubscriptionLicenses
                            };
                            _store.Save(_state);
                        }
                    }
                    catch (LicenseServerUnavailableException) { _failure = null; _offline = true; }
                    catch (AuthenticationException) { Invalidate(); _failure = "authentication-error"; }
                    catch (LicenseServerResponseException) { Invalidate(); _failure = "server-error"; }
                    finally { Interlocked.Increment(ref _completedOnlineChecks); }
                }
                // A recorded failure returns at once; otherwise the license is judged on a freshly
                // read date.
                if (_failure != null) return Result(_failure);
                return Evaluate(code, _today().Date);
            }
            catch (Exception ex) when (IsStorageError(ex))
            {
                // Exceptions from the store anywhere above, including Save inside the server
                // block, end here and drop the in-memory state.
                _state = null;
                _failure = "storage-error";
                return Result(_failure);
            }
            finally { _gate.Release(); }
        }

        public async Task ClearAsync()
        {
            await _gate.WaitAsync().ConfigureAwait(false);
            try
            {
                // Forgets the account and the last attempt, so the next check calls the server.
                // _loaded stays set, so the store is not read again and the state stays empty
                // until a successful online check.
                _state = null; _attemptDate = null;
                _attemptEmail = _attemptPassword = _attemptComputer = null;
                _failure = null; UserInfo = null;
                _store.Delete();
            }
            finally { _gate.Release(); }
        }
        /// <summary>
        /// Among the licenses for the code that are free, paid or corporate and not trial-blocked,
        /// picks the one expiring last. Let d be today minus LastOnlineDate. With expiration 40
        /// days ahead, d = 3 gives success and d = 10 gives online-required; 20 days left gives
        /// expiring, and one day past expiration gives expired.
        /// </summary>
        private LicenseCheckResult Evaluate(string code, DateTime today)
        {
            if (_state == null) return Result("online-required");
            if (today < _state.LastRunDate || today < _state.LastOnlineDate) return Result("date-error");
            var candidates = _state.Licenses.Where(x => x.ProgramCode == code).ToArray();
            var license = candidates.Where(x => !x.TrialUnavailable &&
                (x.LicenseType == "free" || x.LicenseType == "paid" || x.LicenseType == "corporate"))
                .OrderByDescending(x => x.ExpirationDate).FirstOrDefault();
            if (license == null) return Result(candidates.Any(x => x.TrialUnavailable) ? "trial-unavailable" : "not-licensed");
            var status = today > license.ExpirationDate ? "expired" :
                (today - _state.LastOnlineDate).Days >= 10 ? "online-required" :
                (license.ExpirationDate - today).Days < 31 ? "expiring" : "success";
            var result = Result(status);
            result.ExpirationDate = license.ExpirationDate;
            // The offline allowance ends on LastOnlineDate plus 9, the last day with d below 10,
            // or at expiration if that comes first.
            result.OfflineThroughDate = new[] { license.ExpirationDate, _state.LastOnlineDate.AddDays(9) }.Min();
            // Only permitted runs move LastRunDate forward and save it, and this is the date the
            // rollback checks compare against.
            if (result.Allowed && today > _state.LastRunDate)
            {
                _state.LastRunDate = today; _store.Save(_state); result.LastRunDate = today;
            }
            return result;
        }

        /// <summary>
        /// Every result carries the offline flag and, when a state exists, its dates.
        /// </summary>
        private LicenseCheckResult Result(string status) => new LicenseCheckResult
        {
            Status = status, IsOffline = _offline, LastOnlineDate = _state?.LastOnlineDate, LastRunDate = _state?.LastRunDate
        };
        /// <summary>
        /// Both the email and the computer id are compared case-insensitively.
        /// </summary>
        private bool Matches(string email, string computer) => _state != null &&
            string.Equals(_state.Email, email, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(_state.ComputerId, computer, StringComparison.OrdinalIgnoreCase);
        private void Load()
        {
            if (_loaded) return;
            _loaded = true;
            _state = _store.Read();
        }
        /// <summary>
        /// Clears the in-memory state and the stored copy together.
        /// </summary>
        private void Invalidate() { _state = null; _store.Delete(); }
        private static bool IsStorageError(Exception ex) =>
            ex is System.IO.IOException || ex is UnauthorizedAccessException ||
            ex is CryptographicException || ex is SecurityException;
    }
}
