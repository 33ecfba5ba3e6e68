/*
 * Each LISP function opens one modal WPF dialog and returns the parameters the user confirmed as a
 * ResultBuffer. The public entry points differ only in the window they build, the view model they
 * resolve from the Autofac container, and whether a subscription check runs first. RunDialog
 * applies the access check, shows the window, and on confirmation asks GetProperties to pull the
 * model out of the window's view model. ConvertPropertiesToResBuffer then serializes that model. A
 * null result means access was denied, the dialog was cancelled, or the window type matched no
 * branch. Progress and errors are reported to NanoDialogDiagnostics at each stage.
 */
using System;
using NORSAVAN.Library.ViewModels.Altitude;
using NORSAVAN.Library.ViewModels.CurveDimension;
using NORSAVAN.Library.ViewModels.Dimension;
using NORSAVAN.Library.ViewModels.Line;
using NORSAVAN.Library.ViewModels.Point;
using NORSAVAN.Library.ViewModels.Vertical;
using NORSAVAN.Library.Views.Altitude;
using NORSAVAN.Library.Views.CurveDimension;
using NORSAVAN.Library.Views.Dimension;
using NORSAVAN.Library.Views.Line;
using NORSAVAN.Library.Views.Point;
using NORSAVAN.Library.Views.Vertical;
using Teigha.DatabaseServices;
using Teigha.Runtime;

namespace NORSAVAN.Library;

public class CommandManager
{
    /// <summary>
    /// A static constructor runs once, before the first instance or static member of CommandManager
    /// is used, so the container is configured before any Resolve call in the entry points below.
    /// </summary>
    static CommandManager()
    {
        Autofac.AutofacConfig.ConfigureContainer();
    }

    /// <summary>
    /// The string passed to RunDialog matches the LispFunction name, so the diagnostics log the
    /// name LISP code called. The window is built lazily inside the factory, so a denied access
    /// check never resolves the view model.
    /// </summary>
    [LispFunction("NORSAVAN_DialLevel")]
    public ResultBuffer RunAltitudeWindow(ResultBuffer res)
    {
        // The object initializer runs after the window's constructor, so this MinHeight replaces
        // any value the window sets for itself.
        return RunDialog(
            "NORSAVAN_DialLevel",
            () => new AltitudeWindow
            {
                DataContext = Autofac.AutofacConfig.Resolve<AltitudeWindowViewModel>(),
                MinHeight = 650
            },
            requireLicense: true);
    }

    [LispFunction("NORSAVAN_DialDistCurve")]
    public ResultBuffer RunCurveDimensionWindow(ResultBuffer res)
    {
        // This is the one entry point that passes requireLicense: false, so this dialog opens
        // without the subscription check.
        return RunDialog(
            "NORSAVAN_DialDistCurve",
            () => new CurveDimensionWindow
            {
                DataContext = Autofac.AutofacConfig.Resolve<CurveDimensionWindowViewModel>()
            },
            requireLicense: false);
    }

    [LispFunction("NORSAVAN_DialDistLine")]
    public ResultBuffer RunDimensionWindow(ResultBuffer res)
    {
        return RunDialog(
            "NORSAVAN_DialDistLine",
            () => new DimensionWindow
            {
                DataContext = Autofac.AutofacConfig.Resolve<DimensionWindowViewModel>()
            },
            requireLicense: true);
    }

    [LispFunction("NORSAVAN_DialPointFromLine")]
    public ResultBuffer RunLineWindow(ResultBuffer res)
    {
        return RunDialog(
            "NORSAVAN_DialPointFromLine",
            () => new LineWindow
            {
                DataContext = Autofac.AutofacConfig.Resolve<LineWindowViewModel>(),
                MinHeight = 750
            },
            requireLicense: true);
    }

    [LispFunction("NORSAVAN_DialPointFromPoint")]
    public ResultBuffer RunPointWindow(ResultBuffer res)
    {
        return RunDialog(
            "NORSAVAN_DialPointFromPoint",
            () => new PointWindow
            {
                DataContext = Autofac.AutofacConfig.Resolve<PointWindowViewModel>(),
                MinHeight = 750
            },
            requireLicense: true);
    }

    [LispFunction("NORSAVAN_DialVertical")]
    public ResultBuffer RunVerticalWindow(ResultBuffer res)
    {
        return RunDialog(
            "NORSAVAN_DialVertical",
            () => new VerticalWindow
            {
                DataContext = Autofac.AutofacConfig.Resolve<VerticalWindowViewModel>()
            },
            requireLicense: true);
    }

