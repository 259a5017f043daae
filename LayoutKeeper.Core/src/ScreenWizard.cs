/*
 * Turns a saved layout plus the windows open now into a mutable wizard plan, lets the caller
 * rearrange that plan screen by screen, and turns the plan back into a layout. StartFrom or
 * StartNew builds the plan. The editing calls (AutoAssign, PutInZone, Snapped, MovedFree,
 * MoveToScreen, AddApp, Remove and the rest) all work on the same shared state: the plan's Windows
 * list, its Screens with their grids and locks, and its MinimumSizes table. Build then produces
 * the new layout, and KeepScreens can merge that result with the layout it replaces so that locked
 * screens keep what they held. Zone geometry goes through ZoneRect and ScaledGap. Measured minimum
 * sizes are stored at 96 DPI and scaled per monitor by MinimumOn.
 */
using System.Collections.Generic;
using System.Linq;

namespace LayoutKeeper.Core;

/// <summary>
/// Arranges saved windows onto screens through real grids.
/// <para>
/// The wizard builds a working copy of a layout and resolves each window to a destination
/// monitor and <i>zone index</i>, which is the unit that survives screen sizes and window counts.
/// </para>
/// </summary>
public static class ScreenWizard
{
    /// <summary>
    /// Longest label CleanLabel keeps, counted in characters after line breaks and tabs have been
    /// folded into spaces.
    /// </summary>
    public const int MaxLabel = 60;

    /// <summary>The localised name of a grid; a screen without one is "Free".</summary>
    public static string DisplayName(string name)
    {
        // Each listed preset name is passed to L.T, so the lookup key is the untouched preset
        // string.
        switch (name)
        {
            case "Full screen": return L.T("Full screen");
            case "Halves": return L.T("Halves");
            case "60 / 40": return L.T("60 / 40");
            case "40 / 60": return L.T("40 / 60");
            case "Top and bottom": return L.T("Top and bottom");
            case "Three columns": return L.T("Three columns");
            case "Big left, two stacked right": return L.T("Big left, two stacked right");
            case "Big right, two stacked left": return L.T("Big right, two stacked left");
            case "25 / 50 / 25": return L.T("25 / 50 / 25");
            case "Three rows": return L.T("Three rows");
            case "2 x 2": return L.T("2 x 2");
            case "Four columns": return L.T("Four columns");
            case "Big left, three stacked right": return L.T("Big left, three stacked right");
            case "3 x 2": return L.T("3 x 2");
            case "2 x 3": return L.T("2 x 3");
            case "4 x 2": return L.T("4 x 2");
            case "3 x 3": return L.T("3 x 3");
            case "4 x 3": return L.T("4 x 3");
            case "4 x 4": return L.T("4 x 4");
            case "Thirds": return L.T("Thirds");
            case "Quarters": return L.T("Quarters");
            case "70 / 30": return L.T("70 / 30");
            case "Wide middle": return L.T("Wide middle");
            case "Two rows": return L.T("Two rows");
            case "Tall top": return L.T("Tall top");
            case "Four": return L.T("Four");
            case "Six": return L.T("Six");
            case "Six tall": return L.T("Six tall");
            case "Eight": return L.T("Eight");
            case "Nine": return L.T("Nine");
            case "Twelve": return L.T("Twelve");
            case "Sixteen": return L.T("Sixteen");
            case "Big + 2": return L.T("Big + 2");
            case "2 + Big": return L.T("2 + Big");
            case "Big + 3": return L.T("Big + 3");
            case "Big + 4": return L.T("Big + 4");
            case "Top + 2": return L.T("Top + 2");
            case "2 + Bottom": return L.T("2 + Bottom");
            case "Five columns": return L.T("Five columns");
            case "Side panels": return L.T("Side panels");
            case "Centre + 4": return L.T("Centre + 4");
            case "Centre + 2 stacked": return L.T("Centre + 2 stacked");
            case "Two stacked": return L.T("Two stacked");
            case "Three stacked": return L.T("Three stacked");
            case "Four stacked": return L.T("Four stacked");
            // A screen with no grid passes a null name, and null gets its own label here.
            case null: return L.T("Free");
            // Any name not listed, such as a grid named some other way, is returned exactly as
            // given.
            default: return name;
        }
    }

    /// <summary>
    /// Classifies a monitor by its full bounds, not its work area, so a taskbar does not change the
    /// answer.
    /// </summary>
    public static Core.ScreenShape ShapeOf(Core.MonitorSnapshot monitor)
    {
        Core.Rect bounds = monitor.Bounds;
        // Strictly taller than wide counts as portrait; a square screen falls through to
        // landscape.
        if (bounds.Height > bounds.Width)
        {
            return Core.ScreenShape.Portrait;
        }

        // Tested only when the height is positive, which avoids dividing by zero. For example,
        // 3440x1440 gives a ratio of about 2.39 and is ultrawide, while 2560x1440 gives about 1.78
        // and is landscape.
        if (bounds.Height > 0 && (double)bounds.Width / bounds.Height >= 2.1)
        {
            return Core.ScreenShape.Ultrawide;
        }

        return Core.ScreenShape.Landscape;
    }

    /// <summary>The presets offered for a monitor: all general ones, plus those made for its shape.</summary>
    public static System.Collections.Generic.IReadOnlyList<Core.GridPreset> PresetsFor(Core.MonitorSnapshot monitor)
    {
        Core.ScreenShape shape = Core.ScreenWizard.ShapeOf(monitor);
        // A preset whose Only is null is offered on every shape. One with a value is offered only
        // when the shape matches, so the Three rows preset shows up on portrait screens alone.
        return Core.ScreenWizard.Presets.Where(p => !p.Only.HasValue || p.Only.Value == shape).ToList();
    }

    /// <summary>
    /// A zone's rectangle on a work area. With a gap, outer edges are inset by the whole gap and
    /// inner edges by half of it each, so neighbouring zones are one gap apart.
    /// </summary>
    public static Core.Rect ZoneRect(Core.Rect workArea, Core.ScreenGrid grid, Core.Zone zone, int gap = 0)
    {
        // Turns a fraction along the work area into a pixel edge, rounding to the nearest pixel.
        // With start 0, length 1920 and fraction 0.5 this gives 960.
        static int Edge(int start, int length, double fraction)
        {
            return start + (int)System.Math.Round(length * fraction);
        }

        // Both edges of a zone come from the fractions of the grid lines it spans. Neighbouring
        // zones therefore share the same rounded pixel, which leaves no gap or overlap when the
        // gap is zero.
        int left = Edge(workArea.Left, workArea.Width, grid.ColumnEdge(zone.Col));
        int right = Edge(workArea.Left, workArea.Width, grid.ColumnEdge(zone.Col + zone.ColSpan));
        int top = Edge(workArea.Top, workArea.Height, grid.RowEdge(zone.Row));
        int bottom = Edge(workArea.Top, workArea.Height, grid.RowEdge(zone.Row + zone.RowSpan));
        // The gap is split between the two sides of an inner edge. With a gap of 9, half is 4. A
        // left zone ending at 960 stops at 956, and the zone to its right starts at 960 + 5 = 965.
        // That leaves exactly 9 pixels between them even when the gap is odd.
        if (gap > 0)
        {
            // Outer edges move in by the whole gap so that the space at the screen edge matches
            // the space between zones.
            int half = gap / 2;
            left += zone.Col == 0 ? gap : gap - half;
            top += zone.Row == 0 ? gap : gap - half;
            right -= zone.Col + zone.ColSpan == grid.Cols ? gap : half;
            bottom -= zone.Row + zone.RowSpan == grid.Rows ? gap : half;
            // A large gap on a small zone could push the right edge past the left one. These lines
            // keep every zone at least one pixel wide and tall.
            right = System.Math.Max(right, left + 1);
            bottom = System.Math.Max(bottom, top + 1);
        }

        return new Core.Rect(left, top, right, bottom);
    }

    /// <summary>
    /// Gaps are given at 96 DPI and scaled to the monitor. A gap of 8 at 144 DPI gives round(8 *
    /// 144 / 96) = 12. A DPI of zero or less is treated as 96, and a gap of zero or less yields 0.
    /// </summary>
    public static int ScaledGap(int gap, Core.MonitorSnapshot monitor)
    {
        if (gap > 0)
        {
            return (int)System.Math.Round(gap * (monitor.Dpi > 0 ? monitor.Dpi : 96) / 96.0);
        }

        return 0;
    }

