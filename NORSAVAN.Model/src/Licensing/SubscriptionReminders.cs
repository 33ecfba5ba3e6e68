/*
 * Decides when to show a subscription-expiry reminder for an account and records each showing in a
 * small per-account file. ShowIfDue checks the reminder window and consults a cached or
 * file-loaded History. If a reminder is due, it passes display an action that stamps the day and
 * writes the file. File errors are traced and otherwise ignored.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace NORSAVAN.Model.Licensing
{
    public sealed class SubscriptionReminders
    {
        private readonly string _directory;
        private readonly Func<DateTime> _today;
        /// <summary>
        /// Account and history from the last file read, used to skip file access when nothing is
        /// due.
        /// </summary>
        private string _account;
        private History _history;

        public SubscriptionReminders(string directory, Func<DateTime> today = null)
        { _directory = directory; _today = today ?? (() => DateTime.Today); }

        public static bool InPeriod(LicenseCheckResult result, DateTime today, bool startup)
        {
            if (!result.Allowed || result.ExpirationDate == null) return false;
            int left = (result.ExpirationDate.Value.Date - today.Date).Days;
            // Startup reminders begin 10 days before expiration and others 19, and the expiration
            // day itself still counts, since left is 0.
            return left >= 0 && left <= (startup ? 10 : 19);
        }

        public void ShowIfDue(string account, LicenseCheckResult result, bool startup, Action<Action> display)
        {
            var today = _today().Date;
            if (string.IsNullOrWhiteSpace(account) || !InPeriod(result, today, startup)) return;
            // Normalised so that differences in spacing and case map to one file.
            account = account.Trim().ToUpperInvariant();
            // Days since DateTime.MinValue, the unit stored in the file.
            int day = (int)(today.Date.Ticks / TimeSpan.TicksPerDay);
            int expiration = (int)(result.ExpirationDate.Value.Date.Ticks / TimeSpan.TicksPerDay);
            if (_account == account && !_history.Due(day, expiration, startup)) return;
            try
            {
                Directory.CreateDirectory(_directory);
                // The file is opened exclusively and stays open while display runs. The recording
                // action writes through this stream, so display must invoke it before returning.
                using (var file = new FileStream(AccountPath(account), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                {
                    var history = History.Read(file, expiration);
                    _account = account; _history = history;
                    if (!history.Due(day, expiration, startup)) return;
                    display(() =>
                    {
                        history.LastShown = (int)(_today().Date.Ticks / TimeSpan.TicksPerDay);
                        history.StartupShown = history.StartupShown || startup;
                        _history = history;
                        try
                        {
                            // Writes 9 bytes, the expiration, the last day and the startup flag,
                            // which matches the length Read accepts, and truncates any longer
                            // content.
                            using (var write = new BinaryWriter(file)) { file.Position = 0; write.Write(expiration); write.Write(history.LastShown); write.Write(history.StartupShown); file.SetLength(file.Position); }
                        }
                        catch (Exception writeError) when (IsHistoryError(writeError)) { Trace.TraceWarning("Subscription reminder save: {0}", writeError.GetType().Name); }
                    });
                }
            }
            catch (Exception error) when (IsHistoryError(error)) { Trace.TraceInformation("Subscription reminder history: {0}", error.GetType().Name); }
        }

        private static bool IsHistoryError(Exception error) =>
            error is System.IO.IOException || error is UnauthorizedAccessException || error is System.Security.SecurityException;

        /// <summary>
        /// The file name is the hex SHA-256 of the normalised account, so the account itself does
        /// not appear in the path.
        /// </summary>
        private string AccountPath(string account)
        {
            using (var sha = SHA256.Create())
            {
                byte[] bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(account));
                return Path.Combine(_directory, BitConverter.ToString(bytes).Replace("-", "") + ".dat");
            }
        }

        private struct History
        {
            internal int Expiration, LastShown;
            internal bool StartupShown;
            /// <summary>
            /// A new expiration is always due. A reminder is never due twice in a day, nor again at
            /// startup once a startup reminder was shown. Otherwise it is due daily within the last
            /// 10 days and every 5 days before that. Example: with expiration day 100 and last
            /// shown 82, day 85 is not due, day 87 is, and from day 90 every day is.
            /// </summary>
            internal bool Due(int day, int expiration, bool startup)
            {
                if (Expiration != expiration) return true;
                if (LastShown >= day || startup && StartupShown) return false;
                return expiration - day <= 10 || day - LastShown >= 5;
            }
            /// <summary>
            /// A file that is not exactly 9 bytes, holds another expiration, or has a last day
            /// outside 1..expiration yields an empty history for the given expiration. The reader
            /// leaves the stream open.
            /// </summary>
            internal static History Read(Stream file, int expiration)
            {
                var h = new History { Expiration = expiration };
                if (file.Length != 9) return h;
                using (var r = new BinaryReader(file, Encoding.UTF8, true))
                {
                    if (r.ReadInt32() != expiration) return h;
                    int last = r.ReadInt32();
                    if (last <= 0 || last > expiration) return h;
                    h.LastShown = last; h.StartupShown = r.ReadBoolean();
                }
                return h;
            }
        }
    }
}
