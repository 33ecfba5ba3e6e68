/*
 * Drives a per-thread progress display from LISP through a Begin/Step/End protocol keyed by a
 * token. Begin closes any earlier display, opens a progress operation and returns a fresh token;
 * later calls must pass that token, or they are ignored and return 0. End disposes the display,
 * but while an owning document exists the surrounding operation stays open until that document's
 * LISP evaluation ends or is cancelled, and the event handler then finishes it.
 */
using System;

using Newtonsoft.Json;

using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;

using NORSAVAN.Library.CadUtils;

namespace NORSAVAN.Library.LispFunctions
{
    public class BlockProgressFunctions
    {
        /// <summary>
        /// This state is per thread; only the token counter is shared, and Interlocked keeps its
        /// increments distinct, so tokens start at 1.
        /// </summary>
        [ThreadStatic] private static DelayedBlockProgress _current;
        [ThreadStatic] private static int _token;
        [ThreadStatic] private static Document _owner;
        private static int _nextToken;

        [LispFunction("NORSAVAN_BlockProgress")]
        public int BlockProgress(ResultBuffer arguments)
        {
            var values = arguments?.AsArray();
            if (values == null || values.Length < 2 ||
                values[0].TypeCode != (short)LispDataType.Text ||
                !(values[0].Value is string command) ||
                !Integer(values[1], out int id)) return 0;

            // For Begin the second argument goes to the progress display; for Step and End it must
            // be the token that Begin returned.
            if (command == "Begin" && values.Length == 2)
            {
                End();
                DelayedBlockProgress.BeginOperation(null);
                _current = new DelayedBlockProgress("Создание описаний блоков", id);
                _token = System.Threading.Interlocked.Increment(ref _nextToken);
                _owner = Application.DocumentManager.MdiActiveDocument;
                if (_owner != null)
                {
                    _owner.LispEnded += OnLispFinished;
                    _owner.LispCancelled += OnLispFinished;
                }
                return _token;
            }

            if (_current == null || id != _token) return 0;
            if (command == "Step" && values.Length == 3 && Integer(values[2], out int completed))
            {
                _current.Report(completed);
                return 1;
            }
            if (command == "End" && values.Length == 2)
            {
                End(false);
                return 1;
            }
            return 0;
        }

        private static void OnLispFinished(object sender, EventArgs args)
        {
            if (ReferenceEquals(sender, _owner)) End();
        }

        private static void End(bool finishOperation = true)
        {
            // State is cleared before Dispose, so even a throwing Dispose leaves no current
            // session, and the finally block still runs.
            var current = _current;
            _current = null;
            _token = 0;
            try { current?.Dispose(); }
            finally
            {
                // End(false) keeps the operation and its event subscriptions while an owner
                // document exists; with no owner, no event would ever close the operation, so it
                // ends here.
                if (finishOperation || _owner == null)
                {
                    if (_owner != null)
                    {
                        _owner.LispEnded -= OnLispFinished;
                        _owner.LispCancelled -= OnLispFinished;
                        _owner = null;
                    }
                    DelayedBlockProgress.EndOperation();
                }
            }
        }

        /// <summary>
        /// Accepts only the Int16 and Int32 LISP type codes and reports any other type as false.
        /// </summary>
        private static bool Integer(TypedValue value, out int number)
        {
            number = 0;
            var dataType = (LispDataType)value.TypeCode;
            if (dataType != LispDataType.Int16 && dataType != LispDataType.Int32) return false;
            number = Convert.ToInt32(value.Value);
            return true;
        }
    }
}
