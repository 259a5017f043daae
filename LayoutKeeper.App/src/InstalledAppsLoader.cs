using LayoutKeeper.Core;

namespace LayoutKeeper.App;

/// <summary>
/// Reads the installed apps once, off the UI thread, on a thread of its own that the shell's COM
/// calls can run on, and keeps the list for every page that shows apps.
/// </summary>
internal static class InstalledAppsLoader
{
    private static Task<IReadOnlyList<InstalledApp>>? _loading;

    /// <summary>The list from the last finished load, or null before one has finished.</summary>
    public static IReadOnlyList<InstalledApp>? Latest { get; private set; }

    /// <summary>The installed apps; a load already running or done is shared.</summary>
    public static Task<IReadOnlyList<InstalledApp>> LoadAsync()
    {
        if (_loading is { IsFaulted: false } loading) return loading;
        var done = new TaskCompletionSource<IReadOnlyList<InstalledApp>>();
        RunOnStaThread(() =>
        {
            try
            {
                var apps = InstalledApps.List();
                Latest = apps;
                done.SetResult(apps);
            }
            catch (Exception e)
            {
                AppLog.Error("Couldn't list the installed apps", e);
                done.SetResult([]);
            }
        });
        return _loading = done.Task;
    }

    /// <summary>Runs <paramref name="work"/> on a new background STA thread.</summary>
    public static void RunOnStaThread(Action work)
    {
        var thread = new Thread(() => work()) { IsBackground = true, Name = "Installed apps" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }
}
