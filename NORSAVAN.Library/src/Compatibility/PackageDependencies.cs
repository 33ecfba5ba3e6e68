/*
 * Resolves allowed dependency assemblies for requests made by this assembly or its companion
 * assemblies in the same folder. Register runs at module load and attaches Resolve to
 * AppDomain.AssemblyResolve. On .NET Core it also attaches ResolveInRuntime to the default
 * AssemblyLoadContext's Resolving event, and that handler forwards to Resolve. Resolve blocks
 * re-entry per thread and checks that the request came from a kit assembly and names an allowed
 * assembly. It then tries a matching copy in the runtime directory before the file beside this
 * assembly, checking name, culture, public key token and version.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace NORSAVAN.Library.Compatibility;

/// <summary>
/// Loads only the allowed dependencies shipped beside this assembly so plugins may differ.
/// </summary>
internal static class PackageDependencies
{
    /// <summary>
    /// Simple names are matched ignoring case; a loaded assembly with one of these names counts as
    /// a kit assembly only when its file sits in DirectoryPath.
    /// </summary>
    private static readonly HashSet<string> Allowed = new(StringComparer.OrdinalIgnoreCase)
    {
        "NORSAVAN.Common", "NORSAVAN.Model", "NORSAVAN.Presentation",
        "Autofac", "Unity.Abstractions", "Unity.Container", "RestSharp", "Newtonsoft.Json",
        "Microsoft.Bcl.AsyncInterfaces", "Microsoft.Win32.Registry",
        "System.Buffers", "System.Diagnostics.DiagnosticSource", "System.Memory",
        "System.Numerics.Vectors", "System.Runtime.CompilerServices.Unsafe",
        "System.Security.AccessControl", "System.Security.Principal.Windows",
        "System.Text.Encoding.CodePages", "System.Text.Encodings.Web", "System.Text.Json",
        "System.Threading.Tasks.Extensions", "System.ValueTuple"
    };
    /// <summary>
    /// Each thread has its own set, which Resolve creates lazily because a ThreadStatic initializer
    /// would run on only one thread.
    /// </summary>
    [ThreadStatic]
    private static HashSet<string>? resolving;
    /// <summary>
    /// When no directory is found this is empty, and Resolve then declines every request.
    /// </summary>
    private static readonly string DirectoryPath = Path.GetDirectoryName(
        typeof(PackageDependencies).Assembly.Location) ?? "";

    [ModuleInitializer]
    internal static void Register()
    {
        AppDomain.CurrentDomain.AssemblyResolve += Resolve;
        // The CoreLib name marks .NET Core, where AssemblyLoadContext is looked up by reflection,
        // so no compile-time reference to it is needed; GetType with true throws if it is missing.
        if (typeof(object).Assembly.GetName().Name == "System.Private.CoreLib")
        {
            Type? context = Type.GetType("System.Runtime.Loader.AssemblyLoadContext, System.Runtime.Loader", true);
            object? current = context!.GetProperty("Default")!.GetValue(null, null);
            EventInfo? resolving = context.GetEvent("Resolving");
            System.Reflection.MethodInfo? method = typeof(PackageDependencies).GetMethod(
                nameof(ResolveInRuntime), BindingFlags.NonPublic | BindingFlags.Static);
            resolving!.AddEventHandler(current,
                Delegate.CreateDelegate(resolving.EventHandlerType!, method!));
        }
    }
    /// <summary>
    /// Null and empty tokens both count as length zero, so an unsigned request matches an unsigned
    /// file, while null against an eight-byte token returns false.
    /// </summary>
    private static bool SameToken(byte[]? left, byte[]? right)
    {
        int count = left?.Length ?? 0;
        if (count != (right?.Length ?? 0))
        {
            return false;
        }
        for (int i = 0; i < count; i++)
        {
            if (left?[i] != right?[i])
            {
                return false;
            }
        }
        return true;
    }
    /// <summary>
    /// Dynamic assemblies are rejected first; otherwise the assembly must be this one or have an
    /// allowed name, and in either case its file must lie in DirectoryPath.
    /// </summary>
    private static bool IsKitAssembly(Assembly assembly)
    {
        if (assembly.IsDynamic)
        {
            return false;
        }
        string? name = assembly.GetName().Name;
        return (assembly == typeof(PackageDependencies).Assembly ||
            name != null && Allowed.Contains(name))
            && string.Equals(Path.GetDirectoryName(assembly.Location), DirectoryPath,
                StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Without a static requester, such as on the Resolving path that passes null, the stack is
    /// walked, and the request counts when any frame outside this class belongs to a kit assembly.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool IsKitRequest(Assembly? requester)
    {
        if (requester != null && !requester.IsDynamic)
        {
            return IsKitAssembly(requester);
        }
        System.Diagnostics.StackFrame[]? frames =
            new System.Diagnostics.StackTrace().GetFrames();
        if (frames == null)
        {
            return false;
        }
        foreach (System.Diagnostics.StackFrame? frame in frames)
        {
            Type? candidate = frame.GetMethod()?.DeclaringType;
            if (candidate != null && candidate != typeof(PackageDependencies) &&
                IsKitAssembly(candidate.Assembly))
            {
                return true;
            }
        }
        return false;
    }
    /// <summary>
    /// Adapts the Resolving event signature, and passes no requester so IsKitRequest falls back to
    /// the stack walk.
    /// </summary>
    private static Assembly? ResolveInRuntime(object? context, AssemblyName requested)
    {
        return Resolve(null, new ResolveEventArgs(requested.FullName));
    }
    private static Assembly? RuntimePatch(AssemblyName requested)
    {
        if (typeof(object).Assembly.GetName().Name != "System.Private.CoreLib")
        {
            return null;
        }
        string file = Path.Combine(RuntimeEnvironment.GetRuntimeDirectory(),
            requested.Name + ".dll");
        if (!File.Exists(file))
        {
            return null;
        }
        AssemblyName candidate = AssemblyName.GetAssemblyName(file);
        Version? wanted = requested.Version;
        Version? available = candidate.Version;
        if (wanted == null || available == null || available.Major != wanted.Major ||
            available.Minor != wanted.Minor || available.Build != wanted.Build ||
            available.Revision != 0 ||
            !string.Equals(candidate.Name, requested.Name, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(candidate.CultureName ?? "", requested.CultureName ?? "",
                StringComparison.OrdinalIgnoreCase) ||
            !SameToken(candidate.GetPublicKeyToken(), requested.GetPublicKeyToken()))
        {
            return null;
        }
        return Assembly.LoadFrom(file);
    }
    private static Assembly? Resolve(object? sender, ResolveEventArgs args)
    {
        // Never re-enter the resolver for the same assembly name.
        resolving ??= new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Add returns false when this thread is already resolving the name further up the stack,
        // for example from a nested load triggered by LoadFrom.
        if (!resolving.Add(args.Name))
        {
            return null;
        }
        try
        {
            if (DirectoryPath.Length == 0 || !IsKitRequest(args.RequestingAssembly))
            {
                return null;
            }
            AssemblyName requested = new(args.Name);
            if (requested.Name == null || !Allowed.Contains(requested.Name))
            {
                return null;
            }
            // The runtime directory copy takes precedence over the one in DirectoryPath.
            Assembly? runtime = RuntimePatch(requested);
            if (runtime != null)
            {
                return runtime;
            }
            string path = Path.Combine(DirectoryPath, requested.Name + ".dll");
            if (!File.Exists(path))
            {
                return null;
            }
            AssemblyName candidate = AssemblyName.GetAssemblyName(path);
            if (!string.Equals(candidate.Name, requested.Name, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(candidate.CultureName ?? "",
                    requested.CultureName ?? "", StringComparison.OrdinalIgnoreCase) ||
                !SameToken(candidate.GetPublicKeyToken(), requested.GetPublicKeyToken()) ||
                requested.Version != null && candidate.Version != null &&
                candidate.Version < requested.Version)
            {
                return null;
            }
            return Assembly.LoadFrom(path);
        }
        finally
        {
            // Removing the name in finally lets later requests for the same name be resolved
            // again, even after an exception.
            resolving.Remove(args.Name);
        }
    }
}
