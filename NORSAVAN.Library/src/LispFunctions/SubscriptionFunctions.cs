/*
 * Gives AutoLISP and C# commands one subscription check for the plugin, and registers the
 * extension's initializer and command classes with the host. Each LISP entry point validates its
 * arguments with Arguments and resolves SubscriptionAccess from the Autofac container configured
 * in the static constructor. It returns a LicenseCheckResult that Buffer flattens into a list of
 * (name value) pairs. EnsureAccess and ShowStartupReminder route through SubscriptionCommandGate,
 * which may show the subscription window or a renewal reminder tracked by the shared Reminders
 * store. ShowSubscription prepares the window's view model first and checks access again after it
 * closes.
 */
using NORSAVAN.Library.Autofac;
using NORSAVAN.Library.Licensing;
using NORSAVAN.Library.ViewModels.License;
using NORSAVAN.Library.Views.License;
using NORSAVAN.Model.Licensing;
using System;
using System.Collections.Generic;
using Teigha.DatabaseServices;
using Teigha.Runtime;

[assembly: ExtensionApplication(typeof(NORSAVAN.Library.Nano25.NorsaVanInitializer))]
[assembly: CommandClass(typeof(NORSAVAN.Library.LispFunctions.SubscriptionFunctions))]
[assembly: CommandClass(typeof(NORSAVAN.Library.LispFunctions.BlockAnnotationFunctions))]
[assembly: CommandClass(typeof(NORSAVAN.Library.LispFunctions.BlockProgressFunctions))]
[assembly: CommandClass(typeof(NORSAVAN.Library.LispFunctions.DeviationMoveFunctions))]
[assembly: CommandClass(typeof(NORSAVAN.Library.LispFunctions.DimensionActualDialogFunctions))]
[assembly: CommandClass(typeof(NORSAVAN.Library.LispFunctions.HostCapabilityFunctions))]
[assembly: CommandClass(typeof(NORSAVAN.Library.LispFunctions.LabelPlacementFunctions))]
[assembly: CommandClass(typeof(NORSAVAN.Library.CommandManager))]
[assembly: CommandClass(typeof(NORSAVAN.Library.Audit.AuditCommands))]
[assembly: CommandClass(typeof(NORSAVAN.Library.Nano25.NanoBlockSetFunctions))]
[assembly: CommandClass(typeof(NORSAVAN.Library.Nano25.NanoDimensionStyleFunctions))]
[assembly: CommandClass(typeof(NORSAVAN.Library.Nano25.NanoDialogDiagnostics))]
[assembly: CommandClass(typeof(NORSAVAN.Library.Nano25.NanoLispPlatformFunctions))]
[assembly: CommandClass(typeof(NORSAVAN.Library.Nano25.TrialDiagnostics))]

