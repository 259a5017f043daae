using System;
using System.Collections.Generic;
using System.Linq;

namespace LayoutKeeper.Core;

/// <summary>
/// The edits the snap wizard makes to its plan when you work on one monitor : turning snap on and off,
/// growing and removing spots, sending a window where it should live, sending it somewhere and waiting, and
/// suggesting what to grow when a snapped window will not fit.
///
/// Every edit is one method ; the wizard only decides <i>when</i> to call it.
/// </summary>
public static class WizardEdits
{
    // SNAPPING

    /// <summary>
    /// The grid that snapping turns on. The screen's own grid if it has one ; otherwise the last one it had,
    /// which is what comes back when you tick Snap again ; otherwise Halves.
    /// </summary>
    public static ScreenGrid GridForSnap(WizardScreen screen)
        => screen.Grid ?? screen.LastGrid ?? ScreenWizard.Presets.First(p => p.Name == "Halves").Grid;

    /// <summary>Snap on : grid on and checkbox ticked. Does nothing on a locked screen. True if it did something.</summary>
    public static bool SnapOn(WizardPlan plan, WizardScreen screen)
    {
        if (screen.Locked) return false;
        screen.Grid = GridForSnap(screen);
        screen.LastGrid = screen.Grid;
        screen.Snap = true;
        AssignNearest(plan, screen);
        return true;
    }

    /// <summary>Snap off : checkbox cleared, each window left where its spot was. True if it did something.</summary>
    public static bool SnapOff(WizardPlan plan, WizardScreen screen)
    {
        if (screen.Locked) return false;
        screen.Snap = false;
        // The grid itself is kept. Only LastGrid is refreshed, so ticking Snap again brings the
        // same grid back through GridForSnap.
        if (screen.Grid is { } g) screen.LastGrid = g;
        foreach (var w in plan.On(screen.Monitor.DeviceName))
        {
            // A window still in a valid zone with no remembered free spot is given the zone's
            // rectangle as its free position, so switching snap off leaves it where the spot drew
            // it. The bound check guards against a zone index past the end of a grid that has
            // since shrunk.
            if (w.Zone is { } z && z < (screen.Grid?.Zones.Count ?? 0) && w.FreeSpot is null)
                w.FreeSpot = ScreenWizard.NormalBoundsFor(
                    ScreenWizard.ZoneRect(screen.Monitor.WorkArea, screen.Grid!, screen.Grid!.Zones[z], ScreenWizard.ScaledGap(screen.Gap, screen.Monitor)),
                    FrameBorder.Default(screen.Monitor.Dpi), screen.Monitor);
            w.Zone = null;
            if (w.FreeSpot is { } spot) w.Window = w.Window with { NormalBounds = spot };
            // Snap off has no waiting: any waiting window is restored to normal and loses its new
            // flag.
            if (w.Waiting) { w.Waiting = false; w.New = false; w.Window = w.Window with { State = WindowState.Normal }; }
            w.FreeSpot = null;
        }
        return true;
    }

    /// <summary>
    /// Take <paramref name="grid"/> as the screen's shape — or none at all, which clears it — and lay the
    /// windows against it, turning snap on if it was off. Does nothing on a locked screen.
    /// </summary>
    public static bool ApplyShape(WizardPlan plan, WizardScreen screen, ScreenGrid? grid)
    {
        if (screen.Locked) return false;
        // Clearing the shape goes through SnapOff first, while the grid still exists, so windows
        // can take the positions of their old spots before the grid is dropped.
        if (grid is null) { SnapOff(plan, screen); screen.Grid = null; return true; }

        screen.Grid = grid;
        screen.LastGrid = grid;
        // SnapOn already lays the windows out, so this return avoids running AssignNearest twice.
        if (!screen.Snap) return SnapOn(plan, screen);   // sets the checkbox and lays everything against it
        AssignNearest(plan, screen);
        return true;
    }

    // PUTTING WINDOWS IN SPOTS

