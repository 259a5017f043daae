using LayoutKeeper.Core;

namespace LayoutKeeper.App;

/// <summary>How the app lists of Settings are ordered: apps open now come before those only
/// saved in layouts or named in a list.</summary>
internal static class OpenAppRanks
{
    /// <summary>Whether the row's app has a window open right now.</summary>
    public static bool IsOpenApp(IgnoreCandidate row) => row.OpenNow;
}
