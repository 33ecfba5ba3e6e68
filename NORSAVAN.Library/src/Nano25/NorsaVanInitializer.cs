using Teigha.Runtime;

namespace NORSAVAN.Library.Nano25;

/// <summary>
/// The extension application nanoCAD starts when it loads the plug-in.
/// </summary>
public sealed class NorsaVanInitializer : IExtensionApplication
{
    readonly SubscriptionExtension _subscription = new();

    public void Initialize() => _subscription.Initialize();

    public void Terminate() => _subscription.Terminate();
}
