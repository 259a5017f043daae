namespace LayoutKeeper.Core;

/// <summary>Plans a drop of one window among the windows already on a screen.</summary>
public static class TidyDrop
{
    /// <summary>
    /// The dragged window stands where it is dropped, centred on (<paramref name="x"/>,
    /// <paramref name="y"/>); of the shapes that hold every window, the first that gives it the
    /// spot under the pointer wins, else the first that holds them at all.
    /// </summary>
    public static TidyDropPlan Plan(Rect workArea, IReadOnlyList<TidyWindow> others, TidyWindow dragged, int x, int y, int dpi = 96)
    {
        var v = dragged.Visible;
        var left = x - v.Width / 2;
        var top = y - v.Height / 2;
        var at = dragged with { Visible = new Rect(left, top, left + v.Width, top + v.Height) };
        var options = TidyPlanner.Options(workArea, [.. others, at], dpi).Where(o => o.Possible).ToList();
        var best = options.FirstOrDefault(o => o.Spots.TryGetValue(dragged.Id, out var r)
                       && r.Left <= x && x < r.Right && r.Top <= y && y < r.Bottom)
                   ?? options.FirstOrDefault();
        return new TidyDropPlan(best, best?.Spots[dragged.Id]);
    }
}
