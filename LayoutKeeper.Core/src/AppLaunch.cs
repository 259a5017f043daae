namespace LayoutKeeper.Core;

/// <summary>
/// What became of one relaunch: the status, and for a skip or a failure, why.
/// </summary>
public sealed record AppLaunch(LaunchStatus Status, string? Detail = null)
{
    /// <summary>The status as a person reads it, for a window that isn't running.</summary>
    public string Describe() => Status switch
    {
        LaunchStatus.Launched    => L.T("launched"),
        LaunchStatus.WouldLaunch => L.T("would be launched"),
        LaunchStatus.Skipped     => L.T("not relaunched: {0}", Detail ?? ""),
        _                        => L.T("couldn't launch: {0}", Detail ?? ""),
    };
}