    /// <summary>
    /// Give every window on the screen a spot afresh : each takes the free zone nearest to where it sits,
    /// preferring one it would fit ; a window left without one waits. Waiting windows may come back, and
    /// windows that are minimised take what is left.
    /// </summary>
    public static void AssignNearest(WizardPlan plan, WizardScreen screen)
    {
        if (screen.Grid is not { } grid || !grid.IsValid()) { return; }

        var monitor = screen.Monitor;
        var gap = ScreenWizard.ScaledGap(screen.Gap, monitor);
        var bounds = grid.Zones.Select((z, i) => (i, ScreenWizard.ZoneRect(monitor.WorkArea, grid, z, gap))).ToList();
        var on = plan.On(monitor.DeviceName).ToList();

        // Every window gives up its spot first, and the groups are settled before any placing starts.
        foreach (var w in on)
        {
            // The free position is kept only once (??=) and only for a window that is visible and
            // not in a zone. A later snap-off can then put it back exactly where it sat.
            if (w.Zone is null && !w.Waiting && !w.Minimized)
                w.FreeSpot ??= w.Window.NormalBounds;                          // the spot it was on — where it gets restored to
            w.Zone = null;
        }
        var stay  = on.Where(w => !w.Waiting && !w.Minimized).ToList();
        var others = on.Where(w => w.Waiting).ToList();
        var held   = on.Where(w => !w.Waiting && w.Minimized).ToList();
        var free   = bounds.ToList();

        // The order matters. Windows already on screen claim spots first, waiting ones next, and
        // minimised ones last. Swapping the calls would let a minimised window take a spot ahead
        // of a visible one.
        Greedy(plan, stay, free, monitor);
        Greedy(plan, others, free, monitor);     // one already waiting may come out again

        // Only waiting windows that won a spot are restored. The rest stay minimised and waiting.
        foreach (var w in others.Where(w => w.Zone is not null)) StopWaiting(w);
        // Windows that were visible but found no spot are minimised and marked waiting, so the
        // screen never shows a window off the grid while snap is on.
        foreach (var w in stay.Where(w => w.Zone is null))
        {
            w.Waiting = true;
            w.Window = w.Window with { State = WindowState.Minimized };
        }

        Greedy(plan, held, free, monitor);
    }

    private static void Greedy(WizardPlan plan, List<WizardWindow> windows, List<(int Index, Rect Bounds)> free, MonitorSnapshot monitor)
    {
        // pairings where the window fits first, then the nearest ; a window that fits no free spot still takes what is left
        foreach (var (w, z, _, _) in windows.SelectMany(w => free.Select(z =>
            (w, z, fits: ScreenWizard.MinimumOn(plan, w, monitor) is { } min ? ScreenWizard.Fits(z.Bounds, min) : true,
             distance: Distance(Center(Visible(w.Window, monitor)), Center(z.Bounds)))))
            .OrderBy(p => p.fits ? 0 : 1).ThenBy(p => p.distance).ToList())
        {
            // A pairing is skipped once its window already has a spot or its spot has been taken
            // by an earlier pair. This keeps the pass to one spot per window and one window per
            // spot.
            if (w.Zone is not null || !free.Contains(z)) { continue; }
            w.Zone = z.Index;
            free.Remove(z);
        }
    }

    /// <summary>
    /// Which side of a spot a dragged window is closer to. A quarter of width or height each : dropping near an
    /// edge is how you ask for two spots instead of one.
    /// </summary>
    public static DropSide SideAt(Rect spot, int x, int y)
    {
        // Math.Max(1, …) keeps a zero-sized spot from dividing by zero. Positions are fractions of
        // the spot, so 0.25 marks the outer quarter on each side. For example, x 20 into a
        // 100-wide spot gives 0.2, which is Left.
        var horizontal = (double)(x - spot.Left) / Math.Max(1, spot.Width);
        var vertical = (double)(y - spot.Top) / Math.Max(1, spot.Height);
        var side = new[] { (DropSide.Left, horizontal), (DropSide.Right, 1 - horizontal), (DropSide.Top, vertical), (DropSide.Bottom, 1 - vertical) }
            .MinBy(p => p.Item2);
        return side.Item2 < 0.25 ? side.Item1 : DropSide.Center;
    }