    /// <summary>
    /// Finds the saved setup for a monitor by device name, ignoring case. It returns the first
    /// match, or null when the layout has no setup for that monitor.
    /// </summary>
    public static Core.ScreenSetup SetupOf(Core.Layout layout, string monitorDeviceName)
    {
        return layout.Grids.FirstOrDefault(g => string.Equals(g.MonitorDeviceName, monitorDeviceName, System.StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A monitor with no saved setup counts as unlocked.
    /// </summary>
    public static bool IsLocked(Core.Layout layout, string monitorDeviceName)
    {
        return Core.ScreenWizard.SetupOf(layout, monitorDeviceName)?.Locked ?? false;
    }

    /// <summary>
    /// Returns a new layout and leaves the given one unchanged. Any existing setup for the monitor
    /// is removed and the changed copy is appended at the end, so the order of setups can shift.
    /// </summary>
    public static Core.Layout WithLock(Core.Layout layout, string monitorDeviceName, bool locked)
    {
        // With no saved setup, a blank one is made for the monitor so that a lock can still be
        // recorded.
        Core.ScreenSetup setup = Core.ScreenWizard.SetupOf(layout, monitorDeviceName) ?? new Core.ScreenSetup(monitorDeviceName, null, 0, false, false);
        System.Collections.Generic.IEnumerable<Core.ScreenSetup> others = layout.Grids.Where(g => !string.Equals(g.MonitorDeviceName, monitorDeviceName, System.StringComparison.OrdinalIgnoreCase));
        Core.ScreenSetup changed = setup with { Locked = locked };
        // A setup that reports IsEmpty after the change is dropped instead of stored, so unlocking
        // a blank setup removes it entirely.
        return layout with { Grids = changed.IsEmpty ? others.ToList() : others.Append(changed).ToList() };
    }

    /// <summary>
    /// The rectangle a saved window's zone has on <c>target</c>, using the grid saved for its own monitor.
    /// </summary>
    public static System.Nullable<Core.Rect> ZoneOnTarget(Core.Layout layout, Core.WindowSnapshot saved, Core.MonitorSnapshot target)
    {
        // The zone index is read against the grid saved for the window's own saved monitor. The
        // work area and DPI for the gap come from target, so the same zone lands scaled onto a
        // different screen.
        System.Nullable<int> zone = saved.Zone;
        if (zone.HasValue)
        {
            int z = zone.GetValueOrDefault();
            Core.ScreenSetup setup = Core.ScreenWizard.SetupOf(layout, saved.MonitorDeviceName);
            if (setup != null)
            {
                Core.ScreenGrid grid = setup.Grid;
                // Returns null if there is no grid, the grid is invalid, or the index falls
                // outside its zone list, rather than indexing past the list.
                if (grid != null && grid.IsValid() && z >= 0 && z < grid.Zones.Count)
                {
                    // The gap is rescaled for the target's DPI, not the saved monitor's.
                    return Core.ScreenWizard.ZoneRect(target.WorkArea, grid, grid.Zones[z], Core.ScreenWizard.ScaledGap(setup.Gap, target));
                }
            }
        }

        return null;
    }

    /// <summary>The normal bounds that show a window's frame at <c>visible</c> on a monitor.</summary>
    public static Core.Rect NormalBoundsFor(Core.Rect visible, Core.FrameBorder border, Core.MonitorSnapshot monitor)
    {
        // Expands the visible rectangle by the frame border, then moves it by the work area's
        // offset within the monitor. For example, with a 48-pixel taskbar on the left, ox is 48,
        // so a visible left edge of 48 becomes a normal-bounds left of 0 minus the border.
        // VisibleOn and VisibleOf add the same offset back.
        Core.Rect around = border.Around(visible);
        // The offsets are zero when the work area starts at the monitor's corner.
        int ox = monitor.WorkArea.Left - monitor.Bounds.Left;
        int oy = monitor.WorkArea.Top - monitor.Bounds.Top;
        return new Core.Rect(around.Left - ox, around.Top - oy, around.Right - ox, around.Bottom - oy);
    }

    /// <summary>
    /// Starts a plan from a layout and the windows open right now - the wizard's first screen. Building
    /// from a blank screen would throw away things the layout already knows: which windows are there,
    /// which zone each was in, who was minimised.
    /// </summary>
    /// <param name="connected">Every monitor, reachable or not.</param>
    public static Core.WizardPlan StartFrom(Core.Layout layout, System.Collections.Generic.IReadOnlyList<Core.OpenWindow> open, System.Collections.Generic.IReadOnlyList<Core.MonitorSnapshot> connected, bool includeOthers = false)
        {
        // Without a list of open windows, or when MonitorSetup.Fits rejects the connected
        // monitors, the plan mirrors the saved layout. It uses the saved screens in reading order,
        // carries every saved window with a zero handle, and leaves OnScreen unset.
        if (open == null || !Core.MonitorSetup.Fits(layout, connected))
        {
            return new Core.WizardPlan { Source = layout, Screens = Core.LayoutPreview.ReadingOrder(layout.Monitors).Select(m => new Core.WizardScreen(m, Core.ScreenWizard.SetupOf(layout, m.DeviceName))).ToList(), Windows = layout.Windows.Select(w => new Core.WizardWindow(w, System.IntPtr.Zero)).ToList() };
        }

        // Fallback mappings are discarded, so a saved monitor counts only when it maps to a
        // connected one. The targets of the mappings become the plan's screens.
        List<Core.MonitorMapping> mapping = Core.MonitorMapper.Map(layout.Monitors, connected).Where(m => !m.IsFallback).ToList();
        List<Core.MonitorSnapshot> screens = mapping.Select(m => m.Target).ToList();
        List<Core.WindowSnapshot> onScreen = open.Select(o => o.Snapshot).ToList();
        // current is indexed by the same i as open in the loop below, so its entries are read
        // position by position against the open windows.
        System.Collections.Generic.IReadOnlyList<Core.WindowSnapshot> current = Core.LayoutService.CarryOverEdits(layout.Windows, onScreen);
        System.Collections.Generic.IReadOnlyList<Core.WindowMatch> matched = Core.WindowMatcher.Match(layout.Windows, open);
        // Maps each open window's handle to the saved window it matched. Matches without an open
        // window are skipped, so every key is a real handle.
        System.Collections.Generic.Dictionary<System.IntPtr, Core.WindowSnapshot> suggestions = new System.Collections.Generic.Dictionary<System.IntPtr, Core.WindowSnapshot>();
        System.Collections.Generic.List<Core.WizardWindow> windows;
        foreach (Core.WindowMatch m in matched)
        {
            Core.OpenWindow openWindow = m.Open;
            if (openWindow != null)
            {
                suggestions[openWindow.Handle] = m.Saved;
            }
        }

        windows = new System.Collections.Generic.List<Core.WizardWindow>();
        // Every open window is considered, but without includeOthers only those that matched a
        // saved window join the plan.
        for (int i = 0; i < open.Count; i++)
        {
            Core.WindowSnapshot snapshot = current[i];
            if (includeOthers || suggestions.ContainsKey(open[i].Handle))
            {
                // A window on a monitor that is not among the mapped screens is left out of the
                // plan.
                if (screens.Any(m => string.Equals(m.DeviceName, snapshot.MonitorDeviceName, System.StringComparison.OrdinalIgnoreCase)))
                {
                    System.Nullable<int> zone;
                    Core.WindowSnapshot suggestion;
                    // The saved zone is kept only when the window now sits on the monitor mapped
                    // from the saved window's own monitor. For example, a window saved on DISPLAY2
                    // (now mapped to DISPLAY3) keeps its zone on DISPLAY3 but loses it on
                    // DISPLAY1, because the index belongs to another screen's grid.
                    if (!suggestions.TryGetValue(open[i].Handle, out suggestion) || !string.Equals(mapping.FirstOrDefault(p => string.Equals(p.Target.DeviceName, snapshot.MonitorDeviceName, System.StringComparison.OrdinalIgnoreCase))?.Saved.DeviceName, suggestion.MonitorDeviceName, System.StringComparison.OrdinalIgnoreCase))
                    {
                        zone = default(System.Nullable<int>);
                    }
                    else
                    {
                        zone = suggestion.Zone;
                    }

                    // The live position and state are kept; only the zone comes from the layout.
                    windows.Add(new Core.WizardWindow(snapshot with { Zone = zone }, open[i].Handle));
                }
            }
        }

        // Reference equality keeps two saved windows with identical values apart. Otherwise record
        // value equality would treat both as matched when only one was.
        HashSet<object> matchedSaved = matched.Where(m => m.Open != null).Select(m => m.Saved).ToHashSet<object>(System.Collections.Generic.ReferenceEqualityComparer.Instance);
        // Saved windows with no open counterpart still enter the plan with a zero handle, moved
        // onto the mapped monitor's name. Those whose monitor is unmapped are dropped.
        foreach (Core.WindowSnapshot saved in layout.Windows.Where(w => !matchedSaved.Contains(w)))
        {
            Core.MonitorMapping home = mapping.FirstOrDefault(m => string.Equals(m.Saved.DeviceName, saved.MonitorDeviceName, System.StringComparison.OrdinalIgnoreCase));
            if (home != null)
            {
                windows.Add(new Core.WizardWindow(saved with { MonitorDeviceName = home.Target.DeviceName }, System.IntPtr.Zero));
            }
        }

        // Setups are renamed to the connected device names, and a setup for an unmapped monitor
        // becomes null. OfType then filters it out.
        Core.Layout renamed = layout with { Monitors = screens, Grids = System.Linq.Enumerable.ToList<Core.ScreenSetup>(System.Linq.Enumerable.OfType<Core.ScreenSetup>(layout.Grids.Select(g =>
                {
            Core.MonitorMapping home = mapping.FirstOrDefault(m => string.Equals(m.Saved.DeviceName, g.MonitorDeviceName, System.StringComparison.OrdinalIgnoreCase));
            if (home == null)
            {
                return null;
            }

            return g with { MonitorDeviceName = home.Target.DeviceName };
        }
        ))) };
        // Screens and their setups are looked up in the renamed layout, so every name matches a
        // connected monitor.
        return new Core.WizardPlan { Source = renamed, Screens = Core.LayoutPreview.ReadingOrder(screens).Select(m => new Core.WizardScreen(m, Core.ScreenWizard.SetupOf(renamed, m.DeviceName))).ToList(), Windows = windows, OnScreen = true };
    }

    /// <summary>Starts a plan for a new layout made of the windows open right now.</summary>
    public static Core.WizardPlan StartNew(string name, System.Collections.Generic.IReadOnlyList<Core.OpenWindow> open, System.Collections.Generic.IReadOnlyList<Core.MonitorSnapshot> connected)
    {
        // The new layout holds exactly the open windows, on the connected monitors, stamped with
        // the current time. It then goes through the same path as an existing layout.
        List<Core.WindowSnapshot> windows = open.Select(o => o.Snapshot).ToList();
        return Core.ScreenWizard.StartFrom(new Core.Layout(name, System.DateTimeOffset.Now, connected, windows), open, connected, false);
    }

    /// <summary>
    /// Clears the zones of a screen's windows and hands them out afresh. Windows with a measured
    /// minimum go first, largest minimum first, into the smallest free zone they fit, nearest where
    /// they are. The rest follow, visible ones before minimised and biggest first, into the free zone
    /// closest in place and size; the biggest visible one gets one of the largest zones.
    /// </summary>
    public static void AutoAssign(Core.WizardPlan plan, Core.WizardScreen screen)
    {
        // Every window on the screen loses its zone first, including those the caller placed by
        // hand. If the grid is missing or invalid, the method returns with all of them unzoned.
        List<Core.WizardWindow> windows = plan.On(screen.Monitor.DeviceName).ToList();
        foreach (Core.WizardWindow window in windows)
        {
            window.Zone = null;
        }

        Core.ScreenGrid grid = screen.Grid;
        if (grid == null || !grid.IsValid())
        {
            return;
        }

        Core.Rect area = screen.Monitor.WorkArea;
        double diagonal = System.Math.Sqrt((double)area.Width * area.Width + (double)area.Height * area.Height);
        double screenArea = System.Math.Max(1.0, (double)area.Width * area.Height);
        // Zones are measured without a gap here. Fitting and distance therefore use the raw grid
        // cells, unlike ZoneVisible, which applies the screen's scaled gap.
        List<(int Index, Core.Rect Rect)> free = grid.Zones.Select((z, i) => (i, Core.ScreenWizard.ZoneRect(area, grid, z, 0))).ToList();

        // First pass: only windows with a measured minimum take part, largest minimum area first.
        // Each gets the smallest free zone it fits, and ties go to the zone whose centre is
        // nearest the window's current centre. A window that fits nowhere waits for the second
        // pass.
        foreach (Core.WizardWindow window in windows
            .Where(w => Core.ScreenWizard.MinimumOn(plan, w, screen.Monitor).HasValue)
            .OrderByDescending(w => Core.ScreenWizard.MinimumOn(plan, w, screen.Monitor).Value.Item1 * Core.ScreenWizard.MinimumOn(plan, w, screen.Monitor).Value.Item2))
        {
            System.ValueTuple<int, int> need = Core.ScreenWizard.MinimumOn(plan, window, screen.Monitor).Value;
            Core.Rect rect = Core.ScreenWizard.VisibleOn(window.Window, screen.Monitor);
            (int Index, Core.Rect Rect) best = free
                .Where(z => Core.ScreenWizard.Fits(z.Rect, need))
                .OrderBy(z => Core.ScreenWizard.Size(z.Rect))
                .ThenBy(z => Core.ScreenWizard.Distance(Core.ScreenWizard.Center(rect), Core.ScreenWizard.Center(z.Rect)))
                .FirstOrDefault();
            // FirstOrDefault on an empty sequence returns the default tuple, and a zero width is
            // how that empty result is recognised.
            if (best.Rect.Width != 0)
            {
                window.Zone = best.Index;
                free.Remove(best);
            }
        }

        // false sorts before true, so visible windows come before minimised ones, and each group
        // runs from largest current area down.
        List<Core.WizardWindow> rest = windows
            .Where(w => !w.Zone.HasValue)
            .OrderBy(w => w.Minimized)
            .ThenByDescending(w => Core.ScreenWizard.Size(Core.ScreenWizard.VisibleOn(w.Window, screen.Monitor)))
            .ToList();
        // When zones run out, the remaining windows stay without a zone and will be reported by
        // Overflow if they are visible.
        foreach (Core.WizardWindow window in rest)
        {
            if (free.Count == 0)
            {
                break;
            }

            // Each free zone is scored as centre distance divided by the work area's diagonal,
            // plus the difference in area divided by the screen's area. On 1920x1080 (diagonal
            // about 2203), a zone 500 pixels away whose area differs by a fifth of the screen
            // scores about 0.227 + 0.2 = 0.427. Lower wins, then the bigger zone, then the lower
            // index.
            Core.Rect rect = Core.ScreenWizard.VisibleOn(window.Window, screen.Monitor);
            // The largest visible window may only choose among zones within 1% of the biggest free
            // zone's area. This keeps it off a small but nearby zone.
            List<(int Index, Core.Rect Rect)> candidates = window == rest[0] && !window.Minimized
                ? free.Where(z => Core.ScreenWizard.Size(z.Rect) >= free.Max(f => Core.ScreenWizard.Size(f.Rect)) * 0.99).ToList()
                : free;
            (int Index, Core.Rect Rect) best = candidates
                .OrderBy(z => Core.ScreenWizard.Distance(Core.ScreenWizard.Center(rect), Core.ScreenWizard.Center(z.Rect)) / diagonal + System.Math.Abs(Core.ScreenWizard.Size(rect) - Core.ScreenWizard.Size(z.Rect)) / screenArea)
                .ThenByDescending(z => Core.ScreenWizard.Size(z.Rect))
                .ThenBy(z => z.Index)
                .First();
            window.Zone = new System.Nullable<int>(best.Index);
            free.Remove(best);
        }

        // Windows zoned in the second pass are restored from minimised so they show in their
        // zones.
        foreach (Core.WizardWindow window in rest.Where(w => w.Zone.HasValue))
        {
            Core.ScreenWizard.Unminimize(window);
        }
    }

    /// <summary>
    /// Replacing the grid throws away every zone on that screen and reassigns from scratch through
    /// AutoAssign.
    /// </summary>
    public static void ApplyGrid(Core.WizardPlan plan, Core.WizardScreen screen, Core.ScreenGrid grid)
    {
        screen.Grid = grid;
        Core.ScreenWizard.AutoAssign(plan, screen);
    }

    /// <summary>The visible windows on a gridded screen that have no zone.</summary>
    public static System.Collections.Generic.IReadOnlyList<Core.WizardWindow> Overflow(Core.WizardPlan plan, Core.WizardScreen screen)
    {
        // On a free screen nothing can overflow, so an empty list is returned. Minimised windows
        // without a zone are not counted either.
        if (screen.Grid != null)
        {
            return plan.On(screen.Monitor.DeviceName).Where(w => !w.Zone.HasValue && !w.Minimized).ToList();
        }

        return new System.Collections.Generic.List<Core.WizardWindow>();
    }

    /// <summary>
    /// Returns the first window on the screen that holds the zone, or null when the zone is empty.
    /// </summary>
    public static Core.WizardWindow InZone(Core.WizardPlan plan, Core.WizardScreen screen, int zone)
    {
        return plan.On(screen.Monitor.DeviceName).FirstOrDefault(w => w.Zone.HasValue && w.Zone.GetValueOrDefault() == zone);
    }

    /// <summary>
    /// Puts a window into <c>zone</c> on <c>screen</c>. A window already there takes the zone the
    /// moved one left; coming from another screen, it goes back to that screen - into the same zone
    /// when that screen has a grid, otherwise at the moved window's former bounds.
    /// </summary>
    public static void PutInZone(Core.WizardPlan plan, Core.WizardWindow window, Core.WizardScreen screen, int zone)
        {
        // Either end being locked stops the move, and the plan is left unchanged.
        if (!Core.ScreenWizard.CanMove(plan, window, screen))
        {
            return;
        }

        // The window is restored before the occupant check, so dropping a minimised window onto
        // its own zone still brings it back into view.
        Core.ScreenWizard.Unminimize(window);
        Core.WizardWindow taken = Core.ScreenWizard.InZone(plan, screen, zone);
        // Dropping a window onto the zone it already holds changes nothing else.
        if (taken == window)
        {
            return;
        }

        bool sameMonitor = string.Equals(window.Monitor, screen.Monitor.DeviceName, System.StringComparison.OrdinalIgnoreCase);
        Core.WizardScreen from = plan.ScreenOf(window.Monitor);
        // The window's old zone and bounds are captured before anything moves, because the
        // occupant takes one or the other afterwards.
        System.Nullable<int> previous = window.Zone;
        Core.Rect fromBounds = window.Window.NormalBounds;
        if (taken != null)
        {
            // On the same screen the two swap. If the moved window had no zone, the occupant ends
            // up with none.
            if (sameMonitor)
            {
                taken.Zone = previous;
            }
            else
            {
                if (from != null)
                {
                    // The occupant is carried to the moved window's old screen. A gridded screen
                    // gives it the old zone index. Otherwise it is placed at the moved window's
                    // old bounds, which are already in that screen's coordinates.
                    Core.ScreenWizard.MoveTo(taken, plan, from);
                    taken.Zone = !(from.Grid == null) ? previous : default(System.Nullable<int>);
                    System.Nullable<int> z = taken.Zone;
                    if (!z.HasValue)
                    {
                        taken.Window = taken.Window with { NormalBounds = fromBounds };
                    }
                }
                else
                {
                    // If the moved window's monitor has no screen in the plan, the occupant just
                    // loses its zone and stays where it is.
                    taken.Zone = default(System.Nullable<int>);
                }
            }
        }

        // MoveTo reads the window's current monitor to translate its bounds, so it has to run
        // before the zone is set.
        if (!sameMonitor)
        {
            Core.ScreenWizard.MoveTo(window, plan, screen);
        }

        // Set last, so the zone always ends up on the target screen's grid.
        window.Zone = zone;
    }

    /// <summary>Snaps a snap-zone drag: the window lands in <c>zone</c> on the given monitor.</summary>
    public static Core.WizardWindow Snapped(Core.WizardPlan plan, System.IntPtr handle, string monitorDeviceName, int zone)
        {
        // A zero handle never matches, so windows added in the wizard or kept from the saved
        // layout cannot be found this way.
        Core.WizardWindow window = plan.Windows.FirstOrDefault(w =>
            {
            return w.Handle == handle && !(handle == System.IntPtr.Zero);
        }
        );
        if (window != null)
        {
            Core.WizardScreen screen = plan.ScreenOf(monitorDeviceName);
            if (screen != null)
            {
                Core.ScreenGrid grid = screen.Grid;
                // A missing grid, an out-of-range zone or a locked screen returns null without
                // touching the plan.
                if (grid != null && zone >= 0 && zone < grid.Zones.Count && Core.ScreenWizard.CanMove(plan, window, screen))
                {
                    Core.ScreenWizard.PutInZone(plan, window, screen, zone);
                    return window;
                }
            }
        }

        return null;
    }

    /// <summary>Drags a free window to another monitor, where it stays where it is dropped.</summary>
    /// <remarks>
    /// Unlike <see cref="PutInZone"/> nothing is taken or transplanted: free windows overlap one
    /// another, so there is no occupant to evict and the window simply takes the place it was dropped at.
    /// </remarks>
    public static Core.WizardWindow MovedFree(Core.WizardPlan plan, System.IntPtr handle, string monitorDeviceName, Core.Rect normalBounds)
        {
        // Looks the window up by live handle; windows with a zero handle are never found.
        Core.WizardWindow window = plan.Windows.FirstOrDefault(w =>
            {
            return w.Handle == handle && !(handle == System.IntPtr.Zero);
        }
        );
        if (window != null)
        {
            Core.WizardScreen screen = plan.ScreenOf(monitorDeviceName);
            if (screen != null && Core.ScreenWizard.CanMove(plan, window, screen))
            {
                // The window leaves any zone and takes the dropped bounds as given, without
                // translation, showing normally and no longer set to restore maximised.
                window.Zone = null;
                window.Monitor = screen.Monitor.DeviceName;
                window.Window = window.Window with { MonitorDeviceName = screen.Monitor.DeviceName, NormalBounds = normalBounds, State = Core.WindowState.Normal, RestoreToMaximized = false };
                return window;
            }
        }

        return null;
    }

    /// <summary>
    /// The windows snapped somewhere on <c>screen</c>, with any minimised ones among them brought back into view.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<Core.WizardWindow> ZonedOn(Core.WizardPlan plan, Core.WizardScreen screen)
        {
        // Besides returning the zoned windows, this has the side effect of restoring any minimised
        // ones among them.
        List<Core.WizardWindow> windows = plan.On(screen.Monitor.DeviceName).Where(w =>
            {
            return w.Zone != null;
        }
        ).ToList();
        foreach (Core.WizardWindow window in windows)
        {
            Core.ScreenWizard.Unminimize(window);
        }

        return windows;
    }

    /// <summary>
    /// True when neither the target screen nor the window's current screen is locked. A window
    /// whose monitor has no screen in the plan counts as movable.
    /// </summary>
    public static bool CanMove(Core.WizardPlan plan, Core.WizardWindow window, Core.WizardScreen to)
        {
        return !to.Locked && plan.ScreenOf(window.Monitor)?.Locked != true;
    }

    /// <summary>
    /// Also clears RestoreToMaximized, so the window comes back at its normal bounds and not
    /// maximised.
    /// </summary>
    static void Unminimize(Core.WizardWindow window)
        {
        if (window.Minimized)
        {
            window.Window = window.Window with { State = Core.WindowState.Normal, RestoreToMaximized = false };
        }
    }

    /// <summary>
    /// Moves the window, then picks a zone for it when the screen has a grid. If no zone is free,
    /// the window arrives unzoned and keeps its minimised state.
    /// </summary>
    public static void MoveToScreen(Core.WizardPlan plan, Core.WizardWindow window, Core.WizardScreen screen)
        {
        Core.ScreenWizard.MoveTo(window, plan, screen);
        window.Zone = default(System.Nullable<int>);
        Core.ScreenGrid grid = screen.Grid;
        if (grid != null)
        {
            System.ValueTuple<int, int> need;
            // The moved window already reports the target monitor, so it is excluded here in order
            // not to count its own zone as taken.
            System.Collections.Generic.HashSet<int> taken = System.Linq.Enumerable.ToHashSet(System.Linq.Enumerable.OfType<int>(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(plan.On(screen.Monitor.DeviceName), w =>
                {
                return w != window;
            }
            ), w =>
                {
                return w.Zone;
            }
            )));
            // Free zone indices in ascending order. By default the window takes the lowest one.
            System.Collections.Generic.List<int> free = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(System.Linq.Enumerable.Range(0, grid.Zones.Count), i =>
                {
                return !taken.Contains(i);
            }
            ));
            System.Nullable<System.ValueTuple<int, int>> minimum = Core.ScreenWizard.MinimumOn(plan, window, screen.Monitor);
            int index;
            if (minimum.HasValue)
            {
                need = minimum.GetValueOrDefault();
                // Casting to int? makes FirstOrDefault return null when nothing fits, instead of
                // the 0 that would name a real zone.
                System.Nullable<int> fitting = System.Linq.Enumerable.FirstOrDefault<System.Nullable<int>>(System.Linq.Enumerable.Cast<System.Nullable<int>>(System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.Where(free, i =>
                    {
                    return Core.ScreenWizard.Fits(Core.ScreenWizard.ZoneVisible(screen, i), need);
                }
                ), i =>
                    {
                    return Core.ScreenWizard.Size(Core.ScreenWizard.ZoneVisible(screen, i));
                }
                )));
                if (fitting.HasValue)
                {
                    index = fitting.GetValueOrDefault();
                    // The smallest fitting zone is put at the front so that it beats the lowest
                    // index. Its duplicate further down is never read.
                    free.Insert(0, index);
                }
            }

            if (free.Count > 0)
            {
                window.Zone = new System.Nullable<int>(free[0]);
                Core.ScreenWizard.Unminimize(window);
            }
        }
    }

