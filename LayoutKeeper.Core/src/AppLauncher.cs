using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using LayoutKeeper.Core.Interop;

namespace LayoutKeeper.Core;

/// <summary>
/// Relaunch: opening applications that are not running when a layout is applied.
///
/// <para>A saved layout names the application each window belonged to
/// (<see cref="WindowSnapshot.AppUserModelId"/> for a Store app, the program file otherwise),
/// and when the layout is applied any marked application that has no window open is started.
/// All of them go at once instead of choosing applications one at a time after every reboot.</para>
///
/// <para>Explorer folder windows are launched one per saved folder; a folder that is already open is
/// not launched again, and saved folder-less windows beyond those already open get a plain Explorer
/// window. Browsers with saved pages get a new window with those pages for each saved window
/// that has no open counterpart; other browser windows are started once per profile.
/// A desktop app is started once per saved file or folder, a detected file that has gone away being
/// left out. The Remote Desktop page is opened once when none is open.</para>
///
/// <para>
/// <b>Launching and waiting.</b> <see cref="LaunchMissing"/> asks each application to start,
/// then waits a short while for the new windows so Apply can arrange them; what became of each launch
/// is in the returned <see cref="AppLaunch"/>, so the list can show it. The <b>Screen Wizard</b> start
/// (see <see cref="StartOne"/>) launches a single application and waits for its window.
/// </para>
/// </summary>
public static class AppLauncher
{
    /// <summary>How long to wait for windows after asking applications to start. Screen Wizard's
    /// default wait (see <see cref="StartOne"/>) is the same.</summary>
    public static readonly TimeSpan WindowTimeout = TimeSpan.FromSeconds(15);

    /// <summary>Once every relaunched application has a window, how long no new window may appear
    /// before the wait ends - Explorer in particular opens more than one.</summary>
    private static readonly TimeSpan Settle = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(250);
    internal static bool CanRestoreBrowserPages(WindowSnapshot w) =>
        w.Pages.Count > 0 && BrowserPages.Supports(w)
        && BrowserPages.Clean(w.Pages).Count > 0;

    public static string AppKey(WindowSnapshot w) =>
        w.AppUserModelId ?? w.ProcessPath;

    /// <summary>
    /// The identity used to launch an application. <see cref="AppKey"/> is what windows are
    /// matched by, but one program can own windows that are not the same thing to start: the Remote
    /// Desktop page, a browser window with saved pages, a browser profile, or an Explorer
    /// window on a given folder. Each of those gets its own key; everything else launches by
    /// <see cref="AppKey"/>.
    /// </summary>
    public static string LaunchKey(WindowSnapshot w)
    {
        // The order of these checks decides the key. A Remote Desktop window is keyed as remote
        // even if it also carries pages or a profile, and pages take precedence over a bare
        // profile.
        if (RemoteDesktop.IsRemote(w))
            return "remote|" + AppKey(w);
        if (w.Pages.Count > 0 && BrowserPages.Supports(w))
            return "pages|" + AppKey(w) + "|" + (w.BrowserProfile ?? "") + "|" + string.Join(" ", w.Pages);
        if (w.BrowserProfile is { } profile && BrowserPages.Supports(w))
            return AppKey(w) + "|profile|" + profile;

        return ExplorerFolders.IsExplorerWindow(w) && w.OpenWith is { } folder
            ? "explorer|" + ExplorerFolders.Normalize(folder)
            : AppKey(w);
    }