    /// <summary>
    /// Drop a window on a spot. A waiting window comes back, and snap is turned on if it was off.
    /// True if anything changed.
    /// </summary>
    public static bool DropOnZone(WizardPlan plan, WizardWindow window, WizardScreen screen, int zone)
    {
        if (!ScreenWizard.CanMove(plan, window, screen) || screen.Grid is not { } g || zone < 0 || zone >= g.Zones.Count) { return false; }
        StopWaiting(window);
        ScreenWizard.PutInZone(plan, window, screen, zone);
        // Snap is set directly without AssignNearest, so the other windows keep their spots.
        if (!screen.Snap) { screen.Snap = true; }            // a spot exists to drop into, so free is off
        return true;
    }

    /// <summary>Drop a window in empty space, on a screen whose windows are free to be. True if it landed somewhere.</summary>
    public static bool DropFree(WizardPlan plan, WizardWindow window, WizardScreen screen, Rect visible)
    {
        if (!ScreenWizard.CanMove(plan, window, screen)) { return false; }
        StopWaiting(window);
        var work = screen.Monitor.WorkArea;
        var width = Math.Min(visible.Width, work.Width);
        var height = Math.Min(visible.Height, work.Height);
        // Width and height are capped at the work area before clamping, so the clamp's upper bound
        // is never below its lower bound. For example, a 3000-wide drop on a 1920 work area
        // becomes 1920 wide at the left edge.
        var left = Math.Clamp(visible.Left, work.Left, work.Right - width);
        var top = Math.Clamp(visible.Top, work.Top, work.Bottom - height);
        var landed = new Rect(left, top, left + width, top + height);

        window.Zone = null;
        window.Monitor = screen.Monitor.DeviceName;
        window.FreeSpot = null;
        window.Window = window.Window with
        {
            MonitorDeviceName = screen.Monitor.DeviceName,
            NormalBounds = ScreenWizard.NormalBoundsFor(landed, FrameBorder.Default(screen.Monitor.Dpi), screen.Monitor),
            State = WindowState.Normal, RestoreToMaximized = false,
        };
        return true;
    }

    /// <summary>
    /// The grid a drop onto a spot's edge would leave the screen with : the spot split the way the side asks,
    /// otherwise the other way, as long as both the dropped window and the one already there fit their parts.
    /// Null when neither way works, or when the drop is on the middle of the spot.
    /// </summary>
    public static SplitPlan? PlanSplit(WizardPlan plan, WizardScreen screen, int zone, DropSide side, WizardWindow? dropped, WizardWindow? target)
    {
        if (screen.Grid is not { } grid || zone < 0 || zone >= grid.Zones.Count || side == DropSide.Center) return null;

        var sideBySide = side is DropSide.Left or DropSide.Right;
        foreach (var flip in new[] { sideBySide, !sideBySide })
        {
            // The asked-for direction is tried first, then the other one. The first split where
            // both windows meet their minimum sizes wins.
            if (Split(grid, zone, flip) is not { } split) continue;

            (ScreenGrid Grid, int A, int B, var Moved) = split;
            // The side only chooses the half when the cut runs the way it asks. For the other way
            // the dropped window always takes the first (left or top) part. For example, a drop on
            // the Right edge cut top/bottom gives the dropped window the top part.
            var newFirst = flip == sideBySide ? side is DropSide.Left or DropSide.Top : true;   // a flipped matrix is mirrored
            var forDropped = newFirst ? A : B;
            var forTarget = newFirst ? B : A;

            var gap = ScreenWizard.ScaledGap(screen.Gap, screen.Monitor);
            if (!Fits(dropped, forDropped) || !Fits(target, forTarget)) continue;
            return new SplitPlan(Grid, forDropped, forTarget, flip, Moved);

            bool Fits(WizardWindow? window, int z)
            {
                // A missing window or one with no known minimum counts as fitting, so an empty
                // spot never blocks a split.
                if (window is null || ScreenWizard.MinimumOn(plan, window, screen.Monitor) is not { } min) return true;   // a window with no size cannot miss

                var bounds = ScreenWizard.ZoneRect(screen.Monitor.WorkArea, Grid, Grid.Zones[z], gap);
                return ScreenWizard.Fits(bounds, min);
            }
        }
        return null;
    }

