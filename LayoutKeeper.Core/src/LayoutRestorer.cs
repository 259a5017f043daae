using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using LayoutKeeper.Core.Interop;
using static LayoutKeeper.Core.Interop.NativeMethods;

namespace LayoutKeeper.Core;

public static class LayoutRestorer
{
    /// <summary>How long to watch for windows of relaunched apps that were still loading when restore ran.
    /// Two checks at 3 s and 5 s cover most splash-screen apps. Slower ones (Word opening a document,
    /// installers) get a slower poll for as long as the app has shown no window at all, up to a minute
    /// after the restore began.</summary>
    private static readonly TimeSpan[] FollowUpWaits = [TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(5)];
    private static readonly TimeSpan SlowAppTimeout = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan SlowAppPoll = TimeSpan.FromSeconds(2);

    /// <summary>Windows bigger than their zone, remembered across the run: handle to the zone they
    /// were held to. Their floated positions aren't saved ones, so if a later restore finds one moved
    /// again - by an app, a drag, an undo - it gets put back on its zone instead of being taken
    /// as the user's new choice. Cleared when a window fits its zone or is shown through a viewport.</summary>
    private static readonly ConcurrentDictionary<nint, Rect> Oversized = new();

    /// <summary>
    /// Monitors are keyed by saved device name without regard to case, and with duplicates the
    /// first one listed wins. A null name is keyed as an empty string, so it never throws.
    /// </summary>
    internal static Dictionary<string, MonitorMapping> BySavedDevice(IReadOnlyList<MonitorMapping> monitors) =>
        monitors.GroupBy(m => m.Saved.DeviceName ?? "", StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

    public static RestoreReport Restore(Layout layout, bool dryRun = false, bool? relaunch = null,
        IProgress<string>? progress = null, Func<WindowSnapshot, bool>? ignore = null,
        bool leaveMinimized = false)
    {
        var mapped = MonitorMapper.Map(layout.Monitors, DisplayEnumerator.GetMonitors());
        var bySavedDevice = BySavedDevice(mapped);
        // A window that was open when the group was saved but matches no rule now (a foreground-only
        // filter, a skipped app) is left where it is rather than reported as missing and maybe
        // launched. Nothing else moves it either: it isn't in the saved set.
        IReadOnlyList<WindowSnapshot> saved = ignore is null
            ? layout.Windows
            : layout.Windows.Where(w => !ignore(w)).ToList();
        var zones = ZonesOf(layout);
        var open = WindowEnumerator.GetOpenWindows();

        // The clock is read for the follow-up timeout and for the seconds shown in notes and the
        // log.
        var clock = Stopwatch.StartNew();  // endures across relaunch + follow-up

        // Relaunch apps that are saved as running but aren't, before matching windows.
        IReadOnlyDictionary<string, AppLaunch> launches = new Dictionary<string, AppLaunch>();
        if (relaunch ?? layout.RelaunchMissingApps)
        {
            launches = AppLauncher.LaunchMissing(saved, open, dryRun, progress);
            // The open windows are listed again only when something was launched, so the new
            // windows can take part in matching.
            if (launches.Values.Any(l => l.Status == LaunchStatus.Launched))
            {
                open = WindowEnumerator.GetOpenWindows();
            }
        }

        var matches = WindowMatcher.Match(saved, open);

        // Track per-window outcomes so the follow-up pass can update specific entries.
        var handles = new IntPtr?[matches.Count];
        var results = matches.Select((m, i) =>
        {
            launches.TryGetValue(AppLauncher.LaunchKey(m.Saved), out var launch);
            if (m.Open is null)
            {
                return new RestoreResult(m.Saved, RestoreOutcome.NotRunning, launch?.Describe(), false);
            }
            handles[i] = m.Open.Handle;
            bySavedDevice.TryGetValue(m.Saved.MonitorDeviceName, out var dest);
            var relaunched = launch?.Status == LaunchStatus.Launched;
            return Apply(m.Saved, m.Open, dest, dryRun,
                leaveMinimized: leaveMinimized && !relaunched, zones: zones) with
            { Launched = relaunched };
        }).ToList();

        // For apps whose main window takes a while to appear (splash screens, shell activation),
        // re-scan after each wait and place anything that turned up. Matching only against the
        // leftover windows, and never leaving a window minimised. Skips entirely when nothing was
        // relaunched.
        if (!dryRun && launches.Values.Any(l => l.Status == LaunchStatus.Launched))
        {
            var stop = false;
            // Each wait runs regardless of the result before it; only the slow poll below looks at
            // it.
            foreach (var wait in FollowUpWaits)
            {
                Thread.Sleep(wait);
                stop = FollowUp(saved, results, handles, launches, bySavedDevice, clock, zones);
            }

            // An app that hasn't shown any window yet (Word on a big file, a package's first cold
            // start): keep watching, slowly, until one appears or the time is up. The note on the row
            // is the way to see what it ended up doing.
            while (stop && clock.Elapsed < SlowAppTimeout)
            {
                Thread.Sleep(SlowAppPoll);
                stop = FollowUp(saved, results, handles, launches, bySavedDevice, clock, zones);
            }

            DescribeMissing(results, launches, clock);
        }

        return new RestoreReport(mapped, results);
    }

    /// <summary>Moves one saved window onto a chosen open window.</summary>
    public static RestoreResult PlaceOne(Layout layout, WindowSnapshot saved, OpenWindow target)
    {
        var mapped = MonitorMapper.Map(layout.Monitors, DisplayEnumerator.GetMonitors());
        // The first monitor whose saved name matches is used; with no match the window is placed
        // by its saved bounds alone.
        var dest = mapped.FirstOrDefault(m =>
            string.Equals(m.Saved.DeviceName, saved.MonitorDeviceName, StringComparison.OrdinalIgnoreCase));
        return Apply(saved, target, dest, dryRun: false, zones: ZonesOf(layout));
    }

    /// <summary>A window that could still have been starting in the wait above gets a note saying so,
    /// instead of only "the app didn't start with its window" - which is wrong when the window came
    /// later or the app kept that window for itself.</summary>
    private static void DescribeMissing(List<RestoreResult> results,
        IReadOnlyDictionary<string, AppLaunch> launches, Stopwatch clock)
    {
        var open = WindowEnumerator.GetOpenWindows();
        for (int i = 0; i < results.Count; i++)
        {
            var r = results[i];
            // Only launched apps whose window is still not found get a note, and the note is added
            // to the launch's own description.
            if (r.Outcome != RestoreOutcome.NotRunning ||
                !launches.TryGetValue(AppLauncher.LaunchKey(r.Saved), out var launch) ||
                launch.Status != LaunchStatus.Launched) continue;
            var windows = open.Count(o => WindowMatcher.SameApp(r.Saved, o.Snapshot));
            // No window at all means the app may still be starting; windows found but all taken
            // means the app opened fewer windows than were saved.
            var note = windows == 0
                ? L.T("{0} (no window of this app after {1:0} s)", r.Detail!, clock.Elapsed.TotalSeconds)
                : L.T("{0} (the app opened {1} window(s), all used for other saved windows)", r.Detail!, windows);
            results[i] = r with { Detail = note };
        }
    }

    /// <summary>Re-checks the still-missing saved windows against the windows that are open now,
    /// placing any match found. Returns true while a missing window's app has no window open at all
    /// yet, so the caller keeps watching.</summary>
    private static bool FollowUp(IReadOnlyList<WindowSnapshot> saved, List<RestoreResult> results,
        IntPtr?[] handles, IReadOnlyDictionary<string, AppLaunch> launches,
        Dictionary<string, MonitorMapping> bySavedDevice, Stopwatch clock,
        ZoneLookup? zones)
    {
        bool Launched(WindowSnapshot w) =>
            launches.TryGetValue(AppLauncher.LaunchKey(w), out var launch) && launch.Status == LaunchStatus.Launched;

        var open = WindowEnumerator.GetOpenWindows();
        var byHandle = open.ToDictionary(o => o.Handle);

        // A window of a just-launched app that was already found may have been moved by the app as it
        // finished starting (a splash screen going away, a position the app remembers), so it is put
        // in place again while it's still open.
        for (int i = 0; i < saved.Count; i++)
        {
            // Only windows of apps launched in this run are placed again; windows that were
            // already running were placed once and aren't touched.
            if (handles[i] is not { } handle || !Launched(saved[i]) || !byHandle.TryGetValue(handle, out var target))
                continue;
            bySavedDevice.TryGetValue(saved[i].MonitorDeviceName, out var dest);
            var first = Apply(saved[i], target, dest, dryRun: false, zones: zones);
            if (first.Outcome == RestoreOutcome.Restored)
            {
                results[i] = first with { Launched = true };
            }
        }

        // Entries that are missing but whose app wasn't launched here are never retried, since no
        // window of theirs is expected to turn up.
        var stillMissing = Enumerable.Range(0, saved.Count)
            .Where(i => handles[i] is null && Launched(saved[i])).ToList();
        if (stillMissing.Count == 0) return false;

        // Only match where a handle is still missing, and never against a window that's already placed:
        // a second saved entry for the same app (a second document, say, or a second instance of an
        // editor) matching a window that already belongs to another would move that one instead, and
        // the match set has to be globally 1:1.
        var used = handles.Where(h => h.HasValue).Select(h => h!.Value).ToHashSet();
        var candidates = open.Where(o => !used.Contains(o.Handle)).ToList();
        var matches = WindowMatcher.Match(stillMissing.Select(i => saved[i]).ToList(), candidates);

        for (int j = 0; j < matches.Count; j++)
        {
            if (matches[j].Open is not { } target) continue;
            // Match results line up index by index with stillMissing, so j maps back to the slot
            // in saved and handles.
            var i = stillMissing[j];
            handles[i] = target.Handle;
            bySavedDevice.TryGetValue(saved[i].MonitorDeviceName, out var dest);
            results[i] = Apply(saved[i], target, dest, dryRun: false, zones: zones) with { Launched = true };
            AppLog.Info($"Relaunch: a late window of {Path.GetFileName(saved[i].ProcessPath)} was put in place after {clock.Elapsed.TotalSeconds:0} s");
        }

        // Keep watching only while a missing window's app has no window open at all yet: once it has,
        // the window it opened is taken and waiting longer won't bring another.
        return stillMissing.Any(i => handles[i] is null &&
            !open.Any(o => WindowMatcher.SameApp(saved[i], o.Snapshot)));
    }

    private static RestoreResult Apply(WindowSnapshot saved, OpenWindow target, MonitorMapping? monitor,
        bool dryRun, bool leaveMinimized = false, ZoneLookup? zones = null)
    {
        var live = new WINDOWPLACEMENT { length = Marshal.SizeOf<WINDOWPLACEMENT>() };
        if (!GetWindowPlacement(target.Handle, ref live))
        {
            return new RestoreResult(saved, RestoreOutcome.Failed,
                L.T("window closed before it could be moved"));
        }

        // A saved maximized window has its normal bounds moved onto its saved monitor first, so
        // translating them lands it on the target monitor and un-maximizing later doesn't drop it
        // on another screen.
        var baseRect = monitor != null && (saved.State == WindowState.Maximized || saved.RestoreToMaximized)
            ? WindowPlacer.MoveOntoMonitor(saved.NormalBounds, monitor.Saved)
            : saved.NormalBounds;
        var destRect = monitor == null ? baseRect : WindowPlacer.Translate(baseRect, monitor.Saved, monitor.Target);

        // Where the layout holds this window to a zone of its monitor, the zone decides its frame, and
        // the window's border is needed to turn that frame into the placement's bounds. A window whose
        // monitor isn't connected gets no zone.
        var spot = monitor is { IsFallback: false } ? zones?.Invoke(saved, monitor.Target) : null;
        // Where the window's border can't be measured, a default for the target monitor's DPI is
        // used.
        var border = spot is { } ? WindowEnumerator.FrameBorderOf(target.Handle) ?? FrameBorder.Default(monitor!.Target.Dpi) : default;
        if (spot is { } held) destRect = ScreenWizard.NormalBoundsFor(held, border, monitor!.Target);

        // A fallback monitor means the saved one isn't connected, and the note says where the
        // window went.
        var note = monitor is { IsFallback: true }
            ? L.T("its monitor isn't connected; moved to {0}", MonitorLabel(monitor.Target))
            : null;
        var crossMonitor = monitor != null && !string.Equals(target.Snapshot.MonitorDeviceName,
            monitor.Target.DeviceName, StringComparison.OrdinalIgnoreCase);
        // Minimized is kept only when no zone applies; a zoned window is always brought out of
        // minimized so its frame can be checked against the zone.
        var state = WindowPlacer.TargetState(target.Snapshot.State, saved.State, leaveMinimized && spot is null);

        // A window already shown through a viewport on this zone: with its pan and frame unchanged
        // there is nothing to do, otherwise the viewport is laid out again instead of moving the window.
        if (spot is { } viewportZone && !saved.ShowWhole && state == WindowState.Normal &&
            target.Snapshot.State == WindowState.Normal && !crossMonitor &&
            ViewportWindow.Active.TryGetValue(target.Handle, out var shown) && shown.Spot == viewportZone &&
            ViewportWindow.HasRegion(target.Handle) &&
            WindowPictures.VisibleFrame(target.Handle) is { } notMoved)
        {
            // A saved pan that is null counts as zero, the same as in ToViewport.
            if (shown.PanX == (saved.PanX ?? 0) && shown.PanY == (saved.PanY ?? 0) && notMoved == shown.Frame)
            {
                return new RestoreResult(saved, RestoreOutcome.AlreadyInPlace, null);
            }
            if (dryRun)
            {
                return new RestoreResult(saved, RestoreOutcome.Restored, note);
            }
            ToViewport(target.Handle, saved, viewportZone, notMoved, monitor!, border);
            return new RestoreResult(saved, RestoreOutcome.Restored, note);
        }

        // A window that is remembered as oversized for this same zone, and is still held on it the
        // way an oversized window should be, is left alone; moving it would undo the hold.
        if (spot is { } holdZone && state == WindowState.Normal &&
            target.Snapshot.State == WindowState.Normal && !crossMonitor &&
            Oversized.TryGetValue(target.Handle, out var heldOn) && heldOn == holdZone &&
            WindowPictures.VisibleFrame(target.Handle) is { } existing &&
            ScreenWizard.HeldOversized(holdZone, existing, monitor!.Target.WorkArea))
        {
            return new RestoreResult(saved, RestoreOutcome.AlreadyInPlace, null);
        }

        // A window held to a zone whose frame is off that zone isn't in place, whatever its placement says.
        var offZone = spot is { } zoneRect && state == WindowState.Normal &&
            target.Snapshot.State == WindowState.Normal &&
            WindowPictures.VisibleFrame(target.Handle) is { } frameThere &&
            (Math.Abs(frameThere.Left - zoneRect.Left) > 3 || Math.Abs(frameThere.Top - zoneRect.Top) > 3);

        if (!offZone && WindowPlacer.IsInPlace(target.Snapshot.State, state,
                DisplayEnumerator.ToRect(live.rcNormalPosition), destRect, crossMonitor))
        {
            return new RestoreResult(saved, RestoreOutcome.AlreadyInPlace, null);
        }

        if (dryRun)
        {
            return new RestoreResult(saved, RestoreOutcome.Restored, note);
        }

        // Only a maximized window crossing monitors takes this extra step; a normal window can be
        // moved by the single placement below.
        if (crossMonitor && target.Snapshot.State == WindowState.Maximized)
        {
            // Step 1: unmaximize in place so Windows captures a sane "normal" position on the target monitor.
            live = live with
            {
                rcNormalPosition = DisplayEnumerator.ToNative(destRect),
                flags = 0,
                showCmd = NativeMethods.SW_SHOWNOACTIVATE,
            };
            SetWindowPlacement(target.Handle, ref live);
        }

        var final = live;
        final.rcNormalPosition = DisplayEnumerator.ToNative(destRect);
        final.flags = saved.RestoreToMaximized || (state == WindowState.Minimized && saved.State == WindowState.Maximized)
            ? WPF_RESTORETOMAXIMIZED
            : 0;
        final.showCmd = state switch
        {
            WindowState.Minimized => SW_SHOWMINNOACTIVE,
            WindowState.Maximized => SW_SHOWMAXIMIZED,
            _ => SW_SHOWNOACTIVATE,
        };

        if (!SetWindowPlacement(target.Handle, ref final))
        {
            var err = Marshal.GetLastWin32Error();
            // Error 5 is access denied, which is kept apart from other failures so the report can
            // say why the window couldn't be moved.
            if (err == ERROR_ACCESS_DENIED)
            {
                return new RestoreResult(saved, RestoreOutcome.AccessDenied,
                    L.T("this app is running as administrator, so LayoutKeeper can't move it"));
            }
            return new RestoreResult(saved, RestoreOutcome.Failed, L.T("Win32 error {0}", err));
        }

        var needsExtraPass = target.Snapshot.State == WindowState.Minimized && state != WindowState.Minimized;
        // A window coming out of minimized, or changing monitors, gets the same placement twice:
        // the first pass can apply bounds scaled for the monitor it left, and the second applies
        // them on the monitor it is on now.
        if (crossMonitor || needsExtraPass)
        {
            SetWindowPlacement(target.Handle, ref final);
        }

        // The border measured before the move can differ from the one on the monitor the window is on
        // now (monitors at different scale factors). Where it does, the bounds for the zone are worked
        // out again with the border measured now.
        if (spot is { } zoned && state == WindowState.Normal &&
            WindowEnumerator.FrameBorderOf(target.Handle) is { } there &&
            there != border)
        {
            // The bounds are worked out again only for a normal window on a zone, and only when
            // the border measured now differs.
            final.rcNormalPosition = DisplayEnumerator.ToNative(ScreenWizard.NormalBoundsFor(zoned, there, monitor!.Target));
            SetWindowPlacement(target.Handle, ref final);
        }

        // A window placed without a zone is no longer shown through a viewport.
        if (spot is null) ViewportWindow.Clear(target.Handle);

        if (spot is { } trimmed && state == WindowState.Normal &&
            WindowPictures.VisibleFrame(target.Handle) is { } reported &&
            (Math.Abs(reported.Left - trimmed.Left) > 3 || Math.Abs(reported.Top - trimmed.Top) > 3))
        {
            // The frame didn't end up on its zone: move it there directly, with the border as it is now.
            var f = (WindowEnumerator.FrameBorderOf(target.Handle) ?? border).Around(trimmed);
            SetWindowPos(target.Handle, 0, f.Left, f.Top, f.Width, f.Height, SWP_NOZORDER | SWP_NOACTIVATE);
        }
        else if (spot is null && monitor is { IsFallback: false } &&
            state == WindowState.Normal && GetWindowRect(target.Handle, out var got))
        {
            // Check the window's screen rect against the target, shifted by where the work area starts
            // on the monitor, and move it directly where it is more than a few pixels off.
            int dx = monitor.Target.WorkArea.Left - monitor.Target.Bounds.Left,
                dy = monitor.Target.WorkArea.Top - monitor.Target.Bounds.Top;
            // The target rect is shifted by the gap between the monitor's bounds and its work
            // area, because the placement's normal position is given in work-area coordinates
            // while the window rect is in screen coordinates. For example, a taskbar 40 px tall
            // along the top gives dy = 40, so a saved top of 100 is checked against a screen top
            // of 140.
            var fits = new Rect(destRect.Left + dx, destRect.Top + dy, destRect.Right + dx, destRect.Bottom + dy);
            // The 3 px tolerance keeps small differences in rounding or border size from causing a
            // second move.
            if (Math.Abs((got.Left) - fits.Left) > 3 || Math.Abs((got.Top) - fits.Top) > 3 ||
                Math.Abs((got.Right - got.Left) - fits.Width) > 3 ||
                Math.Abs((got.Bottom - got.Top) - fits.Height) > 3)
            {
                SetWindowPos(target.Handle, 0, fits.Left, fits.Top, fits.Width, fits.Height,
                    SWP_NOZORDER | SWP_NOACTIVATE);
            }
        }

        // A window that is still too big for its zone at the size it came back at is shown through a
        // viewport on the zone instead, panned where it was saved.
        var frameNow = spot is { } && state == WindowState.Normal ? WindowPictures.VisibleFrame(target.Handle) : null;
        // Once shown through a viewport the window is no longer held oversized, so it is dropped
        // from that set.
        if (spot is { } viewZone && frameNow is { } shownFrame &&
            Viewport.Needed(viewZone, shownFrame.Width, shownFrame.Height) &&
            !saved.ShowWhole)
        {
            ToViewport(target.Handle, saved, viewZone, shownFrame, monitor!, border);
            Oversized.TryRemove(target.Handle, out _);
            return new RestoreResult(saved, RestoreOutcome.Restored, note);
        }
        // Every path that reaches here is not shown through a viewport, so any viewport left from
        // an earlier restore is removed.
        ViewportWindow.Clear(target.Handle);

        // A window counts as oversized only when its frame is more than 3 px wider or taller than
        // its zone; one that fits is dropped from the set, so a later restore treats its position
        // normally.
        if (spot is { } fitZone && frameNow is { } fitFrame &&
            (fitFrame.Width > fitZone.Width + 3 || fitFrame.Height > fitZone.Height + 3))
        {
            Oversized[target.Handle] = fitZone;
        }
        else if (spot is { })
        {
            Oversized.TryRemove(target.Handle, out _);
        }

        // An oversized window that isn't held on its zone the way it should be (it wanted to float by
        // itself, or the saved position asked for a size that can't fit) is put back on its zone
        // instead of treating the moved window as the new saved one.
        if (spot is { } oversizedZone &&
            Oversized.TryGetValue(target.Handle, out var heldZone) && heldZone == oversizedZone &&
            WindowPictures.VisibleFrame(target.Handle) is { } moved &&
            !ScreenWizard.HeldOversized(oversizedZone, moved, monitor!.Target.WorkArea))
        {
            // The window keeps its current size, and only its position is worked out again from
            // the zone and the work area.
            var heldSpot = ScreenWizard.OversizedSpot(oversizedZone, moved.Width, moved.Height, monitor.Target.WorkArea);
            var heldBorder = WindowEnumerator.FrameBorderOf(target.Handle) ?? border;
            final.rcNormalPosition = DisplayEnumerator.ToNative(ScreenWizard.NormalBoundsFor(heldSpot, heldBorder, monitor.Target));
            SetWindowPlacement(target.Handle, ref final);
        }

        return new RestoreResult(saved, RestoreOutcome.Restored, note);
    }

    /// <summary>Shows <paramref name="saved"/> at its real size through a viewport on its zone, panned
    /// to the saved pan, with the bounds of the other monitors passed along so the view can take
    /// them into account.</summary>
    private static void ToViewport(nint handle, WindowSnapshot saved, Rect zone, Rect frameNow,
        MonitorMapping monitor, FrameBorder border)
    {
        // Only the other monitors are passed, because the target monitor's bounds are passed on
        // their own.
        var monitors = DisplayEnumerator.GetMonitors()
            .Where(m => !string.Equals(m.DeviceName, monitor.Target.DeviceName, StringComparison.OrdinalIgnoreCase))
            .Select(m => m.Bounds)
            .ToList();

        var (view, nativeFrame) = Viewport.Place(zone, frameNow.Width, frameNow.Height,
            saved.PanX ?? 0, saved.PanY ?? 0, monitor.Target.Bounds, monitors);
        var change = WindowEnumerator.FrameBorderOf(handle) ?? border;

        ViewportWindow.Apply(handle, zone, view, nativeFrame, change,
            saved.PanX ?? 0, saved.PanY ?? 0, monitor.Target.DeviceName);
    }

    /// <summary>A window's zone on its target monitor, from the grid the layout saves for its monitor.</summary>
    private static ZoneLookup? ZonesOf(Layout layout) => (saved, target) => ScreenWizard.ZoneOnTarget(layout, saved, target);

    /// <summary>Which saved rect a window belongs to, where that matters. Null means none: placed where
    /// its monitor has it.</summary>
    private delegate Rect? ZoneLookup(WindowSnapshot saved, MonitorSnapshot target);

    /// <summary>
    /// An empty friendly name falls back to the device name alone.
    /// </summary>
    public static string MonitorLabel(MonitorSnapshot m) =>
        m.FriendlyName is { Length: > 0 } f ? $"{f} ({m.DeviceName})" : m.DeviceName;
}
