namespace LayoutKeeper.Core;

/// <summary>
/// Which optionally used Windows features this Windows has, so none is used where it is missing.
/// </summary>
public static class WindowsVersion
{
    /// <summary>
    /// Read once per process.
    /// </summary>
    private static readonly Version Current = Detect();

    /// <summary>
    /// An app without a compatibility manifest may be given a lower version here than the real one.
    /// </summary>
    private static Version Detect() => Environment.OSVersion.Version;

    public static bool HasStoreApps => Current >= new Version(6, 2);
    public static bool HasMonitorDpi => Current >= new Version(6, 3);
    /// <summary>
    /// The third part is the build number, so these compare Windows 10 builds.
    /// </summary>
    public static bool HasDarkScrollbars => Current >= new Version(10, 0, 17763);
    public static bool HasWindowDpi => Current >= new Version(10, 0, 14393);
    public static bool HasPerMonitorV2 => Current >= new Version(10, 0, 15063);

    /// <summary>Whether the system icon font draws the glyphs this app uses.</summary>
    public static bool HasIconFont => Current >= new Version(10, 0);

    public static string Describe() => Current.ToString();
}