    /// <summary>Carry out <see cref="PlanSplit"/> : grow the grid, carry the other windows to their spots, settle the two windows.</summary>
    public static void ApplySplit(WizardPlan plan, WizardScreen screen, int zone, SplitPlan split, WizardWindow? dropped, WizardWindow? target)
    {
        // Bystanders are renumbered from Moved before the grid is replaced. A zone that cannot be
        // found unchanged in the new grid leaves its window with no spot.
        foreach (var w in plan.On(screen.Monitor.DeviceName).Where(w => w.Zone is not null && !ReferenceEquals(w, dropped) && !ReferenceEquals(w, target)).ToList())
            w.Zone = split.Moved.TryGetValue(w.Zone!.Value, out var now) ? now : null;

        screen.Grid = split.Grid with { Name = null };      // by hand now, whatever a preset gave it
        screen.LastGrid = screen.Grid;
        screen.Snap = true;
        if (target is not null) target.Zone = split.ForTarget;
        // The dropped window is required here even though the parameter is nullable. It is moved
        // across monitors first, so its zone refers to this screen's grid.
        StopWaiting(dropped!);
        if (!string.Equals(dropped!.Monitor, screen.Monitor.DeviceName, StringComparison.OrdinalIgnoreCase))
            ScreenWizard.MoveToScreen(plan, dropped, screen);
        dropped.Zone = split.ForDropped;
        if (dropped.Minimized)
            dropped.Window = dropped.Window with { State = WindowState.Normal, RestoreToMaximized = false };
    }

    /// <summary>
    /// Split zone <paramref name="zone"/> in two with <see cref="GridBuilder.Split"/>, and work out where every
    /// other zone went.
    /// </summary>
    /// <param name="sideBySide">True when <paramref name="zone"/> gets a neighbour on its right, false when it gets one
    /// below.</param>
    /// <returns>
    /// The grid, the two resulting zones (the left / top one first), and for every other old zone found unchanged
    /// in the new grid, the number it has there. Null when the split did not make exactly one more zone.
    /// </returns>
    public static (ScreenGrid Grid, int New, int Old, IReadOnlyDictionary<int, int> Moved)? Split(
        ScreenGrid grid, int zone, bool sideBySide)
    {
        var split = GridBuilder.Split(grid, zone, sideBySide);
        // Only a split that adds exactly one zone can be mapped. GridBuilder returning the same
        // instance means the split was refused.
        if (ReferenceEquals(split, grid) || split.Zones.Count != grid.Zones.Count + 1) return null;

        // Zones are compared on a fixed 100000×100000 area with no gap, so the matching does not
        // depend on the monitor or the gap setting.
        var unit = new Rect(0, 0, 100_000, 100_000);   // any size : the split's shape does not depend on it
        var before = grid.Zones.Select(z => ScreenWizard.ZoneRect(unit, grid, z, 0)).ToList();
        var after = split.Zones.Select(z => ScreenWizard.ZoneRect(unit, split, z, 0)).ToList();

        var moved = new Dictionary<int, int>();
        for (var i = 0; i < before.Count; i++)
        {
            if (i == zone) continue;
            var now = after.FindIndex(r => Same(r, before[i]));
            if (now >= 0) moved[i] = now;
        }
        // The new zones are those not matched to an old one. They are sorted left-to-right or
        // top-to-bottom so the first is the left/top half. Anything other than exactly two means
        // the split changed more than one zone, and null is returned.
        var fresh = Enumerable.Range(0, after.Count).Where(j => !moved.ContainsValue(j))
                              .OrderBy(j => sideBySide ? after[j].Left : after[j].Top).ToList();
        return fresh.Count != 2 ? null : (split, fresh[0], fresh[1], moved);

        // A 2-unit tolerance on the 100000 area absorbs rounding in ZoneRect. For example, an edge
        // at 33333 and one at 33334 count as the same zone.
        bool Same(Rect a, Rect b) => Math.Abs(a.Left - b.Left) <= 2 && Math.Abs(a.Top - b.Top) <= 2
                                     && Math.Abs(a.Right - b.Right) <= 2 && Math.Abs(a.Bottom - b.Bottom) <= 2;
    }

