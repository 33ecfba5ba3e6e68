using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using NORSAVAN.Model.Licensing;

namespace NORSAVAN.Library.Licensing;

/// <summary>
/// Runs one licence flow at a time on the CAD's thread; a call made while a flow runs (from a
/// window it opened, say) returns at once as "cancelled".
/// </summary>
public static class SubscriptionCommandGate
{
    static int _depth;

    /// <summary>
    /// Checks access; when it is refused, offers sign-in, then hands the result to onResult.
    /// </summary>
    public static LicenseCheckResult Ensure(SubscriptionAccess access, string code, IntPtr owner,
        Func<LicenseCheckResult> signIn = null, Func<LicenseCheckResult, LicenseCheckResult> onResult = null)
    {
        return Run(() =>
        {
            var result = WaitForResult(access.CheckAsync(code), owner);
            if (!result.Allowed && signIn != null) result = Window(signIn) ?? result;
            return onResult != null ? onResult(result) : result;
        });
    }

    /// <summary>
    /// Runs a flow that shows a window; a window that cannot open reads as "cancelled".
    /// </summary>
    public static LicenseCheckResult Show(Func<LicenseCheckResult> show) => Run(() => Window(show) ?? new LicenseCheckResult { Status = "cancelled" });

    /// <summary>
    /// Runs the preparation and waits for it; its failure reads as "server-error".
    /// </summary>
    public static LicenseCheckResult Prepare(Func<Task> prepare, IntPtr owner)
    {
        Task task;
        try { task = prepare(); }
        catch (Exception) { return new LicenseCheckResult { Status = "server-error" }; }
        Wait(task);
        return new LicenseCheckResult { Status = task.IsCompletedSuccessfully ? "success" : "server-error" };
    }

    /// <summary>
    /// Waits for the check while the CAD's windows stay responsive; a failed check reads as
    /// "server-error".
    /// </summary>
    public static LicenseCheckResult WaitForResult(Task<LicenseCheckResult> check, IntPtr owner)
    {
        Wait(check);
        return check.IsCompletedSuccessfully && check.Result != null ? check.Result : new LicenseCheckResult { Status = "server-error" };
    }

    /// <summary>
    /// A reminder may open on an idle tick only over a real window and outside any flow.
    /// </summary>
    public static bool CanShowOnIdle(IntPtr owner) => owner != IntPtr.Zero && _depth == 0;

    static LicenseCheckResult Run(Func<LicenseCheckResult> flow)
    {
        if (_depth > 0) return new LicenseCheckResult { Status = "cancelled" };
        _depth++;
        try { return flow(); }
        finally { _depth--; }
    }

    /// <summary>
    /// A window that fails to open leaves the licence state as it was: null, and a trace line.
    /// </summary>
    static LicenseCheckResult Window(Func<LicenseCheckResult> show)
    {
        try { return show(); }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            Trace.TraceWarning("Subscription window: {0}: {1}", error.GetType().Name, error.Message);
            return null;
        }
    }

    static void Wait(Task task)
    {
        // The CAD's windows are WPF: its dispatcher is pumped when WPF is loaded.
        if (!task.IsCompleted && AppDomain.CurrentDomain.GetAssemblies().Any(assembly => assembly.GetName().Name == "WindowsBase"))
            PumpUntil(task);
        try { task.Wait(); }
        catch (AggregateException) { }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    static void PumpUntil(Task task)
    {
        var frame = new System.Windows.Threading.DispatcherFrame();
        task.ContinueWith(_ => frame.Continue = false, TaskScheduler.Default);
        System.Windows.Threading.Dispatcher.PushFrame(frame);
    }
}