    /// <summary>
    /// Translates normal bounds between monitors. If the window's current monitor has no screen in
    /// the plan, the bounds keep their old coordinates and only the monitor name changes.
    /// </summary>
    static void MoveTo(Core.WizardWindow window, Core.WizardPlan plan, Core.WizardScreen to)
        {
        Core.MonitorSnapshot from = plan.ScreenOf(window.Monitor)?.Monitor;
        Core.Rect bounds = window.Window.NormalBounds;
        if (from != null)
        {
            // For a maximised window, or one that restores to maximised, the normal bounds are
            // first brought onto its current monitor through MoveOntoMonitor and only then
            // translated.
            if (window.Window.State == Core.WindowState.Maximized || window.Window.RestoreToMaximized)
            {
                bounds = Core.WindowPlacer.MoveOntoMonitor(bounds, from);
            }

            bounds = Core.WindowPlacer.Translate(bounds, from, to.Monitor);
        }

        window.Monitor = to.Monitor.DeviceName;
        window.Window = window.Window with { NormalBounds = bounds, MonitorDeviceName = to.Monitor.DeviceName };
    }

    /// <summary>The key a window's measured minimum size is kept under: its app, in lower case.</summary>
    public static string MinimumKey(Core.WindowSnapshot w)
    {
        // Lowercasing lets app keys that differ only in case share one stored minimum.
        return Core.AppLauncher.AppKey(w).ToLowerInvariant();
    }