    /// <summary>
    /// Stages are reported in a fixed order: CheckingAccess, CreatingWindow, ShowingWindow, then
    /// Cancelled, NoProfile or ReturnedParameters. Every early exit returns null instead of a
    /// buffer.
    /// </summary>
    private ResultBuffer? RunDialog(string function, Func<System.Windows.Window> createWindow, bool requireLicense)
    {
        Library.Nano25.NanoDialogDiagnostics.Begin(function);
        try
        {
            if (requireLicense)
            {
                Library.Nano25.NanoDialogDiagnostics.Stage("CheckingAccess");
                // When the check denies access, the status is logged and null is returned before
                // any window or view model is created.
                var access = LispFunctions.SubscriptionFunctions.EnsureAccess("3578");
                Library.Nano25.NanoDialogDiagnostics.Access(access.Status);
                if (!access.Allowed)
                {
                    Library.Nano25.NanoDialogDiagnostics.Stage("AccessDenied");
                    Library.Nano25.NanoDialogDiagnostics.Write("NORSAVAN: dialog not opened; access status: " + access.Status);
                    return null;
                }
            }

            Library.Nano25.NanoDialogDiagnostics.Stage("CreatingWindow");
            var currentWindow = createWindow();
            Library.Nano25.NanoDialogDiagnostics.Stage("ShowingWindow");
            // ShowDialog yields a nullable bool, so both false and null count as a cancel; only an
            // explicit true continues to serialization.
            var result = Nano25.Adapters.NanoWpfInput.ShowDialog(currentWindow);

            if (result != true)
            {
                Library.Nano25.NanoDialogDiagnostics.Stage("Cancelled");
                return null;
            }

            Library.Nano25.NanoDialogDiagnostics.Stage("SerializingProfile");
            // A null buffer here means the window's exact type matched none of the branches in
            // GetProperties.
            var buffer = GetProperties(currentWindow);
            Library.Nano25.NanoDialogDiagnostics.Stage(buffer == null ? "NoProfile" : "ReturnedParameters");
            return buffer;
        }
        catch (System.Exception ex)
        {
            Library.Nano25.NanoDialogDiagnostics.Error(ex);
            // A bare throw rethrows the original exception with its stack trace intact, so logging
            // does not hide the failure from the caller.
            throw;
        }
    }

    /// <summary>
    /// The checks compare exact runtime types, so a subclass of one of these windows matches no
    /// branch and the result stays null. Because the types differ, at most one branch can assign
    /// buffer.
    /// </summary>
    private ResultBuffer GetProperties(System.Windows.Window currentWindow)
    {
        ResultBuffer buffer = null;

        if (currentWindow.GetType() == typeof(AltitudeWindow))
        {
            // If the DataContext is not the expected view model, the as cast yields null and the
            // next line throws. RunDialog logs that exception and rethrows it.
            var viewModel = (currentWindow as AltitudeWindow).DataContext as AltitudeWindowViewModel;
            var model = viewModel.Content.GetModel();
            var props = model.GetType().GetProperties();
            buffer = ConvertPropertiesToResBuffer(props, model);
        }

        if (currentWindow.GetType() == typeof(CurveDimensionWindow))
        {
            var viewModel = (currentWindow as CurveDimensionWindow).DataContext as CurveDimensionWindowViewModel;
            var model = viewModel.Content.GetModel();
            var props = model.GetType().GetProperties();
            buffer = ConvertPropertiesToResBuffer(props, model);
        }

        if (currentWindow.GetType() == typeof(DimensionWindow))
        {
            var viewModel = (currentWindow as DimensionWindow).DataContext as DimensionWindowViewModel;
            var model = viewModel.Content.GetModel();
            var props = model.GetType().GetProperties();
            buffer = ConvertPropertiesToResBuffer(props, model);
        }

        if (currentWindow.GetType() == typeof(LineWindow))
        {
            var viewModel = (currentWindow as LineWindow).DataContext as LineWindowViewModel;
            var model = viewModel.Content.GetModel();
            var props = model.GetType().GetProperties();
            buffer = ConvertPropertiesToResBuffer(props, model);
        }

        if (currentWindow.GetType() == typeof(PointWindow))
        {
            var viewModel = (currentWindow as PointWindow).DataContext as PointWindowViewModel;
            var model = viewModel.Content.GetModel();
            var props = model.GetType().GetProperties();
            buffer = ConvertPropertiesToResBuffer(props, model);
        }

        if (currentWindow.GetType() == typeof(VerticalWindow))
        {
            var viewModel = (currentWindow as VerticalWindow).DataContext as VerticalWindowViewModel;
            var model = viewModel.Content.GetModel();
            var props = model.GetType().GetProperties();
            buffer = ConvertPropertiesToResBuffer(props, model);
        }

        return buffer;
    }

    /// <summary>
    /// Serialization is handed to NanoProfileBuffer.FromProfile, which receives the model object
    /// itself.
    /// </summary>
    private ResultBuffer ConvertPropertiesToResBuffer(System.Reflection.PropertyInfo[] props, object profile)
    {
        return Library.Nano25.NanoProfileBuffer.FromProfile(profile);
    }
}