    /// <summary>A split worked out by <see cref="PlanSplit"/> : the new grid, the zones for the dropped window and for the one already there, which way it cuts, and where the other zones went.</summary>
    public sealed record SplitPlan(ScreenGrid Grid, int ForDropped, int ForTarget, bool SideBySide, IReadOnlyDictionary<int, int> Moved);

    // REMOVING A SPOT

    /// <summary>
    /// Remove an empty spot : merged into a neighbour it can join, otherwise deleted. The windows on the other
    /// spots take the spot that now covers the middle of their old one. Does nothing on a locked screen, on an
    /// occupied spot or on the only spot. True if it did something.
    /// </summary>
    public static bool RemoveSpot(WizardPlan plan, WizardScreen screen, int zone)
    {
        // An occupied spot or the only spot is refused outright, so no window is ever left with no
        // spot to go to.
        if (screen.Locked || screen.Grid is not { } grid || zone < 0 || zone >= grid.Zones.Count || grid.Zones.Count == 1 || ScreenWizard.InZone(plan, screen, zone) is { } occupant) { return false; }

        var merged = GridBuilder.MergeableWith(grid, zone);
        // Merging is preferred over deleting, so the freed space goes to a neighbour when one can
        // take it.
        var newGrid = merged.Count > 0 ? GridBuilder.Merge(grid, zone, merged[0]) : GridBuilder.Delete(grid, zone);
        if (ReferenceEquals(newGrid, grid)) { return false; }

        // Each window moves to the spot of the new grid that covers the middle of its old one.
        var unit = new Rect(0, 0, 100_000, 100_000);
        foreach (var w in plan.On(screen.Monitor.DeviceName).Where(w => w.Zone is not null))
        {
            var center = Center(ScreenWizard.ZoneRect(unit, grid, grid.Zones[w.Zone!.Value], 0));
            var (index, bounds) = newGrid.Zones.Select((z, i) => (i, ScreenWizard.ZoneRect(unit, newGrid, z, 0)))
                .FirstOrDefault(t => center.X >= t.Item2.Left && center.X < t.Item2.Right && center.Y >= t.Item2.Top && center.Y < t.Item2.Bottom);
            w.Zone = bounds.Width > 0 ? index : null;
        }

        screen.Grid = newGrid with { Name = null };          // by hand now, whatever preset it was
        screen.LastGrid = screen.Grid;
        return true;
    }

    /// <summary>
    /// Tidy the grid, keeping the spots that have windows on them, and carry each window to where its spot went
    /// (off the grid when its spot is gone). Returns false when nothing changed. On a locked screen's a no-op too.
    /// </summary>
    public static bool Tidy(WizardPlan plan, WizardScreen screen)
    {
        if (screen.Locked || screen.Grid is not { } grid) { return false; }
        // Only zones held by windows that are not waiting are kept. A waiting window's old zone
        // may be tidied away.
        var placed = plan.On(screen.Monitor.DeviceName).Where(w => w.Zone is not null && !w.Waiting).Select(w => w.Zone!.Value).ToHashSet();
        var tidied = GridBuilder.Tidy(grid, screen.Monitor.WorkArea, placed.Contains, out var map, 160);
        if (ReferenceEquals(tidied, grid)) { return false; }

        // map gives each old zone's new index, or a negative value when the zone is gone. Zones
        // past the map's length are left as they are.
        foreach (var w in plan.On(screen.Monitor.DeviceName).Where(w => w.Zone is int z && z >= 0 && z < map.Length))
        {
            var moved = map[w.Zone!.Value];
            w.Zone = moved < 0 ? null : moved;
        }
        screen.Grid = tidied;
        screen.LastGrid = tidied;
        return true;
    }