    /// <summary>
    /// Both limits are strict, so a width of 1700 or a height of 1000 is rejected.
    /// </summary>
    public static bool PlausibleMinimum(int width, int height)
        {
        return width < 1700 && height < 1000;
    }

    /// <summary>
    /// A window's measured minimum size, kept at 96 DPI, scaled to a monitor's DPI; <c>null</c> when
    /// none was measured.
    /// </summary>
    public static System.Nullable<System.ValueTuple<int, int>> MinimumOn(Core.WizardPlan plan, Core.WizardWindow w, Core.MonitorSnapshot monitor)
        {
        // Without an entry under the window's app key there is no minimum, and callers treat the
        // window as fitting anywhere.
        System.ValueTuple<int, int> need;
        if (!plan.MinimumSizes.TryGetValue(Core.ScreenWizard.MinimumKey(w.Window), out need))
        {
            return default(System.Nullable<System.ValueTuple<int, int>>);
        }

        // For example, 800x600 stored at 96 DPI becomes 1200x900 on a 144 DPI monitor. A DPI of
        // zero or less counts as 96.
        double scale = (monitor.Dpi > 0 ? monitor.Dpi : 96) / 96.0;
        return new System.Nullable<System.ValueTuple<int, int>>(new System.ValueTuple<int, int>((int)System.Math.Round(need.Item1 * scale), (int)System.Math.Round(need.Item2 * scale)));
    }

    /// <summary>
    /// Where a window too large for its zone is placed instead: its own size, anchored at the
    /// zone's top-left, clamped onto the work area.
    /// </summary>
    public static Rect OversizedSpot(Rect zone, int width, int height, Rect workArea)
    {
        // The window starts at the zone's top-left and is pulled back so its right and bottom
        // edges stay on the work area. For a zone at left 1500, width 600 and a work area from 0
        // to 1920, left becomes min(1500, 1320) = 1320. When the window is wider than the work
        // area, the outer Max wins and it starts at the work area's left edge.
        int left = System.Math.Max(workArea.Left, System.Math.Min(zone.Left, workArea.Right - width));
        int top = System.Math.Max(workArea.Top, System.Math.Min(zone.Top, workArea.Bottom - height));
        return new Rect(left, top, left + width, top + height);
    }

