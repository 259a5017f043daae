namespace LayoutKeeper.Core;

/// <summary>
/// An app that is set to start when the user signs in, where that setting is
/// kept, and whether it is switched on.
/// </summary>
public sealed record StartupApp(
    string Name,
    string Id,
    StartupSource Source,
    bool AllUsers,
    bool Enabled,
    string ExecutablePath = null,
    string PackageFamilyName = null)
{
    /// <summary>False for store apps, whose setting cannot be switched here.</summary>
    public bool CanSwitch => Source != StartupSource.StoreApp;
}
