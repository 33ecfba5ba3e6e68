using System;
using HostMgd.ApplicationServices;
using Teigha.DatabaseServices;
using Teigha.Runtime;

namespace NORSAVAN.Library.Nano25.Adapters;

/// <summary>
/// Checks on the state of the host that long or undoable operations rely on.
/// </summary>
internal static class NanoHostContext
{
    /// <summary>
    /// A change must be undoable as one step, so the active drawing must record undo.
    /// </summary>
    internal static void RequireUndoRecording()
    {
        if (Application.DocumentManager.MdiActiveDocument?.Database.UndoRecording != true)
            throw new ArgumentException("UndoRecordingRequired");
    }

    /// <summary>
    /// Stops the operation when the user has pressed Esc.
    /// </summary>
    internal static void CheckCancel()
    {
        if (HostApplicationServices.Current.UserBreak()) throw new Teigha.Runtime.Exception(ErrorStatus.UserBreak);
    }
}