namespace NORSAVAN.Library.LispFunctions
{
    using System.Diagnostics;
    /// <summary>
    /// Диалог подписки и статус доступа для AutoLISP-команд.
    /// </summary>
    public class SubscriptionFunctions
    {
        /// <summary>
        /// Reminder state lives under the local application data folder. Being static, it is one
        /// store for the whole process.
        /// </summary>
        private static readonly SubscriptionReminders Reminders = new SubscriptionReminders(
            System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarvoLio", "Subscriptions", "3578", "Reminders"));

        /// <summary>
        /// The container must be configured before any Resolve call. The static constructor runs
        /// before the first use of the class, so every entry point can resolve.
        /// </summary>
        static SubscriptionFunctions()
        {
            AutofacConfig.ConfigureContainer();
        }

        [LispFunction("NORSAVAN_CheckLicense")]
        public ResultBuffer Check(ResultBuffer arguments)
        {
            // Check is the only entry point that accepts the refresh flag: a code with 1 polls
            // with refresh true. Bad arguments return a list with Status invalid-arguments instead
            // of throwing.
            if (!Arguments(arguments?.AsArray(), true, out var code, out var refresh)) return Buffer(new LicenseCheckResult { Status = "invalid-arguments" });
            return Buffer(AutofacConfig.Resolve<SubscriptionAccess>().Poll(code, refresh));
        }

        [LispFunction("NORSAVAN_WaitLicense")]
        public ResultBuffer Wait(ResultBuffer arguments)
        {
            if (!Arguments(arguments?.AsArray(), false, out var code, out var unused)) return Buffer(new LicenseCheckResult { Status = "invalid-arguments" });
            // Wait passes only the access, code and owner handle to the gate, without the window
            // and reminder callbacks that EnsureAccess supplies.
            return Buffer(SubscriptionCommandGate.Ensure(AutofacConfig.Resolve<SubscriptionAccess>(), code, OwnerHandle()));
        }

        [LispFunction("NORSAVAN_LicenseInfo")]
        public ResultBuffer ShowInfo(ResultBuffer arguments)
        {
            if (!Arguments(arguments?.AsArray(), false, out var code, out var unused)) return Buffer(new LicenseCheckResult { Status = "invalid-arguments" });
            // The info window is opened with closeWhenAllowed false, so it is shown even when
            // access is already granted.
            return Buffer(SubscriptionCommandGate.Show(() => ShowSubscription(code, false)));
        }

        [LispFunction("NORSAVAN_EnsureLicense")]
        public ResultBuffer Ensure(ResultBuffer arguments)
        {
            if (!Arguments(arguments?.AsArray(), false, out var code, out var unused)) return Buffer(new LicenseCheckResult { Status = "invalid-arguments" });
            return Buffer(EnsureAccess(code));
        }

        /// <summary>
        /// Ensures subscription access for a C# command implementation.
        /// </summary>
        public static LicenseCheckResult EnsureAccess(string code = "3578")
        {
            // The gate gets two callbacks. One shows the subscription window in command mode, and
            // the other runs the reminder logic on the result.
            var access = AutofacConfig.Resolve<SubscriptionAccess>();
            return SubscriptionCommandGate.Ensure(
                access,
                code,
                OwnerHandle(),
                () => ShowSubscription(code, true),
                result => ShowReminder(access, code, result, false));
        }

        internal static void ShowStartupReminder()
        {
            var access = AutofacConfig.Resolve<SubscriptionAccess>();
            // At startup only the reminder callback is given, with startup true, and the returned
            // result is discarded.
            SubscriptionCommandGate.Ensure(access, "3578", OwnerHandle(), null, result => ShowReminder(access, "3578", result, true));
        }

        /// <summary>
        /// Returns the incoming result unless a reminder is shown, in which case the result comes
        /// from the reminder window or a fresh check.
        /// </summary>
        private static LicenseCheckResult ShowReminder(SubscriptionAccess access, string code, LicenseCheckResult result, bool startup)
        {
            // Reminders apply only to the default plugin code; other codes pass the result through
            // unchanged.
            if (code != "3578") return result;
            var account = access.AccountEmail;
            var after = result;
            // Without a known account email, no reminder is tracked or shown.
            if (account != null)
            {
                Reminders.ShowIfDue(account, result, startup,
                    shown =>
                    {
                        // The expected expiration and account are passed along so ShowSubscription
                        // can drop the reminder if the view model loaded a different subscription.
                        try { after = ShowSubscription(code, false, shown, result.ExpirationDate, account); }
                        catch (System.Exception exception)
                        {
                            Trace.TraceWarning("Subscription reminder window: {0}", exception.GetType().Name);
                            // If the window fails, only the exception type is traced. Access is
                            // then checked again without refresh, so the caller still gets a
                            // current result.
                            after = SubscriptionCommandGate.WaitForResult(access.CheckAsync(code, false), OwnerHandle());
                        }
                    });
            }
            return after;
        }

        private static IntPtr OwnerHandle()
        {
            // The host's main window handle is the owner for the gate's waits and for the windows.
            using (var process = Process.GetCurrentProcess()) return process.MainWindowHandle;
        }

        /// <summary>
        /// closeWhenAllowed is true when a command is being unlocked. A non-null reminderShown
        /// marks a renewal reminder, with expiration and account being the values the reminder was
        /// raised for.
        /// </summary>
        private static LicenseCheckResult ShowSubscription(string code, bool closeWhenAllowed, Action reminderShown = null, DateTime? expiration = null, string account = null)
        {
            var context = AutofacConfig.Resolve<LicenseInfoWindowViewModel>();
            context.PluginCode = code;
            context.SubscriptionOnly = true;
            context.IsRenewalReminder = reminderShown != null;
            // The flag given to preparation is true only for the plain info window, which is
            // neither command-gated nor a reminder.
            var prepared = SubscriptionCommandGate.Prepare(
                () => context.PrepareSubscriptionAsync(!closeWhenAllowed && reminderShown == null),
                OwnerHandle());
            var access = AutofacConfig.Resolve<SubscriptionAccess>();
            // After a failed preparation the view model is cleaned. A reminder that was not
            // cancelled falls back to a fresh check; otherwise the preparation result is returned
            // as is.
            if (!prepared.Allowed)
            {
                context.Clean();
                return reminderShown != null && prepared.Status != "cancelled"
                    ? SubscriptionCommandGate.WaitForResult(access.CheckAsync(code, false), OwnerHandle())
                    : prepared;
            }

            // A reminder is dropped and access checked again when the prepared expiration or login
            // (case-insensitive) differs from what the reminder was raised for.
            if (reminderShown != null && (context.ReminderExpirationDate != expiration || !string.Equals(context.Login, account, StringComparison.OrdinalIgnoreCase)))
            {
                context.Clean();
                return SubscriptionCommandGate.WaitForResult(access.CheckAsync(code, false), OwnerHandle());
            }

            // In command mode, access that is already granted returns a poll result without
            // showing any window.
            if (closeWhenAllowed && context.HasSubscriptionAccess)
            {
                context.Clean();
                return access.Poll(code, false);
            }

            var window = new LicenseInfoWindow
            {
                DataContext = context,
                CloseWhenAllowed = closeWhenAllowed,
                IsPrepared = true
            };
            // The reminder callback fires once, after the window first renders, because the
            // handler removes itself before calling it.
            if (reminderShown != null)
            {
                EventHandler action = null;
                action = (sender, args) =>
                {
                    window.ContentRendered -= action;
                    reminderShown();
                };
                window.ContentRendered += action;
            }
            var dialogResult = Nano25.Adapters.NanoWpfInput.ShowDialog(window);
            // In command mode, any dialog result other than true reports cancelled.
            if (closeWhenAllowed && dialogResult != true) return new LicenseCheckResult { Status = "cancelled" };
            // After a reminder, a fresh non-refresh check is awaited instead of a poll.
            if (reminderShown != null) return SubscriptionCommandGate.WaitForResult(access.CheckAsync(code, false), OwnerHandle());
            return access.Poll(code, false);
        }

        /// <summary>
        /// Defaults to code 3578 with no refresh, and a null or empty argument list is valid. At
        /// most one text code is accepted, plus one integer that must be 0 or 1 when
        /// optionalRefresh is set: a code with 2 sets the code but returns false.
        /// </summary>
        private static bool Arguments(TypedValue[] values, bool optionalRefresh, out string code, out bool refresh)
        {
            code = "3578";
            refresh = false;
            if (values == null || values.Length == 0) return true;
            if (values.Length > (optionalRefresh ? 2 : 1) || values[0].TypeCode != (int)LispDataType.Text) return false;
            // A blank code string is rejected rather than replaced by the default.
            if (!(values[0].Value is string text) || string.IsNullOrWhiteSpace(text)) return false;
            code = text;
            if (values.Length == 1) return true;
            if (values[1].TypeCode != (int)LispDataType.Int16 && values[1].TypeCode != (int)LispDataType.Int32) return false;
            var parsed = Convert.ToInt32(values[1].Value, System.Globalization.CultureInfo.InvariantCulture);
            refresh = parsed == 1;
            return parsed == 0 || parsed == 1;
        }

        /// <summary>
        /// Builds a LISP list of eight (name value) pairs in fixed order. Booleans become 1 or 0,
        /// and dates become yyyy-MM-dd strings or nil.
        /// </summary>
        private static ResultBuffer Buffer(LicenseCheckResult result)
        {
            var values = new List<TypedValue> { new TypedValue((int)LispDataType.ListBegin) };
            Pair(values, "Status", result.Status);
            Pair(values, "Allowed", result.Allowed ? 1 : 0);
            Pair(values, "IsOffline", result.IsOffline ? 1 : 0);
            Pair(values, "Message", result.Message);
            Pair(values, "LastOnlineDate", Date(result.LastOnlineDate));
            Pair(values, "LastRunDate", Date(result.LastRunDate));
            Pair(values, "ExpirationDate", Date(result.ExpirationDate));
            Pair(values, "OfflineThroughDate", Date(result.OfflineThroughDate));
            values.Add(new TypedValue((int)LispDataType.ListEnd));
            return new ResultBuffer(values.ToArray());
        }

        private static string Date(DateTime? date)
        {
            return date.HasValue ? date.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) : null;
        }

        private static void Pair(List<TypedValue> values, string name, object value)
        {
            values.Add(new TypedValue((int)LispDataType.ListBegin));
            values.Add(new TypedValue((int)LispDataType.Text, name));
            // Ints are written as Int16 and any other non-null value as text. A null becomes Nil,
            // so the pair holds just the name and nil.
            values.Add(value == null ? new TypedValue((int)LispDataType.Nil) : new TypedValue(value is int ? (int)LispDataType.Int16 : (int)LispDataType.Text, value));
            values.Add(new TypedValue((int)LispDataType.ListEnd));
        }
    }
}
