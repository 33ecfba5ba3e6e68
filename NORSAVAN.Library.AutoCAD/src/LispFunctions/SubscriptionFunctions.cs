/*
 * Lets AutoLISP code query subscription access and have commands wait for, or prompt for, a valid
 * subscription. Each LISP entry point parses an optional plugin code, resolves SubscriptionAccess
 * from the container, and turns the LicenseCheckResult into a list of name/value pairs through
 * Buffer. EnsureAccess and ShowStartupReminder go through SubscriptionCommandGate and hand it
 * callbacks. One callback opens the licence window through ShowSubscription; the other, for the
 * default code only, shows an expiry reminder tracked by the shared Reminders store. The static
 * constructor configures the container before any member can resolve a service.
 */
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using NORSAVAN.Library.Autofac;
using NORSAVAN.Library.Licensing;
using NORSAVAN.Library.ViewModels.License;
using NORSAVAN.Library.Views.License;
using NORSAVAN.Model.Licensing;
using System;
using System.IO;
using System.Windows.Interop;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using System.Diagnostics;

namespace NORSAVAN.Library.LispFunctions
{
    public class SubscriptionFunctions
    {
        /// <summary>
        /// One store serves the whole process and lives in a folder under the user's local
        /// application data. ShowReminder asks it whether an expiry reminder is due for an account.
        /// </summary>
        private static readonly SubscriptionReminders Reminders = new(
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "GarvoLio", "Subscriptions", "3578", "Reminders"));

        static SubscriptionFunctions()
        {
            // A static constructor runs once, before the first instance or static member is used,
            // so every Resolve call below sees a configured container.
            AutofacConfig.ConfigureContainer();
        }

        [LispFunction("NORSAVAN_CheckLicense")]
        public ResultBuffer Check(ResultBuffer arguments)
        {
            // Only Check accepts the optional second refresh flag. With no arguments the default
            // code is used and refresh is false, while (NORSAVAN_CheckLicense "X" 1) polls code
            // "X" with refresh true.
            if (!Arguments(arguments?.AsArray(), true, out var code, out var refresh))
                return Buffer(new LicenseCheckResult { Status = "invalid-arguments" });

            // The polled result is returned as it is; no window or reminder is involved on this
            // path.
            return Buffer(AutofacConfig.Resolve<SubscriptionAccess>().Poll(code, refresh));
        }

        [LispFunction("NORSAVAN_WaitLicense")]
        public ResultBuffer Wait(ResultBuffer arguments)
        {
            if (!Arguments(arguments?.AsArray(), false, out var code, out _))
                return Buffer(new LicenseCheckResult { Status = "invalid-arguments" });

            // No window or reminder callbacks are passed, so the gate can only wait for access,
            // with the AutoCAD main window as owner.
            return Buffer(SubscriptionCommandGate.Ensure(
                AutofacConfig.Resolve<SubscriptionAccess>(), code, OwnerHandle()));
        }

        [LispFunction("NORSAVAN_LicenseInfo")]
        public ResultBuffer ShowInfo(ResultBuffer arguments)
        {
            if (!Arguments(arguments?.AsArray(), false, out var code, out _))
                return Buffer(new LicenseCheckResult { Status = "invalid-arguments" });

            // With closeWhenAllowed false, an allowed subscription neither skips nor closes the
            // window.
            return Buffer(SubscriptionCommandGate.Show(() => ShowSubscription(code, closeWhenAllowed: false)));
        }

        [LispFunction("NORSAVAN_EnsureLicense")]
        public ResultBuffer Ensure(ResultBuffer arguments)
        {
            if (!Arguments(arguments?.AsArray(), false, out var code, out _))
                return Buffer(new LicenseCheckResult { Status = "invalid-arguments" });

            return Buffer(EnsureAccess(code));
        }

        public static LicenseCheckResult EnsureAccess(string code = "3578")
        {
            var access = AutofacConfig.Resolve<SubscriptionAccess>();
            // The gate gets two callbacks: one opens the licence window, which is skipped or
            // closes once access is allowed, and one runs the expiry reminder on the result the
            // gate obtained.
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
            // Passing null for the window callback means startup can at most show the reminder,
            // and the returned result is discarded.
            SubscriptionCommandGate.Ensure(access, "3578", OwnerHandle(), null,
                result => ShowReminder(access, "3578", result, startup: true));
        }