    /// <summary>
    /// Where a window that has just been opened should go : a free spot when there is one, otherwise the biggest
    /// spot that can be split to hold it, with that split. Screens without snap have nothing to do.
    /// </summary>
    public static (int? FreeZone, int SplitZone, SplitPlan? Split) PlaceForNew(WizardPlan plan, WizardScreen screen, WizardWindow added)
    {
        if (!screen.Snap || screen.Grid is not { } grid) return (null, -1, null);
        if (ScreenWizard.FreeZone(plan, screen) is { } free) return (free, -1, null);

        var gap = ScreenWizard.ScaledGap(screen.Gap, screen.Monitor);
        // The largest spots are tried first, each cut along its longer side, so the new window
        // gets the roomiest half on offer.
        foreach (var (i, r) in grid.Zones.Select((z, i) => (i, ScreenWizard.ZoneRect(screen.Monitor.WorkArea, grid, z, gap))).OrderByDescending(z => (double)z.Item2.Width * z.Item2.Height))
        {
            var split = PlanSplit(plan, screen, i, r.Width >= r.Height ? DropSide.Right : DropSide.Bottom, added, ScreenWizard.InZone(plan, screen, i));
            if (split is not null) return (null, i, split);
        }
        return (null, -1, null);
    }

    // WINDOWS

    /// <summary>Bring a waiting window back into the arrangement, restored.</summary>
    public static void StopWaiting(WizardWindow window)
    {
        if (!window.Waiting) { return; }
        window.Waiting = false;
        window.New = false;
        window.Window = window.Window with { State = WindowState.Normal, RestoreToMaximized = false };
    }

    /// <summary>Set a window aside while you put its space somewhere better :  kept in the plan, minimised, given no spot.</summary>
    public static void Wait(WizardWindow window, bool isNew = false)
    {
        window.Zone = null;
        window.Waiting = true;
        window.New = isNew;
        window.Window = window.Window with { State = WindowState.Minimized };
    }

    /// <summary>Windows the wizard is holding back, across every screen.</summary>
    public static IReadOnlyList<WizardWindow> WaitingWindows(WizardPlan plan)
    {
        var list = new List<WizardWindow>();
        list.AddRange(plan.Windows.Where(w => w.Waiting));
        return list.AsReadOnly();
    }

    // WHAT TO GROW WHEN A WINDOW WILL NOT FIT

    /// <summary>
    /// A change that would let <paramref name="Window"/> live here after all : either growing this screen's
    /// grid in place, or choosing a shape that suits it.
    /// <para>
    /// <paramref name="Shape"/> is the name of the shape <paramref name="Grid"/> comes from, null when the
    /// screen's own grid was grown ; <paramref name="Grid"/> is null when nothing found makes the window fit.
    /// </para>
    /// </summary>
    public sealed record Suggestion(WizardWindow Window, (int Width, int Height) Need, ScreenGrid? Grid, string? Shape);