    /// <summary>
    /// True when the frame sits where an oversized window goes: its own size, its zone's
    /// top-left, on the work area. A zone window would have been clamped inside, so a frame
    /// that big at that spot is what "hold me at my size" produces.
    /// </summary>
    public static bool HeldOversized(Rect zone, Rect frame, Rect workArea, int slack = 3)
    {
        // Frames that fit the zone within slack are not oversized. Frames smaller than the zone by
        // more than slack in either direction are also excluded, because they do not show a held
        // size.
        if ((frame.Width <= zone.Width + slack && frame.Height <= zone.Height + slack) || frame.Width + slack < zone.Width || frame.Height + slack < zone.Height)
        {
            return false;
        }

        // Only the top-left is compared with the expected spot; the size was already tested above.
        Rect spot = Core.ScreenWizard.OversizedSpot(zone, frame.Width, frame.Height, workArea);
        return System.Math.Abs(spot.Left - frame.Left) <= slack && System.Math.Abs(spot.Top - frame.Top) <= slack;
    }

    /// <summary>
    /// Gives <c>screen</c> a grid whose zones fit the measured minimum sizes of the windows in them.
    /// <c>true</c> when the grid changed, <c>false</c> when it didn't need to, <c>null</c> when no
    /// grid fits.
    /// </summary>
    public static System.Nullable<bool> FitMinimums(Core.WizardPlan plan, Core.WizardScreen screen)
        {
        // With no grid, or on a locked screen, the grid is left alone and the result is false.
        Core.ScreenGrid grid = screen.Grid;
        if (grid == null || screen.Locked)
        {
            return new System.Nullable<bool>(false);
        }

        // Collects the scaled minimum per zone index for zoned windows that have a measured
        // minimum. If two windows claim one index, the later one overwrites the earlier.
        System.Collections.Generic.Dictionary<int, System.ValueTuple<int, int>> needs = new System.Collections.Generic.Dictionary<int, System.ValueTuple<int, int>>();
        foreach (Core.WizardWindow w in plan.On(screen.Monitor.DeviceName))
        {
            int z;
            System.ValueTuple<int, int> need;
            System.Nullable<int> zone = w.Zone;
            if (zone.HasValue && (z = zone.GetValueOrDefault()) < grid.Zones.Count)
            {
                System.Nullable<System.ValueTuple<int, int>> minimum = Core.ScreenWizard.MinimumOn(plan, w, screen.Monitor);
                if (minimum.HasValue)
                {
                    need = minimum.GetValueOrDefault();
                    needs[z] = need;
                }
            }
        }

        if (needs.Count == 0)
        {
            return new System.Nullable<bool>(false);
        }

        // The builder gets the work area, the scaled gap and a lookup that gives null for zones
        // with no known need.
        Core.ScreenGrid fitted = Core.GridBuilder.FitMinimums(grid, screen.Monitor.WorkArea, Core.ScreenWizard.ScaledGap(screen.Gap, screen.Monitor), i =>
        {
            System.ValueTuple<int, int> value;
            if (!needs.TryGetValue(i, out value))
            {
                return default(System.Nullable<System.ValueTuple<int, int>>);
            }

            return new System.Nullable<System.ValueTuple<int, int>>(value);
        }
        );
        // Null means the builder found no grid; the screen's grid is left as it was.
        if (fitted == null)
        {
            return default(System.Nullable<bool>);
        }

        // A result equal to the current grid means nothing needed to change.
        if (fitted == grid)
        {
            return new System.Nullable<bool>(false);
        }

        // The zone indices held by windows are not touched here, so they keep pointing at the same
        // positions in the new grid's zone list.
        screen.Grid = fitted;
        return new System.Nullable<bool>(true);
    }

    /// <summary>
    /// Two pixels of tolerance on each side. A zone 798 wide still fits a need of 800, but one 797
    /// wide does not.
    /// </summary>
    public static bool Fits(Core.Rect zone, System.ValueTuple<int, int> need)
    {
        return zone.Width + 2 >= need.Item1 && zone.Height + 2 >= need.Item2;
    }

    /// <summary>
    /// Returns the visible frame: the work area when maximised, otherwise the normal bounds moved
    /// into screen coordinates with the default frame border removed. Unlike VisibleOn, a minimised
    /// window that restores maximised is measured at its normal bounds.
    /// </summary>
    public static Core.Rect VisibleOf(Core.WizardWindow w, Core.MonitorSnapshot monitor)
    {
        if (w.Window.State == Core.WindowState.Maximized)
        {
            return monitor.WorkArea;
        }

        // The border comes from the monitor's DPI, not from anything measured on the window.
        Core.FrameBorder border = Core.FrameBorder.Default(monitor.Dpi);
        int ox = monitor.WorkArea.Left - monitor.Bounds.Left;
        int oy = monitor.WorkArea.Top - monitor.Bounds.Top;
        Core.Rect bounds = w.Window.NormalBounds;
        return border.Inside(new Core.Rect(bounds.Left + ox, bounds.Top + oy, bounds.Right + ox, bounds.Bottom + oy));
    }

    /// <summary>
    /// A missing grid or an out-of-range index returns the whole work area, so callers measuring
    /// fit get the largest possible area.
    /// </summary>
    public static Core.Rect ZoneVisible(Core.WizardScreen screen, int zone)
        {
        Core.ScreenGrid grid = screen.Grid;
        if (grid == null || zone < 0 || zone >= grid.Zones.Count)
        {
            return screen.Monitor.WorkArea;
        }

        return Core.ScreenWizard.ZoneRect(screen.Monitor.WorkArea, grid, grid.Zones[zone], Core.ScreenWizard.ScaledGap(screen.Gap, screen.Monitor));
    }

