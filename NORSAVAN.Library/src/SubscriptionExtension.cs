/*
 * At load time, a subscription check is started in the background. In interactive sessions other
 * than the console host, the class waits on the host's Idle event for that check to finish. When
 * the result falls inside a reminder period, it shows the startup reminder once the main window
 * gate allows it and the editor is quiescent. Listening stops after the reminder is shown, when no
 * reminder is due, on any error, or at Terminate.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using NORSAVAN.Model.Licensing;
using Teigha.Runtime;
using HostMgd.ApplicationServices;
using HostMgd.Windows;

using ApplicationServices = HostMgd.ApplicationServices;

namespace NORSAVAN.Library;

public sealed class SubscriptionExtension : IExtensionApplication
{
    /// <summary>
    /// This field is non-null only while the OnIdle handler is subscribed; StopListening clears it
    /// and unsubscribes.
    /// </summary>
    private Task<LicenseCheckResult>? _startupCheck;

    public void Initialize()
    {
        // The check starts in every process, but its task is kept and Idle is subscribed only when
        // the session is interactive and is not accoreconsole.
        var startupCheck = Task.Run(CheckSubscriptionAsync);
        using var currentProcess = Process.GetCurrentProcess();
        if (Environment.UserInteractive && !currentProcess.ProcessName.Equals("accoreconsole", StringComparison.OrdinalIgnoreCase))
        {
            _startupCheck = startupCheck;
            ApplicationServices.Application.Idle += OnIdle;
        }
    }

    private static async Task<LicenseCheckResult> CheckSubscriptionAsync()
    {
        try
        {
            return await Autofac.AutofacConfig.Resolve<Licensing.SubscriptionAccess>().WarmUpAsync().ConfigureAwait(false);
        }
        catch (System.Exception exception)
        {
            Trace.TraceWarning("{0}: {1}", "Subscription startup", exception.GetType().Name);
            // Any failure becomes a result with the status "server-error" instead of a faulted
            // task, so OnIdle still receives a result.
            return new LicenseCheckResult { Status = "server-error" };
        }
    }

    private void OnIdle(object sender, EventArgs args)
    {
        var startupCheck = _startupCheck;
        // Idle fires repeatedly, so this returns early until the check is done; the later
        // GetResult call then does not block the UI thread.
        if (startupCheck is null || !startupCheck.IsCompleted)
            return;

        try
        {
            var result = startupCheck.GetAwaiter().GetResult();
            if (SubscriptionReminders.InPeriod(result, DateTime.Today, true))
            {
                var window = Application.MainWindow;
                // Returning here without StopListening keeps the handler subscribed, so the
                // reminder is retried on a later Idle event. With no active document, the
                // null-conditional comparison is not false, so the reminder is not held back.
                if (!Licensing.SubscriptionCommandGate.CanShowOnIdle(window?.Handle ?? IntPtr.Zero))
                    return;
                var document = Application.DocumentManager.MdiActiveDocument;
                if (document?.Editor.IsQuiescent == false)
                    return;
                // The handler is detached before the reminder is shown, so the reminder appears at
                // most once even if showing it raises more Idle events.
                StopListening();
                LispFunctions.SubscriptionFunctions.ShowStartupReminder();
            }
            else
            {
                StopListening();
            }
        }
        catch (System.Exception exception)
        {
            StopListening();
            Trace.TraceWarning("{0}: {1}", "Subscription startup reminder", exception.GetType().Name);
        }
    }

    private void StopListening()
    {
        _startupCheck = null;
        Application.Idle -= OnIdle;
    }

    public void Terminate()
    {
        // If OnIdle already finished, or the process was non-interactive, the field is null and
        // there is nothing to unsubscribe.
        if (_startupCheck is not null)
            StopListening();
    }
}