    /// <summary>
    /// What would let <paramref name="screen"/>'s first too-small window live there : this screen's grid grown,
    /// otherwise a shape that fits every window on it. When neither does, the suggestion carries no grid.
    /// Null when snap is off, the screen is locked, or nothing is too small.
    /// </summary>
    /// <param name="mine">
    /// Shapes derived from this monitor rather than from its preset. Offered for this monitor only.
    /// </param>
    public static Suggestion? Suggest(WizardPlan plan, WizardScreen screen, IReadOnlyList<ScreenGrid>? mine = null)
    {
        if (!screen.Snap || screen.Locked || screen.Grid is not { } grid) { return null; }

        var toSmall = plan.On(screen.Monitor.DeviceName)
            .Where(w => !w.Minimized && !w.Waiting)
            .Select(w => (w, need: ScreenWizard.TooSmall(plan, w)))
            .FirstOrDefault(t => t.need is not null);
        // A default tuple has a null w, which is how the check finds that no window is too small.
        if (toSmall.w is null) { return null; }

        var gap = ScreenWizard.ScaledGap(screen.Gap, screen.Monitor);
        var needs = new Dictionary<int, (int, int)>();
        // Needs are keyed by zone, so if two windows share a zone, the later window's minimum
        // wins.
        foreach (var w in plan.On(screen.Monitor.DeviceName)) { if (w.Zone is { } z && z < grid.Zones.Count && ScreenWizard.MinimumOn(plan, w, screen.Monitor) is { } n) needs[z] = n; }

        // 1. grow this screen's shape so every zone fits the window on it
        var grown = GridBuilder.FitMinimums(grid, screen.Monitor.WorkArea, gap, i => needs.TryGetValue(i, out var n) ? n : null);
        if (grown is not null && !ReferenceEquals(grown, grid)) return new Suggestion(toSmall.w!, toSmall.need!.Value, grown, null);

        // 2. the shapes on offer with a spot for every window, fewest spots first, tried on a copy of the plan
        var count = plan.On(screen.Monitor.DeviceName).Count(w => !w.Waiting && (w.Zone is not null || !w.Minimized));
        foreach (var shape in ShapeCatalog.Everything(mine ?? Array.Empty<ScreenGrid>()).Where(s => s.Grid.Zones.Count >= Math.Max(1, count)).OrderBy(s => s.Grid.Zones.Count))
        {
            // Each shape is tried on a fresh copy, so a failed trial never changes the real plan
            // or leaves effects on the next one.
            var (trial, trialScreen) = Trial(plan, screen);
            ApplyShape(trial, trialScreen, shape.Grid);
            // A shape is only offered when every window on this screen gets a spot in the trial.
            if (!trial.Windows.Any(w => w.Waiting))
            {
                var trialNeeds = new Dictionary<int, (int, int)>();
                foreach (var w in trial.Windows) { if (w.Zone is { } z && ScreenWizard.MinimumOn(trial, w, trialScreen.Monitor) is { } n) trialNeeds[z] = n; }
                var fitted = GridBuilder.FitMinimums(shape.Grid, trialScreen.Monitor.WorkArea, gap, i => trialNeeds.TryGetValue(i, out var n) ? n : null);
                if (fitted is not null) return new Suggestion(toSmall.w!, toSmall.need!.Value, fitted, shape.Name);
            }
        }

        return new Suggestion(toSmall.w!, toSmall.need!.Value, null, null);
    }

    /// <summary>
    /// The plan and the one screen an edit is worked out on — a copy of both, so that asking whether something
    /// fits cannot change the plan being edited.
    /// </summary>
    public static (WizardPlan Plan, WizardScreen Screen) Trial(WizardPlan plan, WizardScreen screen)
    {
        // The copy is built with false for what is presumably the locked flag. ApplyShape would
        // otherwise do nothing on a locked screen's trial.
        var copy = new WizardScreen(screen.Monitor, new ScreenSetup(screen.Monitor.DeviceName, screen.Grid, screen.Gap, false, screen.Snap)) { LastGrid = screen.LastGrid };
        var copies = plan.On(screen.Monitor.DeviceName).Select(w => new WizardWindow(w.Window, w.Handle) { Monitor = w.Monitor, Zone = w.Zone, FreeSpot = w.FreeSpot, Waiting = w.Waiting, New = w.New }).ToList();
        var other = new WizardPlan { Source = plan.Source, Screens = [copy], Windows = copies, OnScreen = false };
        foreach (var (name, size) in plan.MinimumSizes) other.MinimumSizes[name] = size;
        return (other, copy);
    }