    /// <summary>
    /// Returns the scaled minimum when the window's zone is too small for it, so the caller can
    /// show the size needed. Returns null if the window has no zone, its screen has no grid, no
    /// minimum is known, or it fits.
    /// </summary>
    public static (int Width, int Height)? TooSmall(Core.WizardPlan plan, Core.WizardWindow w)
        {
        System.Nullable<int> zone = w.Zone;
        if (zone.HasValue)
        {
            int z = zone.GetValueOrDefault();
            Core.WizardScreen screen = plan.ScreenOf(w.Monitor);
            if (screen != null && screen.Grid != null)
            {
                System.Nullable<System.ValueTuple<int, int>> need = Core.ScreenWizard.MinimumOn(plan, w, screen.Monitor);
                if (need.HasValue)
                {
                    System.ValueTuple<int, int> value = need.GetValueOrDefault();
                    if (!Core.ScreenWizard.Fits(Core.ScreenWizard.ZoneVisible(screen, z), value))
                    {
                        return value;
                    }
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Gives the smallest zone on the window's screen, other than its current one, that fits its
    /// measured minimum. Zones that other windows hold are not excluded. Returns null when there is
    /// no screen, no grid, no known minimum or no such zone.
    /// </summary>
    public static System.Nullable<int> BiggerZone(Core.WizardPlan plan, Core.WizardWindow w)
        {
        Core.WizardScreen screen = plan.ScreenOf(w.Monitor);
        if (screen != null)
        {
            Core.ScreenGrid grid = screen.Grid;
            System.Nullable<System.ValueTuple<int, int>> need;
            if (grid != null)
            {
                need = Core.ScreenWizard.MinimumOn(plan, w, screen.Monitor);
                if (need.HasValue)
                {
                    System.ValueTuple<int, int> value = need.GetValueOrDefault();
                    // The cast to int? lets an empty result come back as null rather than zone 0.
                    return System.Linq.Enumerable.FirstOrDefault<System.Nullable<int>>(System.Linq.Enumerable.Cast<System.Nullable<int>>(System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.Where(System.Linq.Enumerable.Range(0, grid.Zones.Count), i =>
                    {
                        System.Nullable<int> zone = w.Zone;
                        if (i == zone.GetValueOrDefault() && zone.HasValue)
                        {
                            return false;
                        }

                        return Core.ScreenWizard.Fits(Core.ScreenWizard.ZoneVisible(screen, i), value);
                    }
                    ), i => Core.ScreenWizard.Size(Core.ScreenWizard.ZoneVisible(screen, i)))));
                }
            }
        }

        return default(System.Nullable<int>);
    }

    /// <summary>
    /// The screens a window could live on instead: every other screen that has no grid, or has a free
    /// zone the window's measured minimum fits. Used by the report to say what to do with something
    /// that won't fit where it is.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<Core.WizardScreen> ScreensThatFit(Core.WizardPlan plan, Core.WizardWindow w)
        {
        // The window's own screen is never offered.
        return plan.Screens
            .Where(s =>
                {
                if (string.Equals(s.Monitor.DeviceName, w.Monitor, System.StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                Core.ScreenGrid grid = s.Grid;
                if (grid == null)
                {
                    return true;
                }

                System.ValueTuple<int, int> need;
                System.Nullable<System.ValueTuple<int, int>> minimum = Core.ScreenWizard.MinimumOn(plan, w, s.Monitor);
                if (!minimum.HasValue)
                {
                    // On a gridded screen an unknown minimum cannot be checked, so that screen is
                    // left out, while free screens are still offered.
                    return false;
                }

                need = minimum.GetValueOrDefault();
                // A zone counts only when no window holds it and its gapped rectangle fits the
                // minimum scaled to that screen's DPI.
                return System.Linq.Enumerable.Any(System.Linq.Enumerable.Range(0, grid.Zones.Count), i => Core.ScreenWizard.InZone(plan, s, i) == null && Core.ScreenWizard.Fits(Core.ScreenWizard.ZoneVisible(s, i), need));
                }
            )
            .ToList();
        }

    /// <summary>
    /// Infers a minimum size from where a window settled after being sized to a zone. A dimension
    /// is recorded only when the frame overshot the zone by more than 4 pixels, and the result
    /// never drops below the known minimum.
    /// </summary>
    public static (int Width, int Height)? MeasuredMinimum(Core.Rect zone, Core.Rect frame, Core.MonitorSnapshot monitor, System.Nullable<System.ValueTuple<int, int>> known)
        {
        // A frame within 4 pixels of the zone in both directions means the window took the zone,
        // so there is nothing to learn.
        if (frame.Width <= zone.Width + 4 && frame.Height <= zone.Height + 4)
        {
            return default(System.Nullable<System.ValueTuple<int, int>>);
        }

        Core.Rect work = monitor.WorkArea;
        // A frame reaching 95% of the work area's width or height is not taken as a measurement.
        if (frame.Width >= work.Width * 0.95 || frame.Height >= work.Height * 0.95)
        {
            return default(System.Nullable<System.ValueTuple<int, int>>);
        }

        Core.Rect held = Core.ScreenWizard.OversizedSpot(zone, frame.Width, frame.Height, monitor.WorkArea);
        // The frame must sit within 4 pixels of either the zone's top-left or the spot
        // OversizedSpot gives. Otherwise its position says it was moved, not held.
        if (System.Math.Abs(frame.Left - zone.Left) > 4 || System.Math.Abs(frame.Top - zone.Top) > 4)
        {
            if (System.Math.Abs(frame.Left - held.Left) > 4 || System.Math.Abs(frame.Top - held.Top) > 4)
            {
                return default(System.Nullable<System.ValueTuple<int, int>>);
            }
        }

        // Converts back to 96 DPI for storage. For example, at 144 DPI a 1050x590 frame in an
        // 800x600 zone records width round(1050 * 96 / 144) = 700 and height 0, because 590 did
        // not overshoot.
        double scale = 96.0 / (monitor.Dpi > 0 ? monitor.Dpi : 96);
        int width = frame.Width > zone.Width + 4 ? (int)System.Math.Round(frame.Width * scale) : 0;
        int height = frame.Height > zone.Height + 4 ? (int)System.Math.Round(frame.Height * scale) : 0;
        // Each dimension takes the larger of the measured and known values. A known (650, 400)
        // merged with the example gives (700, 400).
        return new System.Nullable<System.ValueTuple<int, int>>(new System.ValueTuple<int, int>(System.Math.Max(width, known.HasValue ? known.GetValueOrDefault().Item1 : 0), System.Math.Max(height, known.HasValue ? known.GetValueOrDefault().Item2 : 0)));
    }

    /// <summary>
    /// Returns the lowest-numbered zone no window on the screen holds. Returns null when the screen
    /// has no grid or every zone is taken.
    /// </summary>
    public static System.Nullable<int> FreeZone(Core.WizardPlan plan, Core.WizardScreen screen)
        {
        Core.ScreenGrid grid = screen.Grid;
        if (grid == null)
        {
            return default(System.Nullable<int>);
        }

        System.Collections.Generic.HashSet<int> taken = System.Linq.Enumerable.ToHashSet(System.Linq.Enumerable.OfType<int>(plan.On(screen.Monitor.DeviceName).Select(w => w.Zone)));
        // The cast to int? makes an all-taken grid return null rather than 0.
        return System.Linq.Enumerable.FirstOrDefault<System.Nullable<int>>(System.Linq.Enumerable.Cast<System.Nullable<int>>(System.Linq.Enumerable.Range(0, grid.Zones.Count)), i => !taken.Contains(i.Value));
    }

    /// <summary>
    /// A window the user adds in the build, placed over the middle two-thirds of the chosen
    /// monitor's work area.
    /// </summary>
    public static Core.WindowSnapshot NewApp(string? processPath, string? appUserModelId, Core.MonitorSnapshot monitor, string openWith = null, System.Collections.Generic.IReadOnlyList<string?> pages = null)
        {
        // A window added by the user in the wizard is given no title or class, and its app user
        // model id is left empty. It is placed on the chosen monitor with normal state.
        Core.Rect work = monitor.WorkArea;
        // Inset by a sixth on every side. A 1920x1080 work area at the origin gives the visible
        // rectangle (320, 180, 1600, 900).
        Core.Rect bounds = new Core.Rect(work.Left + work.Width / 6, work.Top + work.Height / 6, work.Right - work.Width / 6, work.Bottom - work.Height / 6);
        // The rectangle is turned into normal bounds with the default border for the monitor's
        // DPI. The open-with origin is Chosen only when openWith was given.
        return new Core.WindowSnapshot(processPath, "", "", Core.ScreenWizard.NormalBoundsFor(bounds, Core.FrameBorder.Default(monitor.Dpi), monitor), Core.WindowState.Normal, false, monitor.DeviceName, appUserModelId, true, openWith, openWith != null ? Core.OpenWithOrigin.Chosen : Core.OpenWithOrigin.Unknown, false) { Pages = pages ?? System.Array.Empty<string?>() };
        }

    /// <summary>
    /// With no program given, the bare name explorer.exe is used, and the title is the file's name
    /// without its folder.
    /// </summary>
    public static Core.WindowSnapshot NewFile(string file, string? program, string? appUserModelId, Core.MonitorSnapshot monitor)
        { return Core.ScreenWizard.NewApp(program ?? "explorer.exe", appUserModelId, monitor, file, null) with { Title = System.IO.Path.GetFileName(file) }; }

    /// <summary>
    /// Opens the folder in explorer.exe from the system Windows folder and gives it the
    /// CabinetWClass class name.
    /// </summary>
    public static Core.WindowSnapshot NewFolder(string folder, Core.MonitorSnapshot monitor)
        {
        Core.WindowSnapshot snapshot = Core.ScreenWizard.NewApp(System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Windows), "explorer.exe"), null, monitor, folder) with { ClassName = "CabinetWClass" };
        // GetFileName of a normalised path can be empty, as for a drive root, and then the whole
        // folder string becomes the title.
        string? name = System.IO.Path.GetFileName(Core.ExplorerFolders.Normalize(folder));
        snapshot.Title = name != null && name.Length > 0 ? name : folder;
        return snapshot;
    }

    /// <summary>
    /// Adds a window to the plan on <c>screen</c>. On a snapping screen it goes into <c>zone</c> when
    /// that zone exists and is free, otherwise into the first free zone.
    /// </summary>
    public static Core.WizardWindow AddApp(Core.WizardPlan plan, Core.WizardScreen screen, Core.WindowSnapshot app, System.Nullable<int> zone = default)
        {
        // The copy drops any zone the snapshot carried, so the only zone it gets is the one chosen
        // below.
        Core.WizardWindow window = new Core.WizardWindow(app with { MonitorDeviceName = screen.Monitor.DeviceName, Zone = default(System.Nullable<int>) }, System.IntPtr.Zero);
        // Marking the window as added keeps Remove from recording it among the layout's removed
        // windows.
        window.Added = true;
        System.Nullable<int> place;
        if (screen.Snap)
        {
            Core.ScreenGrid grid = screen.Grid;
            // The requested zone is used only when it is in range and unoccupied.
            if (zone.HasValue && grid != null && zone.GetValueOrDefault() >= 0 && zone.GetValueOrDefault() < grid.Zones.Count && Core.ScreenWizard.InZone(plan, screen, zone.GetValueOrDefault()) == null)
            {
                place = new System.Nullable<int>(zone.GetValueOrDefault());
            }
            else
            {
                // On a gridded screen with every zone taken, this yields null, and the window is
                // added unzoned.
                place = Core.ScreenWizard.FreeZone(plan, screen);
            }
        }
        else
        {
            place = default(System.Nullable<int>);
        }

        // Added after the zone was chosen, so the new window is not counted as occupying anything.
        plan.Windows.Add(window);
        window.Zone = place;
        return window;
    }

    /// <summary>
    /// Minimising frees the window's zone, so the zone can go to another window. RestoreToMaximized
    /// is left as it was.
    /// </summary>
    public static void Minimize(Core.WizardWindow window)
        {
        window.Zone = default(System.Nullable<int>);
        window.Window = window.Window with { State = Core.WindowState.Minimized };
    }

    /// <summary>
    /// Nothing happens if the window is not in the plan. Windows added in the wizard disappear
    /// without being recorded as removed.
    /// </summary>
    public static void Remove(Core.WizardPlan plan, Core.WizardWindow window)
        {
        if (plan.Windows.Remove(window) && !window.Added)
        {
            plan.Removed.Add(window.Window);
        }
    }

    /// <summary>
    /// Assembles the final layout from the plan. The Source layout is copied with with and never
    /// changed.
    /// </summary>
    public static Core.Layout Build(Core.WizardPlan plan, string name)
        {
        System.Collections.Generic.List<Core.WindowSnapshot> windows = plan.Windows.Select(w =>
            {
            // Every window starts from its own bounds with the zone cleared, which is what it
            // keeps on a free screen or with an invalid zone.
            Core.WindowSnapshot back = w.Window with { MonitorDeviceName = w.Monitor, Zone = default(System.Nullable<int>) };
            Core.WizardScreen screen = plan.ScreenOf(w.Monitor);
            if (screen != null)
            {
                Core.ScreenGrid grid = screen.Grid;
                if (grid != null)
                {
                    System.Nullable<int> zone = w.Zone;
                    if (zone.HasValue)
                    {
                        int z = zone.GetValueOrDefault();
                        // An out-of-range index is dropped, and the window keeps its own bounds.
                        if (z >= 0 && z < grid.Zones.Count)
                        {
                            Core.Rect area = Core.ScreenWizard.ZoneRect(screen.Monitor.WorkArea, grid, grid.Zones[z], Core.ScreenWizard.ScaledGap(screen.Gap, screen.Monitor));
                            // Zoned windows get normal bounds computed from the gapped zone and
                            // the default frame border. Their state becomes normal or minimised,
                            // never maximised.
                            back = back with { Zone = new System.Nullable<int>(z), NormalBounds = Core.ScreenWizard.NormalBoundsFor(area, Core.FrameBorder.Default(screen.Monitor.Dpi), screen.Monitor), State = w.Minimized ? Core.WindowState.Minimized : Core.WindowState.Normal, RestoreToMaximized = false };
                        }
                    }
                }
            }

            return back;
        }
        ).ToList();
        // One setup per plan screen, with a negative gap stored as 0. Setups that report IsEmpty
        // are not saved.
        System.Collections.Generic.List<Core.ScreenSetup> grids = plan.Screens.Select(s => new Core.ScreenSetup(s.Monitor.DeviceName, s.Grid, System.Math.Max(0, s.Gap), s.Locked, s.Snap)).Where(s =>
            {
            return !s.IsEmpty;
        }
        ).ToList();
        // Because with produced a copy, the assignments below do not touch plan.Source.
        Core.Layout layout = plan.Source with { Name = name, SavedAt = System.DateTimeOffset.Now, SchemaVersion = 6 };
        layout.Monitors = plan.Screens.Select(s =>
            {
            return s.Monitor;
        }
        ).ToList();
        layout.Windows = windows;
        layout.Grids = grids;
        // The plan's own setting wins; when it is null, the source layout's setting is kept.
        layout.RelaunchMissingApps = plan.RelaunchMissingApps ?? plan.Source.RelaunchMissingApps;
        Core.Layout built = layout;
        System.Collections.Generic.List<Core.WindowSnapshot> removed = new System.Collections.Generic.List<Core.WindowSnapshot>();
        // Windows removed earlier stay in the list, and those removed in this plan are appended
        // with their zones cleared.
        removed.AddRange(plan.Source.RemovedWindows);
        removed.AddRange(System.Linq.Enumerable.Select(plan.Removed, r =>
            {
            return r with { Zone = default(System.Nullable<int>) };
        }
        ));
        built.RemovedWindows = removed;
        return built;
    }

    /// <summary>
    /// Saves over a layout without losing what its locked screens held.
    /// <para>
    /// The setups saved for screens still connected are kept, translated onto the monitors they map
    /// to. Windows on a screen that was locked keep the placement they were last saved at, translated
    /// the same way, and take the place of the rebuilt windows they match.
    /// </para>
    /// </summary>
    public static Core.Layout KeepScreens(Core.Layout before, Core.Layout after)
        {
        // With no saved setups there is nothing locked to keep, so the new layout is used
        // unchanged.
        if (before.Grids.Count == 0)
        {
            return after;
        }

        // Maps the old monitors onto the new layout's monitors, and only real mappings count.
        List<Core.MonitorMapping> mapping = Core.MonitorMapper.Map(before.Monitors, after.Monitors).Where(m => !m.IsFallback).ToList();
        // The result carries the old setups, renamed onto the monitors they map to. A setup whose
        // monitor is no longer mapped is dropped, and the new layout's own setups are replaced.
        System.Collections.Generic.List<Core.ScreenSetup> grids = System.Linq.Enumerable.ToList<Core.ScreenSetup>(System.Linq.Enumerable.OfType<Core.ScreenSetup>(before.Grids.Select(g =>
                {
            Core.MonitorMapping home = mapping.FirstOrDefault(m => string.Equals(m.Saved.DeviceName, g.MonitorDeviceName, System.StringComparison.OrdinalIgnoreCase));
            if (home == null)
            {
                return null;
            }

            return g with { MonitorDeviceName = home.Target.DeviceName };
        }
        )));
        // Old names of screens that were locked and still map somewhere, compared ignoring case.
        HashSet<string> lockedBefore = System.Linq.Enumerable.ToHashSet(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(before.Grids, g =>
            {
            return g.Locked && mapping.FirstOrDefault(m => string.Equals(m.Saved.DeviceName, g.MonitorDeviceName, System.StringComparison.OrdinalIgnoreCase)) != null;
        }
        ), g =>
            {
            return g.MonitorDeviceName;
        }
        ), System.StringComparer.OrdinalIgnoreCase);
        // The same locked screens, under their new device names.
        HashSet<string> lockedAfter = System.Linq.Enumerable.ToHashSet(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(grids, g =>
            {
            return g.Locked;
        }
        ), g =>
            {
            return g.MonitorDeviceName;
        }
        ), System.StringComparer.OrdinalIgnoreCase);
        // The old windows on locked screens, moved onto the new monitor and translated between the
        // two monitors. A mapping always exists here, because lockedBefore holds only mapped
        // names.
        List<Core.WindowSnapshot> untouched = before.Windows.Where(w => lockedBefore.Contains(w.MonitorDeviceName)).Select(w =>
            {
            Core.MonitorMapping home = mapping.FirstOrDefault(m => string.Equals(m.Saved.DeviceName, w.MonitorDeviceName, System.StringComparison.OrdinalIgnoreCase));
            return w with { MonitorDeviceName = home.Target.DeviceName, NormalBounds = Core.WindowPlacer.Translate(w.NormalBounds, home.Saved, home.Target) };
        }
        ).ToList();
        // Windows the rebuild placed on a locked screen are dropped, since the old windows take
        // their place.
        List<Core.WindowSnapshot> built = after.Windows.Where(w => !lockedAfter.Contains(w.MonitorDeviceName)).ToList();
        if (untouched.Count > 0)
        {
            // Wrapped with zero handles so the matcher can compare saved snapshots against saved
            // snapshots. Matched rebuilt windows are then removed by reference.
            List<Core.OpenWindow> recorded = built.Select(w => new Core.OpenWindow(System.IntPtr.Zero, w)).ToList();
            HashSet<object> gone = System.Linq.Enumerable.ToHashSet<object>(System.Linq.Enumerable.OfType<Core.OpenWindow>(System.Linq.Enumerable.Select(Core.WindowMatcher.Match(untouched, recorded), m =>
            {
                return m.Open;
            }
            )), System.Collections.Generic.ReferenceEqualityComparer.Instance);
            built = recorded.Where(w => !gone.Contains(w)).Select(w =>
            {
                return w.Snapshot;
            }
            ).ToList();
        }

        List<Core.WindowSnapshot> onScreen = built;
        if (untouched.Count > 0)
        {
            // The matcher runs again over the rebuilt windows that are left, to decide which of
            // them take the old placement.
            List<Core.OpenWindow> recorded = onScreen.Select(w => new Core.OpenWindow(System.IntPtr.Zero, w)).ToList();
            Dictionary<Core.WindowSnapshot, Core.WindowSnapshot> keptFor = new Dictionary<Core.WindowSnapshot, Core.WindowSnapshot>(System.Collections.Generic.ReferenceEqualityComparer.Instance);
            foreach (Core.WindowMatch m in Core.WindowMatcher.Match(untouched, recorded))
            {
                Core.OpenWindow match = m.Open;
                if (match != null)
                {
                    Core.WindowSnapshot snapshot = match.Snapshot;
                    Core.MonitorMapping home = mapping.FirstOrDefault(p => string.Equals(p.Saved.DeviceName, m.Saved.MonitorDeviceName, System.StringComparison.OrdinalIgnoreCase));
                    // A carried placement applies only when the match sits on the monitor the old
                    // window's screen maps to.
                    if (home != null && string.Equals(home.Target.DeviceName, snapshot.MonitorDeviceName, System.StringComparison.OrdinalIgnoreCase))
                    {
                        Core.ScreenSetup grid = grids.FirstOrDefault(g =>
                        {
                            return string.Equals(g.MonitorDeviceName, home.Target.DeviceName, System.StringComparison.OrdinalIgnoreCase);
                        }
                        );
                        // Only a snapping setup with a grid passes on the old zone, pan,
                        // ShowWhole, translated bounds and state.
                        if (grid != null && grid.Grid != null && grid.Snap)
                        {
                            keptFor[snapshot] = snapshot with { Zone = m.Saved.Zone, PanX = m.Saved.PanX, PanY = m.Saved.PanY, ShowWhole = m.Saved.ShowWhole, NormalBounds = Core.WindowPlacer.Translate(m.Saved.NormalBounds, home.Saved, home.Target), State = m.Saved.State, RestoreToMaximized = m.Saved.RestoreToMaximized };
                        }
                    }
                }
            }

            // Rebuilt windows not given an old placement lose any zone they had.
            onScreen = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(onScreen, w =>
            {
                Core.WindowSnapshot carried;
                if (!keptFor.TryGetValue(w, out carried))
                {
                    System.Nullable<int> zone = w.Zone;
                    if (zone.HasValue)
                    {
                        return w with { Zone = null };
                    }

                    return w;
                }

                return carried;
            }
            ));
        }

        // The old setups, renamed, replace the new layout's.
        Core.Layout result = after with { Grids = System.Linq.Enumerable.ToList<Core.ScreenSetup>(grids) };
        // The kept windows from locked screens are appended after the others.
        result.Windows = onScreen.Concat(untouched).ToList();
        return result;
    }

