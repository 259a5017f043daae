namespace LayoutKeeper.Core;

/// <summary>
/// One launch <see cref="AppLauncher.PlanLaunches"/> plans: the key its result goes under, the saved
/// window whose app starts, what it opens (a file, a folder, pages or a profile argument), how many
/// windows are expected from it, and, when it is not to be launched, why.
/// </summary>
internal sealed record LaunchPlan(string Key, WindowSnapshot App, string? OpenWith = null,
    int ExpectedWindows = 1, string? SkipReason = null);