    /// <summary>Carry out a <see cref="Suggestion"/>'s grid against its screen.</summary>
    public static bool ApplySuggestion(WizardPlan plan, WizardScreen screen, Suggestion suggestion)
    {
        if (suggestion.Grid is not { } grid) return false;
        if (screen.Locked) return false;
        // A grid grown in place keeps the screen's own name, and windows keep their zone numbers,
        // so no reassignment follows.
        if (suggestion.Shape is null) { screen.Grid = grid with { Name = screen.Grid?.Name }; screen.LastGrid = screen.Grid; return true; }   // grow in place : the grid keeps its name
        return ApplyShape(plan, screen, grid);
    }

    /// <summary>
    /// An undo snapshot. It holds each screen and window object by reference along with the values
    /// of their fields, so Restore writes the values back into the same objects.
    /// </summary>
    public sealed record PlanState(IReadOnlyList<(WizardScreen Screen, ScreenGrid? Grid, int Gap, bool Locked, bool Snap, ScreenGrid? LastGrid)> Screens,
        IReadOnlyList<(WizardWindow Window, WindowSnapshot Snapshot, nint Handle, string? Monitor, int? Zone, Rect? FreeSpot, bool Waiting, bool New)> Windows,
        IReadOnlyList<WindowSnapshot> Removed, bool? RelaunchMissingApps);

    public static PlanState Capture(WizardPlan plan) => new(
        plan.Screens.Select(s => (s, s.Grid, s.Gap, s.Locked, s.Snap, s.LastGrid)).ToList().AsReadOnly(),
        plan.Windows.Select(w => (w, w.Window, w.Handle, w.Monitor, w.Zone, w.FreeSpot, w.Waiting, w.New)).ToList().AsReadOnly(),
        plan.Removed.ToList().AsReadOnly(), plan.RelaunchMissingApps);

    public static void Restore(WizardPlan plan, PlanState state)
    {
        foreach (var (sc, grid, gap, locked, snap, last) in state.Screens) { sc.Grid = grid; sc.Gap = gap; sc.Locked = locked; sc.Snap = snap; sc.LastGrid = last; }
        // The window list is rebuilt from the snapshot, so windows added after the capture drop
        // out and removed ones come back in their old order.
        plan.Windows.Clear();
        foreach (var (w, window, handle, monitor, zone, free, waiting, isNew) in state.Windows)
        {
            w.Window = window; w.Handle = handle; w.Monitor = monitor; w.Zone = zone; w.FreeSpot = free; w.Waiting = waiting; w.New = isNew;
            plan.Windows.Add(w);
        }
        plan.Removed.Clear(); plan.Removed.AddRange(state.Removed);
        plan.RelaunchMissingApps = state.RelaunchMissingApps;
    }

    /// <summary>
    /// The rectangle a window covers where it sits : its own bounds when it is normal,
    /// the whole work area when it is maximised.
    /// </summary>
    private static Rect Visible(WindowSnapshot w, MonitorSnapshot monitor)
    {
        if (w.State == WindowState.Maximized) { return monitor.WorkArea; }
        // Shift the bounds by the offset of the work area within the monitor.
        var dx = monitor.WorkArea.Left - monitor.Bounds.Left;
        var dy = monitor.WorkArea.Top - monitor.Bounds.Top;
        return new Rect(w.NormalBounds.Left + dx, w.NormalBounds.Top + dy, w.NormalBounds.Right + dx, w.NormalBounds.Bottom + dy);
    }

    private static (double X, double Y) Center(Rect r) => ((r.Left + r.Right) / 2.0, (r.Top + r.Bottom) / 2.0);
    private static double Distance((double X, double Y) a, (double X, double Y) b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
}