    /// <summary>
    /// Whether a normal window's saved frame sits at <c>visible</c> on a monitor, within an allowance
    /// of 16 pixels at 96 DPI on each edge.
    /// </summary>
    public static bool InZone(Core.WindowSnapshot window, Core.Rect visible, Core.MonitorSnapshot monitor)
        {
        // Minimised and maximised windows never count as sitting in a zone.
        if (window.State != Core.WindowState.Normal)
        {
            return false;
        }

        int ox = monitor.WorkArea.Left - monitor.Bounds.Left;
        int oy = monitor.WorkArea.Top - monitor.Bounds.Top;
        // The normal bounds are moved into screen coordinates and the default border is removed,
        // so they can be compared with a visible rectangle.
        Core.Rect laidOut = new Core.Rect(window.NormalBounds.Left + ox, window.NormalBounds.Top + oy, window.NormalBounds.Right + ox, window.NormalBounds.Bottom + oy);
        Core.Rect frame = Core.FrameBorder.Default(monitor.Dpi).Inside(laidOut);
        const int slack = 16;
        int dpi = monitor.Dpi > 0 ? monitor.Dpi : 96;
        // 16 pixels at 96 DPI becomes round(16 * 1.5) = 24 at 144 DPI. Each of the four edges must
        // be within this allowance.
        int allowance = (int)System.Math.Round(slack * (dpi / 96.0));
        return System.Math.Abs(frame.Left - visible.Left) <= allowance && System.Math.Abs(frame.Top - visible.Top) <= allowance && System.Math.Abs(frame.Right - visible.Right) <= allowance && System.Math.Abs(frame.Bottom - visible.Bottom) <= allowance;
    }

