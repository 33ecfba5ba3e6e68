using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using HostMgd.EditorInput;

namespace NORSAVAN.Library.Nano25.Adapters;

/// <summary>
/// A window that hands input to the drawing and takes it back.
/// </summary>
internal interface IInputWindowState
{
    void Activate();
    void Restore();
}

/// <summary>
/// The host's side of one nested input request.
/// </summary>
internal interface IHostInputSession : IDisposable
{
    void End();
}

/// <summary>
/// Shows WPF windows over nanoCAD and lets them pick in the drawing.
/// </summary>
internal static class NanoWpfInput
{
    /// <summary>
    /// Shows the window as a dialog of the host's main window, centred on it. An owner already
    /// set is kept.
    /// </summary>
    internal static bool? ShowDialog(Window window)
    {
        if (window.Owner is null)
        {
            var helper = new WindowInteropHelper(window);
            if (helper.Owner == IntPtr.Zero) helper.Owner = HostMgd.ApplicationServices.Application.MainWindow.Handle;
        }
        window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        return window.ShowDialog();
    }

    /// <summary>
    /// Hides the owner while the editor prompts in the drawing; disposing the result ends the
    /// host's interaction and shows the owner again.
    /// </summary>
    internal static IDisposable Start(Editor editor, Window owner)
    {
        var handle = new WindowInteropHelper(owner).Handle;
        return CadInputSession.Begin(new WindowState(owner), () => new HostSession(editor.StartUserInteraction(handle)));
    }

    const int SwHide = 0;
    const int SwShow = 5;

    [DllImport("user32.dll", EntryPoint = "ShowWindow", ExactSpelling = true)]
    static extern bool ShowWindow(IntPtr window, int command);

    /// <summary>
    /// Hides the window through its handle: WPF ends a dialog whose Visibility is set to hidden,
    /// a window hidden by the handle keeps its modal loop.
    /// </summary>
    sealed class WindowState : IInputWindowState
    {
        readonly Window _window;

        internal WindowState(Window window) { _window = window; }

        public void Activate() => ShowWindow(new WindowInteropHelper(_window).Handle, SwHide);

        public void Restore()
        {
            ShowWindow(new WindowInteropHelper(_window).Handle, SwShow);
            _window.Activate();
        }
    }

    sealed class HostSession : IHostInputSession
    {
        readonly EditorUserInteraction _interaction;

        internal HostSession(EditorUserInteraction interaction) { _interaction = interaction; }

        public void End() => _interaction.End();

        public void Dispose() => _interaction.Dispose();
    }
}
