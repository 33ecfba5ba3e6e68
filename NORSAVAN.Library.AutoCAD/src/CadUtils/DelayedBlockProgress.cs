/*
 * Shows an AutoCAD progress meter for a long block operation only once the work has run longer
 * than 300 ms, and checks for a user break along the way. Callers create it with a label and
 * total, call Report or SetTotal as work completes, and dispose it to stop the meter.
 * BeginOperation installs a per-thread clock, so progress objects created before EndOperation
 * measure time from the operation's start instead of from their own creation.
 */
using System;
using System.Diagnostics;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

namespace NORSAVAN.Library.CadUtils;

internal sealed class DelayedBlockProgress : IDisposable
{
    [ThreadStatic] private static Func<long> _operationClock;
    private readonly String _label;
    private readonly Func<long> _elapsed;
    private readonly Func<ProgressMeter> _factory;
    private readonly Action _checkCancel;
    private ProgressMeter _meter;
    private Int64 _total, _completed, _lastUpdate, _lastCancelCheck;
    private Int32 _position;
    private Boolean _disposed;

    internal DelayedBlockProgress(String label, Int64 total)
        : this(label, total, Clock(), () => new ProgressMeter(),
            CheckCancel) { }

    internal DelayedBlockProgress(String label, Int64 total, Func<long> elapsed,
        Func<ProgressMeter> factory, Action checkCancel)
    {
        _label = label;
        _total = Math.Max(0, total);
        _elapsed = elapsed;
        _factory = factory;
        _checkCancel = checkCancel;
    }

    internal static void BeginOperation(Func<long> elapsed = null)
    {
        Stopwatch watch = Stopwatch.StartNew();
        _operationClock = elapsed ?? (() => watch.ElapsedMilliseconds);
    }

    internal static void EndOperation() => _operationClock = null;

    private static Func<long> Clock()
    {
        if (_operationClock != null) return _operationClock;
        Stopwatch watch = Stopwatch.StartNew();
        return () => watch.ElapsedMilliseconds;
    }
    private static void CheckCancel()
    { if (HostApplicationServices.Current.UserBreak()) throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.UserBreak); }

    internal void SetTotal(Int64 total) { _total = Math.Max(0, total); Report(_completed); }
    internal void Report(Int64 completed)
    {
        if (_disposed) return;
        // The completed count never goes down and is clamped to 0..total, so a lower or excessive
        // report does not move the count backwards.
        _completed = Math.Max(_completed, Math.Min(_total, Math.Max(0, completed)));
        Int64 elapsed = _elapsed();
        // Cancel is checked at most every 100 ms of elapsed time; a user break surfaces as an
        // exception thrown out of Report.
        if (elapsed - _lastCancelCheck >= 100) { _lastCancelCheck = elapsed; _checkCancel(); }
        if (_total == 0) return;
        if (_meter == null)
        {
            // No meter is created before 300 ms or when the work is already complete, so short
            // operations show nothing.
            if (elapsed < 300 || _completed == _total) return;
            _meter = _factory();
            _meter.Start(_label);
            _meter.SetLimit(100);
        }
        else if (elapsed - _lastUpdate < 100 && _completed != _total) return;
        // The meter has 100 steps; e.g. 150 of 400 done gives target 37, and MeterProgress is
        // called until the position reaches it.
        int target = (int)(100d * _completed / _total);
        while (_position < target) { _meter.MeterProgress(); _position++; }
        _lastUpdate = elapsed;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        if (_meter == null)
        {
            return;
        }

        // Stop and Dispose run once; Dispose runs even if Stop throws.
        try
        {
            _meter.Stop();
        }
        finally
        {
            _meter.Dispose();
        }
    }
}