        /// <summary>Show the expiry reminder when it is due for the signed-in account,
        /// then return the resulting access.</summary>
        private static LicenseCheckResult ShowReminder(SubscriptionAccess access, string code,
            LicenseCheckResult result, bool startup)
        {
            // Reminders are tracked for the default code only; any other code passes its result
            // through unchanged.
            if (code != "3578") return result;

            var account = access.AccountEmail;
            // after starts as the incoming result, so that result is returned when there is no
            // signed-in account or when ShowIfDue does not invoke the callback.
            var after = result;
            if (account != null)
            {
                Reminders.ShowIfDue(account, result, startup, shown =>
                {
                    try
                    {
                        // The expiry and account the reminder was raised for are passed on, so
                        // ShowSubscription can drop the reminder if either changed while the
                        // window was being prepared.
                        after = ShowSubscription(code, false, shown, result.ExpirationDate, account);
                    }
                    catch (System.Exception ex)
                    {
                        // A UI failure must not propagate past AutoCAD's event loop.
                        Trace.TraceWarning("Subscription reminder window: {0}", ex.GetType().Name);
                        // After a window failure, access is reloaded with a fresh asynchronous
                        // check instead of returning the earlier result.
                        after = SubscriptionCommandGate.WaitForResult(access.CheckAsync(code), OwnerHandle());
                    }
                });
            }
            return after;
        }

        /// <summary>Raw HWND of the owning window (the AutoCAD MainWindow).</summary>
        private static IntPtr OwnerHandle() =>
            Application.MainWindow.Handle;

        /// <summary>
        /// A non-null reminderShown puts the window in reminder mode. The view model is prepared
        /// first. A refusal, a stale reminder, or existing access when closeWhenAllowed is set each
        /// return without showing a window; otherwise the modal window is shown and access is read
        /// again afterwards.
        /// </summary>
        private static LicenseCheckResult ShowSubscription(string code, bool closeWhenAllowed,
            Action reminderShown = null, DateTime? expiration = null, string account = null)
        {
            var context = AutofacConfig.Resolve<LicenseInfoWindowViewModel>();
            context.PluginCode = code;
            context.SubscriptionOnly = true;
            context.IsRenewalReminder = reminderShown != null;

            // The flag given to PrepareSubscriptionAsync is true only on the information path.
            // ShowInfo passes closeWhenAllowed false with no reminder, which gives true;
            // EnsureAccess and reminders give false.
            var prepared = SubscriptionCommandGate.Prepare(
                () => context.PrepareSubscriptionAsync(!closeWhenAllowed && reminderShown is null),
                OwnerHandle());
            var access = AutofacConfig.Resolve<SubscriptionAccess>();
            if (!prepared.Allowed)
            {
                // Clean is called on each exit that does not hand the context to a window.
                context.Clean();
                if (reminderShown != null && prepared.Status != "cancelled")
                    // The reminder is best-effort: a failed preparation must not strand
                    // the command or discard fresh access.
                    return SubscriptionCommandGate.WaitForResult(access.CheckAsync(code), OwnerHandle());
                return prepared;
            }

            // The reminder applies only to the expiry and account it was raised for;
            // otherwise access is reloaded.
            if (reminderShown is not null &&
                (context.ReminderExpirationDate != expiration ||
                 !string.Equals(context.Login, account, StringComparison.OrdinalIgnoreCase)))
            {
                context.Clean();
                return SubscriptionCommandGate.WaitForResult(access.CheckAsync(code), OwnerHandle());
            }

            // On the ensure path, when access is already present, no window is shown and a poll
            // result is returned.
            if (closeWhenAllowed && context.HasSubscriptionAccess)
            {
                context.Clean();
                return access.Poll(code);
            }

            // IsPrepared tells the window that the context was already prepared above.
            var window = new LicenseInfoWindow
            {
                DataContext = context,
                CloseWhenAllowed = closeWhenAllowed,
                IsPrepared = true
            };
            if (reminderShown != null)
            {
                // rendered is declared before it is assigned so the lambda can unsubscribe itself;
                // reminderShown therefore runs once, after the window first draws its content.
                EventHandler rendered = null;
                rendered = (_, _) =>
                {
                    window.ContentRendered -= rendered;
                    reminderShown();
                };
                window.ContentRendered += rendered;
            }
            // Setting Owner to the AutoCAD main window handle makes that window own the WPF
            // dialog, which CenterOwner below relies on.
            new WindowInteropHelper(window) { Owner = Application.MainWindow.Handle };
            window.WindowStartupLocation =
                System.Windows.WindowStartupLocation.CenterOwner;
            // ShowDialog returns a nullable bool, and only true counts as acceptance.
            var accepted = window.ShowDialog();
            if (closeWhenAllowed && accepted != true)
                // Closed without acceptance: respect the choice, never re-open.
                return new LicenseCheckResult { Status = "cancelled" };
            // After a reminder a fresh asynchronous check is awaited; the other paths poll.
            if (reminderShown != null)
                return SubscriptionCommandGate.WaitForResult(access.CheckAsync(code), OwnerHandle());
            return access.Poll(code);
        }

