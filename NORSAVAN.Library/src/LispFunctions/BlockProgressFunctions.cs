/*
 * Runs a progress dialog through a token protocol called from AutoLISP. "Begin" with a total
 * creates the dialog and returns a new token; "Step" with that token and a count reports progress;
 * "End" with the token closes the dialog. The wider operation opened by Begin stays open until the
 * owning document raises LispEnded or LispCancelled, and the handler then finishes it. The dialog,
 * token and owner are kept per thread, while the token counter is shared and incremented
 * atomically.
 */
using System;
using System.Threading;

using NORSAVAN.Library.CadUtils;
using HostMgd.ApplicationServices;
using Teigha.DatabaseServices;
using Teigha.Runtime;

namespace NORSAVAN.Library.LispFunctions;

/// <summary>
/// Предоставляет ленивый диалог прогресса, управляемый состоянием завершения высокоуровневого AutoLISP.
/// </summary>
public class BlockProgressFunctions
{
    [ThreadStatic]
    private static DelayedBlockProgress _current;

    [ThreadStatic]
    private static int _token;

    [ThreadStatic]
    private static Document _owner;

    private static int _nextToken;

    [LispFunction("NORSAVAN_BlockProgress")]
    public int BlockProgress(ResultBuffer arguments)
    {
        TypedValue[] values = arguments?.AsArray();

        if (values == null || values.Length < 2 || values[0].TypeCode != (short)LispDataType.Text || values[0].Value is not string action)
        {
            return 0;
        }

        // The second argument is the total for Begin and the token for Step and End.
        if (!Integer(values[1], out int length))
        {
            return 0;
        }

        if (action == "Begin" && values.Length == 2)
        {
            // На случай повреждённого предыдущего вызова сначала устраняется любое состояние; поэтому следующий Begin начинается с пустого стека.
            End(true);
            DelayedBlockProgress.BeginOperation(null);
            _current = new DelayedBlockProgress("Создание описаний блоков", length);
            _token = Interlocked.Increment(ref _nextToken);
            _owner = Application.DocumentManager.MdiActiveDocument;

            if (_owner != null)
            {
                _owner.LispEnded += OnLispFinished;
                _owner.LispCancelled += OnLispFinished;
            }

            return _token;
        }

        // A call with no open dialog or a stale token returns 0 and changes nothing.
        if (_current == null || length != _token)
        {
            return 0;
        }

        if (action == "Step" && values.Length == 3 && Integer(values[2], out int processed))
        {
            _current.Report(processed);
            return 1;
        }

        if (action == "End" && values.Length == 2)
        {
            // Операция остаётся открытой до завершения выражения AutoLISP.
            End(false);
            return 1;
        }

        return 0;
    }

    private static void OnLispFinished(object sender, EventArgs args)
    {
        if (ReferenceEquals(sender, _owner))
        {
            End(true);
        }
    }

    /// <summary>
    /// Always drops the dialog and the token; the owner's handlers and the operation are released
    /// only when finishing, or at once when there is no owner, because then no LISP event would
    /// finish them later.
    /// </summary>
    private static void End(bool finishOperation = true)
    {
        DelayedBlockProgress progress = _current;
        _current = null;
        _token = 0;

        try
        {
            progress?.Dispose();
        }
        finally
        {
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
    /// Accepts only 16- and 32-bit LISP integers; reals are rejected.
    /// </summary>
    private static bool Integer(TypedValue value, out int number)
    {
        number = 0;

        if (value.TypeCode != (short)LispDataType.Int16 && value.TypeCode != (short)LispDataType.Int32)
        {
            return false;
        }

        number = Convert.ToInt32(value.Value);
        return true;
    }
}
