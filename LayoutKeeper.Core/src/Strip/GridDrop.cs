namespace LayoutKeeper.Core.Strip;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>Whether a grid drop fits: the fitted tracks when it does, otherwise the window
/// that no longer fits, its minimum size and layouts to try instead.</summary>
public sealed record GridDropFit(bool Fits, GridTracks? Tracks, string? App,
                                 ValueTuple<int, int>? Needs, IReadOnlyList<GridShape> Suggestions);

/// <summary>Where a grid drop lands and whether its boxes still fit their minimums there. Pure.</summary>
public static class GridDrop
{
    /// <summary>Where a release over a grid box lands. A strip comes first, above any box.
    /// Then the box under the cursor point: its own box puts the window back where it
    /// started; another fills a hole (Move) or trades (Swap); no box at all leaves it free.</summary>
    public static ValueTuple<GridDropKind, int> Decide(int x, int y, int fromBox, IReadOnlyList<Rect> boxes,
                                                       IReadOnlyCollection<int> filled,
                                                       IReadOnlyList<Rect> strips)
        => strips.Any(s => x >= s.Left && x < s.Right && y >= s.Top && y < s.Bottom)
               ? new(GridDropKind.ToStrip, -1)
               : StripGrid.BoxAt(boxes, x, y) is not { } to
                   ? new(GridDropKind.Leave, -1)
                   : to != fromBox
                       ? (filled.Contains(to) ? new(GridDropKind.Swap, to) : new(GridDropKind.Move, to))
                       : new(GridDropKind.Back, to);

    /// <summary>Whether the boxes' minimum sizes still fit once the two boxes trade windows.
    /// A layout that didn't fit before the trade either is not blamed on it; otherwise the
    /// result names the window that no longer fits, its minimum and layouts to try.</summary>
    public static GridDropFit Check(GridTracks tracks, Rect area,
                                    IReadOnlyList<ValueTuple<int, int>?> minimums,
                                    IReadOnlyList<string> apps, int fromBox, int toBox)
    {
        // A trade needs two distinct boxes inside the grid. Anything else is reported as fitting,
        // with no tracks, so the caller has nothing to refit.
        var n = tracks.Count;
        if (fromBox < 0 || fromBox >= n || toBox < 0 || toBox >= n || fromBox == toBox)
            return new(true, null, null, null, Array.Empty<GridShape>());

        // The minimums and names are padded or cut to exactly one entry per box, and a missing
        // entry becomes null. This lets the swap below index any valid box even when the lists are
        // shorter than the grid.
        var mins = Enumerable.Range(0, n)
                             .Select(b => (ValueTuple<int, int>?)(b < 0 || b >= minimums.Count ? null : minimums[b])).ToList();
        var names = Enumerable.Range(0, n).Select(b => b < 0 || b >= apps.Count ? null : apps[b]).ToList();
        // The two boxes trade what they are and what the minimum says is theirs.
        (mins[fromBox], mins[toBox]) = (mins[toBox], mins[fromBox]);
        (names[fromBox], names[toBox]) = (names[toBox], names[fromBox]);
        // This fits the grid with the traded minimums. Success returns the fitted tracks for the
        // caller to apply.
        if (tracks.Fitted(area, mins) is { } fit)
            return new(true, fit, null, null, Array.Empty<GridShape>());

        // This refits with the untraded minimums. If the grid was already failing before the
        // trade, the failure is not blamed on the drop, and the result still reports a fit with no
        // tracks.
        var off = tracks.Fitted(area, Enumerable.Range(0, n).Select(b => (ValueTuple<int, int>?)(b < 0 || b >= minimums.Count ? null : minimums[b])).ToList());
        if (off is null)
            return new(true, null, null, null, Array.Empty<GridShape>());
        // These are the boxes the tight fit marks as under pressure. With no tight result, the
        // list is empty, and both traded boxes rank equally.
        var tight = tracks.Tight(area, mins)?.Boxes ?? Array.Empty<int>();
        // The target box is tried before the source, and a box in the tight set moves ahead. Boxes
        // beyond the supplied minimums are skipped, and -1 means neither box can be named.
        var namedBox = new[] { toBox, fromBox }.Where(b => b >= 0 && b < minimums.Count)
                                           .OrderBy(b => tight.Contains(b) ? 0 : 1).FirstOrDefault(-1);
        // The suggestions leave out the named window's minimum, so they describe layouts for the
        // rest of the windows.
        return new(false, null, namedBox >= 0 ? names[namedBox] : null,
                   namedBox >= 0 ? mins[namedBox] : null,
                   GridFit.Suggestions(tracks.Shape, area,
                                       Enumerable.Range(0, n).Where(b => b != namedBox).Select(b => mins[b]).ToList()));
    }

    /// <summary>True when the drop moved this window without resizing it: its size stays
    /// within a few pixels while its position changed.</summary>
    public static bool WasMoved(Rect before, Rect after)
        => Math.Abs(before.Width - after.Width) <= 8 && Math.Abs(before.Height - after.Height) <= 8
           && (before.Left, before.Top) != (after.Left, after.Top);
}
