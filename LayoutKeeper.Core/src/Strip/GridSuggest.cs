namespace LayoutKeeper.Core.Strip;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>Grid layout suggestions for a group's screens. Pure.</summary>
public static class GridSuggest
{
    /// <summary>Classifies one token for a grid: what its box is doing right now. Pure.</summary>
    public static BoxMembership Membership(bool minimized, bool visible, bool maximized,
                                           bool wasMaximized, Rect placed, Rect? frame)
        => minimized || !visible || maximized
               ? BoxMembership.Away
               : (StripBoxes.StillHeld(placed, frame)       ? BoxMembership.Held
                  : !wasMaximized                           ? BoxMembership.Out
                  : BoxMembership.PutBack);


    /// <summary>The layouts suggested first for each window count (counts above nine count
    /// as nine), with fewer choices on a portrait area. Pure.</summary>
    static IReadOnlyList<GridShape> Preferred(int windows, bool portrait) => Math.Min(windows, 9) switch
    {
        2 => portrait ? new List<GridShape> { GridShape.Halves }
                      : (IReadOnlyList<GridShape>)new[] { GridShape.Halves, GridShape.TwoRows },
        3 => portrait ? (IReadOnlyList<GridShape>)new[] { GridShape.Thirds, GridShape.BigPlusTwo }
                      : new[] { GridShape.Thirds, GridShape.BigPlusTwo, GridShape.WideMiddle },
        4 => new[] { GridShape.Four, GridShape.FourColumns, GridShape.BigPlusThree },
        5 => new[] { GridShape.TwoPlusThree, GridShape.BigMiddleSplitSides },
        6 => new[] { GridShape.Six, GridShape.EightBoxes },
        7 or 8 => new[] { GridShape.EightBoxes, GridShape.NineBoxes },
        9 => new List<GridShape> { GridShape.NineBoxes },
        _ => Array.Empty<GridShape>()
    };

    /// <summary>Grid layouts worth suggesting at a group's screen count: the preferred ones
    /// first, then every other layout by box count (no row layouts on a portrait area),
    /// keeping those with at least as many boxes as windows whose boxes take the windows'
    /// minimum sizes in the area. Pure.</summary>
    public static IReadOnlyList<GridShape> For(int windows, Rect area,
                                               IReadOnlyList<ValueTuple<int, int>?> minimums,
                                               int most = 2)
    {
        // Fewer than two windows, or an empty area, gives nothing to lay out.
        if (windows < 2 || area.Width <= 0 || area.Height <= 0)
            return Array.Empty<GridShape>();
        var portrait = StripGrid.IsPortrait(area);
        // Counts above nine are treated as nine, so any layout with at least nine boxes can
        // qualify.
        var target = Math.Min(windows, 9);
        // Row layouts are dropped on a portrait area, and the remaining layouts are ordered by box
        // count so the smallest fitting grids come first.
        var natural = StripGrid.AllShapes
                               .Where(s => s != GridShape.Arbitrary
                                           && !(portrait && (s == GridShape.TwoRows || s == GridShape.ThreeRows)))
                               .OrderBy(s => GridTracks.For(s).Count);
        // Preferred layouts lead, and Distinct drops their repeats from the natural list. A layout
        // is kept only if its boxes can take the first windows' minimums, one per box.
        return Preferred(target, portrait).Concat(natural)
                            .Distinct().Where(s => GridTracks.For(s) is var t && t.Count >= target
                                                   && t.Fitted(area, minimums.Take(t.Count).ToList()) is not null)
                            .Take(most).ToList();
    }

    /// <summary>The suggestions with the one a grid is using now kept at the front and flagged
    /// as current, so reopening the picker on a grid offers it again even once there are
    /// more layouts than fit. Empty when the screens have nowhere to go.</summary>
    public static IReadOnlyList<(GridShape Shape, bool Current)> ForScreen(int windows, GridShape? current,
                                              Rect area, IReadOnlyList<ValueTuple<int, int>?> minimums,
                                              int most = 2)
    {
        // When nothing fits, the result is empty, even if a current layout was given.
        var offered = For(windows, area, minimums, most).ToList();
        if (offered.Count == 0) return Array.Empty<ValueTuple<GridShape, bool>>();
        // The current layout is pulled to the front only when it still fits at a wider limit of
        // twenty. The list is then kept at most long.
        if (current is { } now && !offered.Contains(now)
            && For(windows, area, minimums, 20).Contains(now))
            offered = new List<GridShape> { now }.Concat(offered.Take(most - 1)).ToList();
        // Only the current layout is flagged. Every other entry is flagged false.
        return offered.Select(s => (s, s == current)).ToList();
    }

    /// <summary>The windows a screen's group will actually reflow: group members, then the
    /// strip's windows, that are listed right now, without repeats. Pure.</summary>
    public static IReadOnlyList<T> RealWindows<T>(IEnumerable<T> onStrip, IEnumerable<T> members,
                                                  ISet<T> listedNow)
        => members.Where(listedNow.Contains).Concat(onStrip.Where(listedNow.Contains))
                  .Distinct().ToList();
}
