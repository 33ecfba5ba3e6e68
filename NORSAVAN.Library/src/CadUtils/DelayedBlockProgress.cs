/*
 * Shows a host progress meter for long block operations only after 300 ms have passed, limits how
 * often it is updated, and polls for user cancellation. BeginOperation installs a per-thread clock
 * that every instance created afterwards on that thread shares, so the delay counts from the start
 * of the whole operation rather than from each instance. EndOperation removes that clock.
 */
using System;
using System.Diagnostics;
using NORSAVAN.Library.Nano25.Adapters;
using Teigha.Runtime;

namespace NORSAVAN.Library.CadUtils
{
    internal sealed class DelayedBlockProgress : IDisposable
    {
        [ThreadStatic]
        private static Func<long> _operationClock;

        internal static void BeginOperation(Func<long> elapsed = null)
        {
            var watch = Stopwatch.StartNew();
            _operationClock = elapsed ?? (() => watch.ElapsedMilliseconds);
        }

        internal static void EndOperation()
        {
            _operationClock = null;
        }

        private readonly string _label;
        private readonly Func<long> _elapsed;
        private readonly Func<ProgressMeter> _factory;
        private readonly Action _checkCancel;
        private ProgressMeter _meter;
        private long _total;
        private long _completed;
        private long _lastUpdate;
        private long _lastCancelCheck;
        private int _position;
        private bool _disposed;

        internal DelayedBlockProgress(string label, long total)
            : this(label, total, Clock(), () => new ProgressMeter(), CheckCancel)
        {
        }

        internal DelayedBlockProgress(
            string label,
            long total,
            Func<long> elapsed,
            Func<ProgressMeter> factory,
            Action checkCancel)
        {
            _label = label;
            _total = Math.Max(0, total);
            _elapsed = elapsed;
            _factory = factory;
            _checkCancel = checkCancel;
        }

        private static Func<long> Clock()
        {
            if (_operationClock != null)
                return _operationClock;
            var watch = Stopwatch.StartNew();
            return () => watch.ElapsedMilliseconds;
        }

        private static void CheckCancel()
        {
            NanoHostContext.CheckCancel();
        }

        internal void SetTotal(long total)
        {
            _total = Math.Max(0, total);
            Report(_completed);
        }

        internal void Report(long completed)
        {
            if (_disposed)
                return;
            // Progress never moves backwards and is clamped to the range 0 to total. For example,
            // with a total of 200, reports of 50, 30 and 250 record 50, 50 and 200.
            _completed = Math.Max(_completed, Math.Min(_total, Math.Max(0, completed)));
            long now = _elapsed();
            // Cancellation is polled at most once every 100 ms. Because the last check starts at
            // 0, the first poll happens once 100 ms have elapsed.
            if (now - _lastCancelCheck >= 100)
            {
                _lastCancelCheck = now;
                _checkCancel();
            }
            if (_total == 0)
                return;

            if (_meter == null)
            {
                // The meter is created only after 300 ms, and never if the work has already
                // finished, so short operations never show it.
                if (now < 300 || _completed == _total)
                    return;
                _meter = _factory();
                _meter.Start(_label);
                _meter.SetLimit(100);
            }
            else if (now - _lastUpdate < 100 && _completed != _total)
            {
                return;
            }

            // The meter is stepped one unit at a time up to the current percentage. For example,
            // 37 done out of 200 gives 18, so 18 steps are taken from zero.
            int position = (int)(100.0 * _completed / _total);
            while (_position < position)
            {
                _meter.MeterProgress();
                _position++;
            }
            _lastUpdate = now;
        }

        public void Dispose()
        {
            // Can be called more than once. Stop runs inside try, so the meter is still disposed
            // if stopping throws.
            if (_disposed)
                return;
            _disposed = true;
            if (_meter == null)
                return;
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
}