    /// <summary>
    /// The saved window an open window matches, when the layout is grid-based and that saved window
    /// has a zone on a screen with a grid.
    /// </summary>
    /// <returns>The saved window, or <c>null</c> when there's nothing to offer.</returns>
    public static Core.WindowSnapshot ZonedWindowFor(Core.Layout layout, System.Collections.Generic.IReadOnlyList<Core.OpenWindow> open, System.IntPtr handle)
        {
        // Layouts without setups, or without any zoned window, return before the costlier matching
        // runs.
        if (layout.Grids.Count == 0)
        {
            return null;
        }

        if (!layout.Windows.Any(w =>
            {
            return w.Zone.HasValue;
        }
        ))
        {
            return null;
        }

        // Takes the first match whose open window has the given handle.
        Core.WindowMatch group = Core.WindowMatcher.Match(layout.Windows, open).FirstOrDefault(m =>
            {
            Core.OpenWindow openWindow = m.Open;
            if (openWindow == null)
            {
                return false;
            }

            return openWindow.Handle == handle;
        }
        );
        Core.WindowSnapshot saved = group?.Saved;
        // A match without a zone, or whose saved monitor has no grid, gives nothing to offer.
        if (saved == null || saved.Zone == null || Core.ScreenWizard.SetupOf(layout, saved.MonitorDeviceName)?.Grid == null)
        {
            return null;
        }

        return saved;
    }

    /// <summary>
    /// Returns null for null or whitespace-only input.
    /// </summary>
    public static string CleanLabel(string label)
        {
        if (string.IsNullOrWhiteSpace(label))
        {
            return null;
        }

        // Runs of carriage returns, line feeds and tabs become single spaces, and ordinary spaces
        // are left as they are. For example, "  Mail\r\n\tWork " becomes "Mail Work".
        string text = string.Join(" ", label.Split(new char[] { '\r', '\n', '\t' }, System.StringSplitOptions.RemoveEmptyEntries)).Trim();
        if (text.Length == 0)
        {
            return null;
        }

        // Cut to MaxLabel characters, then trimmed again so the cut does not leave a trailing
        // space.
        return text.Length > Core.ScreenWizard.MaxLabel ? text.Substring(0, Core.ScreenWizard.MaxLabel).TrimEnd() : text;
    }

    /// <summary>
    /// A blank label clears the window's label to null.
    /// </summary>
    public static void Rename(Core.WizardWindow window, string label)
        {
        window.Window = window.Window with { Label = Core.ScreenWizard.CleanLabel(label) };
    }

    /// <summary>
    /// Unlike VisibleOf, this keeps the frame border. It also treats a minimised window that
    /// restores maximised as filling the work area.
    /// </summary>
    static Core.Rect VisibleOn(Core.WindowSnapshot w, Core.MonitorSnapshot monitor)
    {
        if (w.State == Core.WindowState.Maximized || (w.State == Core.WindowState.Minimized && w.RestoreToMaximized))
        {
            return monitor.WorkArea;
        }

        int ox = monitor.WorkArea.Left - monitor.Bounds.Left;
        int oy = monitor.WorkArea.Top - monitor.Bounds.Top;
        return new Core.Rect(w.NormalBounds.Left + ox, w.NormalBounds.Top + oy, w.NormalBounds.Right + ox, w.NormalBounds.Bottom + oy);
    }

    /// <summary>
    /// Negative widths or heights count as zero, so an inverted rectangle has area 0.
    /// </summary>
    static double Size(Core.Rect r)
    {
        return System.Math.Max(0.0, r.Width) * System.Math.Max(0, r.Height);
    }

    /// <summary>
    /// Midpoint in doubles, so centres of odd-sized rectangles keep their half pixel.
    /// </summary>
    static System.ValueTuple<double, double> Center(Core.Rect r)
    {
        return new System.ValueTuple<double, double>((r.Left + r.Right) / 2.0, (r.Top + r.Bottom) / 2.0);
    }

    /// <summary>
    /// Straight-line distance between two centres, used to order zones by nearness.
    /// </summary>
    static double Distance(System.ValueTuple<double, double> a, System.ValueTuple<double, double> b)
    {
        return System.Math.Sqrt((a.Item1 - b.Item1) * (a.Item1 - b.Item1) + (a.Item2 - b.Item2) * (a.Item2 - b.Item2));
    }

    /// <summary>
    /// The order here is the order PresetsFor returns. A null last argument offers the preset on
    /// every screen shape. For example, 60 / 40 splits five equal columns three and two.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<Core.GridPreset> Presets { get; } = new Core.GridPreset[]
    {
        new Core.GridPreset("Full screen", Core.ScreenGrid.Uniform(1, 1, "Full screen"), null),
        new Core.GridPreset("Halves", Core.ScreenGrid.Uniform(2, 1, "Halves"), null),
        new Core.GridPreset("60 / 40", new Core.ScreenGrid(5, 1, new Core.Zone[] { new Core.Zone(0, 0, 3, 1), new Core.Zone(3, 0, 2, 1) }, "60 / 40"), null),
        new Core.GridPreset("40 / 60", new Core.ScreenGrid(5, 1, new Core.Zone[] { new Core.Zone(0, 0, 2, 1), new Core.Zone(2, 0, 3, 1) }, "40 / 60"), null),
        new Core.GridPreset("Top and bottom", Core.ScreenGrid.Uniform(1, 2, "Top and bottom"), null),
        new Core.GridPreset("Three columns", Core.ScreenGrid.Uniform(3, 1, "Three columns"), null),
        new Core.GridPreset("Big left, two stacked right", new Core.ScreenGrid(2, 2, new Core.Zone[] { new Core.Zone(0, 0, 1, 2), new Core.Zone(1, 0, 1, 1), new Core.Zone(1, 1, 1, 1) }, "Big left, two stacked right"), null),
        new Core.GridPreset("Big right, two stacked left", new Core.ScreenGrid(2, 2, new Core.Zone[] { new Core.Zone(0, 0, 1, 1), new Core.Zone(1, 0, 1, 2), new Core.Zone(0, 1, 1, 1) }, "Big right, two stacked left"), null),
        new Core.GridPreset("25 / 50 / 25", new Core.ScreenGrid(4, 1, new Core.Zone[] { new Core.Zone(0, 0, 1, 1), new Core.Zone(1, 0, 2, 1), new Core.Zone(3, 0, 1, 1) }, "25 / 50 / 25"), Core.ScreenShape.Ultrawide),
        new Core.GridPreset("Three rows", Core.ScreenGrid.Uniform(1, 3, "Three rows"), Core.ScreenShape.Portrait),
        new Core.GridPreset("2 x 2", Core.ScreenGrid.Uniform(2, 2, "2 x 2"), null),
        new Core.GridPreset("Four columns", Core.ScreenGrid.Uniform(4, 1, "Four columns"), null),
        new Core.GridPreset("Big left, three stacked right", new Core.ScreenGrid(2, 3, new Core.Zone[] { new Core.Zone(0, 0, 1, 3), new Core.Zone(1, 0, 1, 1), new Core.Zone(1, 1, 1, 1), new Core.Zone(1, 2, 1, 1) }, "Big left, three stacked right"), null),
        new Core.GridPreset("3 x 2", Core.ScreenGrid.Uniform(3, 2, "3 x 2"), null),
        new Core.GridPreset("2 x 3", Core.ScreenGrid.Uniform(2, 3, "2 x 3"), null),
        new Core.GridPreset("4 x 2", Core.ScreenGrid.Uniform(4, 2, "4 x 2"), null),
        new Core.GridPreset("3 x 3", Core.ScreenGrid.Uniform(3, 3, "3 x 3"), null),
        new Core.GridPreset("4 x 3", Core.ScreenGrid.Uniform(4, 3, "4 x 3"), null),
        new Core.GridPreset("4 x 4", Core.ScreenGrid.Uniform(4, 4, "4 x 4"), null),
    };
}