    /// <summary>
    /// Ask every relaunchable application in the saved layout that has no window open to start, and
    /// say what became of each - for the app list's Relaunch column.
    ///
    /// <para>After launching, waits until the launched applications show their windows, or until
    /// <see cref="WindowTimeout"/> has passed, so that Apply can arrange them. With
    /// <paramref name="dryRun"/> nothing is started and nothing is waited for.</para>
    /// </summary>
    public static IReadOnlyDictionary<string, AppLaunch> LaunchMissing(
        IReadOnlyList<WindowSnapshot> saved, IReadOnlyList<OpenWindow> open, bool dryRun,
        IProgress<string>? progress = null)
    {
        // Never create a new browser profile to satisfy an old layout entry. Browser
        // accounts are user data, not caches; if a profile folder was deleted or moved,
        // omit that profile argument rather than silently making a new browser account.
        saved = [.. saved.Select(w => w.BrowserProfile is { } p
            && BrowserPages.Supports(w)
            && !BrowserProfiles.Exists(w.ProcessPath, p)
                ? w with { BrowserProfile = null } : w)];
        // Results are keyed by LaunchKey and compared case-insensitively, so windows that launch
        // the same way share one entry and one status.
        var results = new Dictionary<string, AppLaunch>(StringComparer.OrdinalIgnoreCase);
        var started = new List<(WindowSnapshot App, int Wanted)>();
        // Folders already open in Explorer, and how many Explorer windows are open without a
        // known folder.
        var tabsByWindow = saved.Any(w => w.Relaunch && ExplorerFolders.IsExplorerWindow(w))
            ? ExplorerFolders.GetByWindow() : new Dictionary<nint, IReadOnlyList<ExplorerTab>>();
        var openFolders = tabsByWindow.Values
            .SelectMany(tabs => tabs).Select(t => ExplorerFolders.Normalize(t.Path))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // An Explorer window the folder query returned no tabs for is counted as a folder-less
        // window. That count sets how many saved folder-less windows PlanLaunches leaves out.
        var openHome = open.Count(o =>
            ExplorerFolders.IsExplorerWindow(o.Snapshot) && !tabsByWindow.ContainsKey(o.Handle));

        var plans = PlanLaunches(saved, [.. open.Select(o => o.Snapshot)], openFolders, openHome);
        foreach (var plan in plans)
        {
            if (plan.SkipReason is { } skip)
            {
                // TryAdd keeps whatever status an earlier plan with the same key already recorded,
                // so a skip never replaces a launch or failure.
                results.TryAdd(plan.Key, new AppLaunch(LaunchStatus.Skipped, skip));
                AppLog.Info("Relaunch: " + DisplayName(plan.App) + " skipped, " + skip);
                continue;
            }
            if (dryRun)
            {
                results[plan.Key] = new AppLaunch(LaunchStatus.WouldLaunch);
                continue;
            }

            // Pages, profile-only and argument-less launches show just the app name. Only a saved
            // file or folder is named in the progress text.
            progress?.Report(plan.OpenWith is null
                || BrowserPages.IsPagesLaunch(plan.OpenWith)
                || plan.OpenWith.StartsWith("--profile-directory", StringComparison.Ordinal)
                    ? L.T("Launching {0}...", DisplayName(plan.App))
                    : L.T("Launching {0} with {1}...", DisplayName(plan.App),
                        Path.GetFileName(ExplorerFolders.Normalize(plan.OpenWith))));
            try
            {
                Launch(plan.App, plan.OpenWith);
                results[plan.Key] = new AppLaunch(LaunchStatus.Launched);
                // Kept only so the trailing wait knows which windows to watch for - it
                // does not decide what the list says.
                started.Add((plan.App, plan.ExpectedWindows));
                AppLog.Info("Relaunch: started " + Describe(plan));
            }
            // A layout keeps for years - any launch can be refused (elevation required, a policy
            // blocking it, a program that has gone away since the layout was saved).
            catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or COMException)
            {
                // Another window of the same app may already have launched under this key;
                // keep that, and never overwrite Launched with a later failure.
                if (!results.TryGetValue(plan.Key, out var was)
                    || was.Status != LaunchStatus.Launched)
                    results[plan.Key] = new AppLaunch(LaunchStatus.Failed, ex.Message);
                AppLog.Info($"Relaunch: couldn't start {Describe(plan)}: {ex.Message}");
            }
        }

