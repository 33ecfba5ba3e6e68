/*
 * Pairs an activated input window with one host input session and restores the window when the
 * pair ends. Begin activates the window, then obtains the session from the supplied factory, and
 * restores the window if either step fails. Dispose ends the session, disposes it and restores the
 * window, and it does this only once.
 */
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;

namespace NORSAVAN.Library.Nano25.Adapters;

/// <summary>
/// Owns the complete lifetime of one explicit nested-input request.
/// </summary>
internal sealed class CadInputSession : IDisposable
{
    IHostInputSession? _session;
    IInputWindowState? _window;

    CadInputSession(IInputWindowState window, IHostInputSession session)
    {
        _window = window; _session = session;
    }

    /// <summary>
    /// The window is activated before the factory runs. A null session counts as a failure, so the
    /// window is restored and InvalidOperationException propagates.
    /// </summary>
    internal static CadInputSession Begin(IInputWindowState window, Func<IHostInputSession> begin)
    {
        if (window is null) throw new ArgumentNullException(nameof(window));
        if (begin is null) throw new ArgumentNullException(nameof(begin));
        try
        {
            window.Activate();
            return new CadInputSession(
                window, begin() ?? throw new InvalidOperationException("MissingInputSession"));
        }
        catch (Exception original)
        {
            // If the restore also fails, the original failure and the cleanup failure are reported
            // together. Otherwise the bare throw rethrows the original exception with its stack
            // intact.
            try { window.Restore(); }
            catch (Exception cleanup) { throw new AggregateException(original, cleanup); }
            throw;
        }
    }

    public void Dispose()
    {
        var session = _session;
        var window = _window;
        if (session is null || window is null) return;
        // Both fields are cleared before any cleanup step runs, so a repeated Dispose returns at
        // once even if a step below throws.
        _session = null; _window = null;

        var failures = new List<Exception>();
        // Every step runs whatever happened in the earlier steps. A single failure is rethrown
        // with its original stack. Two or more failures are wrapped in one AggregateException.
        try { session.End(); } catch (Exception error) { failures.Add(error); }
        try { session.Dispose(); } catch (Exception error) { failures.Add(error); }
        try { window.Restore(); } catch (Exception error) { failures.Add(error); }
        if (failures.Count == 1) ExceptionDispatchInfo.Capture(failures[0]).Throw();
        if (failures.Count > 1)
            throw new AggregateException("InputSessionCleanupFailed", failures);
    }
}