        /// <summary>
        /// Outputs are set to defaults first, so they are defined even when false is returned.
        /// Valid input is no arguments, a single non-blank text code, or, when optionalRefresh is
        /// set, a code followed by integer 0 or 1. For example, ("A" 1) gives refresh true, and
        /// ("A" 2) fails.
        /// </summary>
        private static bool Arguments(
            TypedValue[] values, bool optionalRefresh, out string code, out bool refresh)
        {
            code = "3578";
            refresh = false;
            if (values is null || values.Length == 0)
                return true;
            // At most two values are allowed when a refresh flag is accepted, and one otherwise.
            if (values.Length > (optionalRefresh ? 2 : 1) ||
                values[0].TypeCode != (int)LispDataType.Text ||
                values[0].Value is not string value ||
                string.IsNullOrWhiteSpace(value))
                return false;
            code = value;
            if (values.Length == 1)
                return true;
            if (values[1].TypeCode != (int)LispDataType.Int16 &&
                values[1].TypeCode != (int)LispDataType.Int32)
                return false;
            // Int16 and Int32 values are both read as int. Only 1 sets refresh, and any value
            // other than 0 or 1 makes the call invalid.
            var parsed = Convert.ToInt32(values[1].Value, CultureInfo.InvariantCulture);
            refresh = parsed == 1;
            return parsed is 0 or 1;
        }

        /// <summary>
        /// Builds one LISP list of (name value) sublists in a fixed order, e.g. (("Status"
        /// "cancelled") ("Allowed" 0) … ("OfflineThroughDate" nil)). Booleans become 1 or 0, and
        /// dates become yyyy-MM-dd text.
        /// </summary>
        private static ResultBuffer Buffer(LicenseCheckResult result)
        {
            var values = new List<TypedValue> { new((int)LispDataType.ListBegin) };
            Pair(values, "Status", result.Status);
            Pair(values, "Allowed", result.Allowed ? 1 : 0);
            Pair(values, "IsOffline", result.IsOffline ? 1 : 0);
            Pair(values, "Message", result.Message);
            Pair(values, "LastOnlineDate", Date(result.LastOnlineDate));
            Pair(values, "LastRunDate", Date(result.LastRunDate));
            Pair(values, "ExpirationDate", Date(result.ExpirationDate));
            Pair(values, "OfflineThroughDate", Date(result.OfflineThroughDate));
            values.Add(new TypedValue((int)LispDataType.ListEnd));
            return new ResultBuffer([.. values]);
        }

        /// <summary>
        /// A missing date yields null, which Pair writes as nil.
        /// </summary>
        private static string Date(DateTime? date) =>
            date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        private static void Pair(List<TypedValue> values, string name, object value)
        {
            values.Add(new TypedValue((int)LispDataType.ListBegin));
            values.Add(new TypedValue((int)LispDataType.Text, name));
            // int values go out as Int32 and any other non-null value as text, which matches the
            // strings and ints Buffer passes.
            values.Add(value is null
                ? new TypedValue((int)LispDataType.Nil)
                : new TypedValue(value is int ? (int)LispDataType.Int32 : (int)LispDataType.Text, value));
            values.Add(new TypedValue((int)LispDataType.ListEnd));
        }
    }
}