        // A dry run, or a run where every launch was skipped or failed, returns at once without
        // waiting.
        if (started.Count > 0)
            WaitForWindows(started, [.. open.Select(o => o.Handle)]);
        return results;
    }

    private static string Describe(LaunchPlan plan)
    {
        // The app id is added to the log line only for Store apps, where the file name alone says
        // little.
        var id = plan.App.AppUserModelId is { } aumid ? $" (app id {aumid})" : "";
        var profile = plan.App.BrowserProfile is null ? "" : " in its profile";
        // Whether the launch carried saved pages or a saved file or folder; a bare profile
        // argument is not worth mentioning.
        var what = plan.OpenWith is { } arguments
            && (!arguments.StartsWith("--profile-directory", StringComparison.Ordinal)
                || BrowserPages.IsPagesLaunch(arguments))
                ? BrowserPages.IsPagesLaunch(arguments)
                    ? " in a new window with its saved pages" : " with a saved file or folder"
                : "";
        return DisplayName(plan.App) + id + profile + what;
    }

    /// <summary>The launch plan for the windows that need launching - split per window where that
    /// matters, so that each comes back as it was.
    ///
    /// <para><paramref name="openHomeWindows"/> is how many folder-less Explorer windows were already
    /// open; that many saved folder-less windows are not launched again.</para></summary>
    internal static IReadOnlyList<LaunchPlan> PlanLaunches(
        IReadOnlyList<WindowSnapshot> saved, IReadOnlyList<WindowSnapshot> open,
        ISet<string> openFolders, int openHomeWindows = 0)
    {
        var plans = new List<LaunchPlan>();
        var marked = saved.Where(w => w.Relaunch).ToList();

        // One Explorer window per saved folder that is not already open; a folder that is not
        // safe to put on the command line gets a plain window.
        // Folder-less snapshots: as many as are not already open.
        foreach (var w in marked.Where(w => ExplorerFolders.IsExplorerWindow(w) && w.OpenWith is not null).DistinctBy(LaunchKey, StringComparer.OrdinalIgnoreCase))
            if (!openFolders.Contains(ExplorerFolders.Normalize(w.OpenWith!)))
                plans.Add(new LaunchPlan(LaunchKey(w), w,
                    ExplorerFolders.IsSafeToOpen(w.OpenWith!) ? w.OpenWith : null, 1));
        // Skip drops the first openHomeWindows entries. For example, 3 saved folder-less windows
        // with 1 already open gives 2 launches, and 0 saved with 2 open gives none.
        foreach (var w in marked.Where(w => ExplorerFolders.IsExplorerWindow(w) && w.OpenWith is null).Skip(openHomeWindows))
            plans.Add(new LaunchPlan(LaunchKey(w), w));

        // The Remote Desktop page is one window however many copies were saved, so it is opened
        // once, and not at all when one is already open.
        if (marked.FirstOrDefault(RemoteDesktop.IsRemote) is { } remote
            && !open.Any(RemoteDesktop.IsRemote))
            plans.Add(new LaunchPlan(LaunchKey(remote), remote,
                "--app=https://remotedesktop.google.com/access"));

        // Saved pages: each saved browser window that has no matching open window gets a
        // new window with its pages.
        foreach (var browser in marked.Where(CanRestoreBrowserPages)
            .GroupBy(AppKey, StringComparer.OrdinalIgnoreCase))
        {
            var savedOfBrowser = marked.Where(w =>
                BrowserPages.Supports(w) && string.Equals(AppKey(w), browser.Key,
                    StringComparison.OrdinalIgnoreCase)).ToList();
            // Only the snapshots matter for matching, so the handle is left as zero. Only saved
            // windows with no open counterpart go on to get a pages launch.
            var alreadyOpen = open
                .Where(o => BrowserPages.Supports(o) && savedOfBrowser.Any(s => WindowMatcher.SameApp(s, o)))
                .Select(o => new OpenWindow(IntPtr.Zero, o)).ToList();
            // Windows that matched an open browser window produce no plan, so only the surplus
            // saved windows are reopened with their pages.
            foreach (var match in WindowMatcher.Match(savedOfBrowser, alreadyOpen).Where(m =>
                m.Open is null && CanRestoreBrowserPages(m.Saved)))
                plans.Add(new LaunchPlan(LaunchKey(match.Saved), match.Saved,
                    ProfilePrefix(match.Saved) + BrowserPages.Arguments(match.Saved.Pages), 1));
        }

        // Other browser windows: one launch per browser and profile.
        foreach (var browser in marked.Where(w =>
                BrowserPages.Supports(w) && !CanRestoreBrowserPages(w))
            .GroupBy(w => (AppKey(w).ToLowerInvariant(), w.BrowserProfile?.ToLowerInvariant())))
        {
            var first = browser.First();
            // A saved or open window without a profile matches any profile of the same browser, so
            // a profile-less entry never starts a second browser instance.
            if (!open.Any(o => BrowserPages.Supports(o) && WindowMatcher.SameApp(first, o)
                && (first.BrowserProfile is null || o.BrowserProfile is null
                    || string.Equals(first.BrowserProfile, o.BrowserProfile, StringComparison.OrdinalIgnoreCase))))
            {
                // Trim removes the space that ProfilePrefix leaves at the end when there is no
                // file. An empty result becomes null, so the browser starts with no arguments.
                var args = (ProfilePrefix(first) + (first.OpenWith is { } w ? Arguments(w) : "")).Trim();
                plans.Add(new LaunchPlan(LaunchKey(first), first,
                    args.Length == 0 ? null : args, browser.Count()));
            }
        }

        foreach (var app in marked.Where(w => !ExplorerFolders.IsExplorerWindow(w) && !RemoteDesktop.IsRemote(w)
            && !BrowserPages.Supports(w))
            .Where(w => !open.Any(o => !RemoteDesktop.IsRemote(o) && WindowMatcher.SameApp(w, o))).GroupBy(AppKey, StringComparer.OrdinalIgnoreCase))
        {
            var first = app.First();
            // A plan with a skip reason expects 0 windows and is never launched. LaunchMissing
            // reports it as Skipped.
            if (CannotRelaunchReason(first) is { } reason)
                plans.Add(new LaunchPlan(app.Key, first, null, 0, reason));
            else
            {
                // Only a detected path is checked on disk. Paths chosen another way, missing ones,
                // and ones starting with a backslash are kept without checking, so a network path
                // is not probed.
                var documents = app.Where(w => w.OpenWithOrigin != OpenWithOrigin.Detected
                        || w.OpenWith is null || w.OpenWith.StartsWith(@"\", StringComparison.Ordinal)
                        || File.Exists(w.OpenWith)) // the file went away since the layout was saved
                    .Select(w => w.OpenWith)
                    .Where(f => !string.IsNullOrWhiteSpace(f))
                    .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                // With no usable document, one plan starts the app once and expects as many
                // windows as were saved for it.
                if (documents.Count == 0)
                    plans.Add(new LaunchPlan(app.Key, first, null, app.Count()));
                else
                    plans.AddRange(documents.Select(f => new LaunchPlan(app.Key, first, f)));
            }
        }
        return plans;
    }

    /// <summary>The <c>--profile-directory=Profile 2</c> for Relaunch / Screen Wizard - empty when
    /// there is no profile or it is not safe to pass.</summary>
    private static string ProfilePrefix(WindowSnapshot w) =>
        w.BrowserProfile is { } d && BrowserProfiles.IsSafeDirectory(d)
            ? BrowserProfiles.Argument(d) + " " : "";

    /// <summary>
    /// Why an application cannot be relaunched as it was, or <c>null</c> if it can.
    /// The ending "save the layout again" is the permanent instruction.
    /// </summary>
    internal static string? CannotRelaunchReason(WindowSnapshot w) =>
        w.AppUserModelId is not null ? null
        : w.ProcessPath.Length == 0 ? L.T("program path unknown")
        : Path.GetFileName(w.ProcessPath).Equals("ApplicationFrameHost.exe", StringComparison.OrdinalIgnoreCase)
            || w.ProcessPath.Contains(@"\WindowsApps\", StringComparison.OrdinalIgnoreCase)
            ? L.T("Store app saved without an app id; save the layout again") : null;

    /// <summary>A saved file path as an argument - trimmed, and quoted when it is a full path, so
    /// <c>C:\My Code\main.py</c> is read as all of it.</summary>
    internal static string Arguments(string openWith)
    {
        var trimmed = openWith.Trim();
        var path = trimmed.Trim('"');
        // Arguments(" C:\My Code\main.py ") gives "\"C:\My Code\main.py\"", and an already quoted
        // full path is not quoted twice. A relative or switch-like value is passed on trimmed but
        // unquoted.
        return Path.IsPathFullyQualified(path) ? "\"" + path + "\"" : trimmed;
    }

    /// <summary>
    /// The Screen Wizard's start - launches one application and waits for its new window for
    /// up to <paramref name="timeout"/> (<see cref="WindowTimeout"/> by default).
    /// </summary>
    public static OpenWindow? StartOne(WindowSnapshot w, TimeSpan? timeout = null)
    {
        // The handles are captured before launching, so a window that was already open is never
        // returned as the new one.
        var before = WindowEnumerator.GetOpenWindows().Select(o => o.Handle).ToHashSet();
        // The window is forced to Relaunch and compared against nothing open, so a plan is always
        // produced unless the app has a skip reason.
        var plan = PlanLaunches([w with { Relaunch = true }], [], new HashSet<string>(StringComparer.OrdinalIgnoreCase))
            .FirstOrDefault();
        if (plan is null || plan.SkipReason is not null)
            return null;
        Launch(plan.App, plan.OpenWith);
        AppLog.Info("Screen Wizard: started " + Describe(plan));

        var sw = Stopwatch.StartNew();
        while (sw.Elapsed < (timeout ?? WindowTimeout))
        {
            Thread.Sleep(PollInterval);
            // The first new window of the same app is returned, even if it belongs to a different
            // launch of that app.
            if (WindowEnumerator.GetOpenWindows()
                .FirstOrDefault(o => !before.Contains(o.Handle) && WindowMatcher.SameApp(w, o.Snapshot)) is { } window)
                return window;
        }
        return null;
    }

    private static void Launch(WindowSnapshot w, string? openWith)
    {
        if (ExplorerFolders.IsExplorerWindow(w))
        {
            // Explorer is started through the shell by name rather than from the saved process
            // path.
            var psi = new ProcessStartInfo("explorer.exe") { UseShellExecute = true };
            // Reopen on the folder it was saved for when there was one.
            if (openWith is not null && ExplorerFolders.IsSafeToOpen(openWith))
                psi.Arguments = Arguments(openWith);
            Process.Start(psi)?.Dispose();
            return;
        }

        if (w.AppUserModelId is { } aumid)
        {
            if (openWith is null)
            {
                // No file: the shell's AppsFolder starts an app by its Application User
                // Model ID.
                Process.Start(new ProcessStartInfo("explorer.exe", @"shell:AppsFolder\" + aumid)
                {
                    UseShellExecute = true,
                })?.Dispose();
                return;
            }

            // With an argument, through the activation manager, since the AppsFolder
            // launcher takes none. Flags 0: no options.
            var manager = (NativeMethods.IApplicationActivationManager)new NativeMethods.ApplicationActivationManager();
            // A failing HRESULT becomes an exception, typically a COMException, which
            // LaunchMissing records as Failed.
            try
            {
                Marshal.ThrowExceptionForHR(
                    manager.ActivateApplication(aumid, Arguments(openWith), 0, out _));
            }
            finally
            {
                // The manager is released even when activation throws, so the COM object is not
                // left to the finalizer.
                Marshal.ReleaseComObject(manager);
            }
            return;
        }

        var direct = new ProcessStartInfo(w.ProcessPath)
        {
            UseShellExecute = true,
            WorkingDirectory = Path.GetDirectoryName(w.ProcessPath) ?? "",
        };
        // The saved file or folder, where there is one.
        if (openWith is not null)
            direct.Arguments = Arguments(openWith);
        Process.Start(direct)?.Dispose();
    }

    /// <summary>
    /// Wait for each relaunched application to show a window. The wait ends once each has as many
    /// windows as it should end up with, once all have at least one and no new window has appeared
    /// for <see cref="Settle"/>, or after <see cref="WindowTimeout"/>. None of these is an error; the
    /// log says which application showed a window and when.
    /// </summary>
    private static void WaitForWindows(List<(WindowSnapshot App, int Wanted)> apps, HashSet<nint> existing)
    {
        var sw = Stopwatch.StartNew();
        var lastNew = TimeSpan.Zero;           // when the newest window was seen
        var seen = 0;
        var foundAt = new TimeSpan?[apps.Count];
        while (sw.Elapsed < WindowTimeout)
        {
            Thread.Sleep(PollInterval);
            // Only windows that appeared after the launches count, so windows open beforehand
            // never satisfy the wait.
            var fresh = WindowEnumerator.GetOpenWindows().Where(w => !existing.Contains(w.Handle)).ToList();
            var counts = apps.Select(a => fresh.Count(w => WindowMatcher.SameApp(a.App, w.Snapshot))).ToList();
            for (var i = 0; i < apps.Count; i++)
                if (counts[i] > 0 && foundAt[i] is null) foundAt[i] = sw.Elapsed;
            // A plan expecting 0 windows counts as done at once. The loop ends when every app has
            // reached its expected count.
            if (apps.Select((a, i) => counts[i] >= a.Wanted).All(done => done))
                break;               // everything that was asked for is there
            // Any change in the total, up or down, restarts the settle clock. The wait therefore
            // continues while windows are still arriving.
            if (counts.Sum() != seen) { seen = counts.Sum(); lastNew = sw.Elapsed; }
            // The settle rule only applies once every app has at least one window. One app that
            // never shows a window keeps the wait going until WindowTimeout.
            if (counts.All(c => c > 0) && sw.Elapsed - lastNew > Settle)
                break;               // all there, and no new window for a while
        }

        // One log line per launch key. The index still points at the first plan's slot in foundAt,
        // so later documents of the same app are not logged separately.
        foreach (var (app, i) in apps.Select((a, i) => (a.App, i)).DistinctBy(a => LaunchKey(a.App), StringComparer.OrdinalIgnoreCase))
        {
            AppLog.Info(foundAt[i] is TimeSpan at
                ? $"Relaunch: {DisplayName(app)} showed a window after {at.TotalSeconds:0.0} s"
                : $"Relaunch: {DisplayName(app)} showed no window within {sw.Elapsed.TotalSeconds:0} s; still watching for it");
        }

        // Give the new windows a moment to finish drawing before Apply arranges them.
        Thread.Sleep(TimeSpan.FromMilliseconds(500));
    }

    /// <summary>A name a person recognises - the package name for a Store app's frame window, otherwise
    /// the program's file name, otherwise the app id.</summary>
    private static string DisplayName(WindowSnapshot w) =>
        w.ClassName == "ApplicationFrameWindow" && w.AppUserModelId is { } aumid
            ? aumid.Split('_')[0]
            : w.ProcessPath.Length > 0
                ? Path.GetFileName(w.ProcessPath)
                : w.AppUserModelId ?? "app";
}
