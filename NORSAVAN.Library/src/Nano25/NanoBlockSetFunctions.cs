/*
 * Exposes a LISP function that drives a block-set conversion in steps named by its first argument:
 * Plan, Commit, Abort or Status. Plan returns a mode and a token, and Commit and Abort take a
 * token back. Every call answers with a LISP list of key/value pairs ending in Status OK, or
 * holding only Status Error and an ErrorCode. Failures are kept in static fields between calls so
 * that a later Status call can report them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Teigha.DatabaseServices;
using Teigha.Runtime;
using HostMgd.ApplicationServices;

namespace NORSAVAN.Library.Nano25
{
    public sealed class NanoBlockSetFunctions
    {
        /// <summary>
        /// Static, so the last failure outlives the call and is shared by every instance. Plan
        /// clears these fields at its start.
        /// </summary>
        private static string lastError = string.Empty;
        private static string lastStage = string.Empty;
        private static string lastStack = string.Empty;

        [LispFunction("NORSAVAN_NC25_BLOCKSET")]
        public ResultBuffer Execute(ResultBuffer arguments)
        {
            // The reply opens a LISP list here; both the success and error paths close it at the
            // end.
            var values = new List<TypedValue> { new((int)LispDataType.ListBegin) };
            var action = string.Empty;
            try
            {
                var document = Application.DocumentManager.MdiActiveDocument
                    ?? throw new ArgumentException("NoDocument");
                // A null argument buffer is treated as empty, so it fails as
                // InvalidBlockSetArguments.
                var arr = arguments?.AsArray() ?? Array.Empty<TypedValue>();
                if (arr.Length == 0 || arr[0].Value is not string a)
                    throw new ArgumentException("InvalidBlockSetArguments");
                action = a;
                switch (action)
                {
                    case "Status":
                        if (arr.Length != 1) throw new ArgumentException("InvalidBlockSetArguments");
                        NanoProfileBuffer.Pair(values, "Stage", lastStage);
                        NanoProfileBuffer.Pair(values, "ErrorCode", lastError);
                        NanoProfileBuffer.Pair(values, "Stack", lastStack);
                        NanoProfileBuffer.Pair(values, "Build", "Integrated20261110");
                        break;
                    case "Plan":
                        // Clears all three diagnostics together. After a successful Plan, Status
                        // therefore reports empty values.
                        lastStack = lastStage = lastError = string.Empty;
                        if (arr.Skip(1).Any(value => value.Value is not string))
                            throw new ArgumentException("InvalidBlockSetNames");
                        var plan = NanoBlockSetService.Plan(document.Database, arr.Skip(1)
                            .Select(value => (string)value.Value).ToArray());
                        NanoProfileBuffer.Pair(values, "Mode", plan.Mode);
                        NanoProfileBuffer.Pair(values, "Token", plan.Token);
                        // The prefix is only meaningful in Convert mode; other modes report an
                        // empty string.
                        NanoProfileBuffer.Pair(values, "Prefix", plan.Mode == "Convert" ? plan.Prefix : string.Empty);
                        break;
                    case "Commit":
                        // Commit takes exactly three items: action, token and count. A LISP
                        // integer may arrive as short or int, and Convert.ToInt32 widens either.
                        // For example, ("Commit" "abc" 3) passes.
                        if (arr.Length != 3 || arr[1].Value is not string token || (arr[2].Value is not short && arr[2].Value is not int))
                            throw new ArgumentException("InvalidBlockSetArguments");
                        var converted = NanoBlockSetService.Commit(document.Database, token, Convert.ToInt32(arr[2].Value));
                        NanoProfileBuffer.Pair(values, "Converted", converted);
                        break;
                    case "Abort":
                        if (arr.Length != 2 || arr[1].Value is not string abortToken)
                            throw new ArgumentException("InvalidBlockSetArguments");
                        NanoBlockSetService.Abort(document.Database, abortToken);
                        break;
                    default:
                        throw new ArgumentException("InvalidBlockSetAction");
                }
                NanoProfileBuffer.Pair(values, "Status", "OK");
            }
            catch (System.Exception ex)
            {
                // Host CAD exceptions are reported as "CAD:" plus the error status name; any other
                // exception reports its message.
                var code = ex is Teigha.Runtime.Exception cad
                    ? "CAD:" + cad.ErrorStatus.ToString() : ex.Message;
                // Failures of Abort and Status leave the recorded diagnostics alone, so Status can
                // still report the earlier Plan or Commit failure.
                if (action != "Abort" && action != "Status")
                {
                    lastError = code;
                    lastStage = NanoBlockSetService.Stage;
                    lastStack = ex.ToString();
                }
                // Drops any pairs added before the failure, so the error reply holds only Status
                // and ErrorCode.
                values.Clear();
                values.Add(new TypedValue((int)LispDataType.ListBegin));
                NanoProfileBuffer.Pair(values, "Status", "Error");
                NanoProfileBuffer.Pair(values, "ErrorCode", code);
            }
            values.Add(new TypedValue((int)LispDataType.ListEnd));
            return new ResultBuffer(values.ToArray());
        }
    }
}
