using System;
using System.Collections.Generic;
using System.IO;
using Teigha.DatabaseServices;
using Teigha.Runtime;
using Application = HostMgd.ApplicationServices.Application;

namespace NORSAVAN.Library.Nano25;

/// <summary>
/// Diagnostics for nanoDialog requests.
/// </summary>
public sealed class NanoDialogDiagnostics
{
    /// <summary>
    /// The trace is process-wide static state, so a second request overwrites the first; Status
    /// reports only the most recent one.
    /// </summary>
    static string _function = "";
    static string _stage    = "NotCalled";
    static string _accessStatus = "";
    static string _errorType    = "";
    static string _stack        = "";

    /// <summary>
    /// Starts a fresh diagnostic trace for one nanoDialog request.
    /// </summary>
    internal static void Begin(string function)
    {
        _function     = function;
        _stage        = "Entered";
        _accessStatus = "";
        _errorType    = "";
        _stack        = "";
    }

    internal static void Stage(string stage)  => _stage  = stage;

    internal static void Access(string status) => _accessStatus = status ?? "";

    internal static void Error(System.Exception error)
    {
        // Captured before the stage is rewritten so the message names the step that failed rather
        // than the "Error:" form.
        var failedStage = _stage;
        _stage     = "Error:" + failedStage;
        _errorType = error.GetType().Name;
        _stack     = error.StackTrace ?? "";

        Write($"NORSAVAN dialog {_function}, {failedStage}: {_errorType}: {error.Message}");
    }

    internal static void Write(string text)
    {
        // Output is best effort: with no active document nothing is written, and editor failures
        // are swallowed so tracing never masks the original error.
        try { Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage("\n" + text); }
        catch { }
    }

    /// <summary>
    /// Returns the package revision represented by this assembly without any CAD services.
    /// </summary>
    [LispFunction("NORSAVAN_NC25_BUILD")]
    public string Build(ResultBuffer? arguments) => "Integrated20261110";

    /// <summary>
    /// Locates the parent nanoCAD package by following the loaded assembly path.
    /// </summary>
    [LispFunction("NORSAVAN_NC25_PACKAGE_ROOT")]
    public string PackageRoot(ResultBuffer? arguments)
        => Path.GetFullPath(Path.Combine(
            Path.GetDirectoryName(typeof(NanoDialogDiagnostics).Assembly.Location)!,
            ".."));

    /// <summary>
    /// Returns the current trace as key/value pairs for nanoDialog's error note.
    /// </summary>
    [LispFunction("NORSAVAN_NC25_DIALOG_STATUS")]
    public ResultBuffer Status(ResultBuffer? arguments)
    {
        // Each entry is a nested (key value) list, giving one flat property list that the dialog
        // can look up by key.
        var values = new List<TypedValue> { new((int)LispDataType.ListBegin) };
        NanoProfileBuffer.Pair(values, "Function",     _function);
        NanoProfileBuffer.Pair(values, "Stage",        _stage);
        NanoProfileBuffer.Pair(values, "AccessStatus", _accessStatus);
        NanoProfileBuffer.Pair(values, "ErrorType",    _errorType);
        NanoProfileBuffer.Pair(values, "Stack",        _stack);
        // Kept equal to the string Build returns so the status note and the build query agree.
        NanoProfileBuffer.Pair(values, "Build",        "Integrated20261110");
        values.Add(new TypedValue((int)LispDataType.ListEnd));
        return new ResultBuffer(values.ToArray());
    }
}
