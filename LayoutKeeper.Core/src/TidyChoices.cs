namespace LayoutKeeper.Core;

/// <summary>The arrangements a screen's windows can take: the shown windows alone, then with its
/// minimized ones brought back too.</summary>
public static class TidyChoices
{
    /// <summary>
    /// Every shape for the <paramref name="shown"/> windows, then, while the total stays within
    /// <see cref="TidyPlanner.MaxWindows"/>, every shape for them and the
    /// <paramref name="minimized"/> ones. Window ids are kept, so a spot names its window.
    /// </summary>
    public static IReadOnlyList<TidyChoice> For(Rect workArea, IReadOnlyList<TidyWindow> shown,
        IReadOnlyList<TidyWindow> minimized, int dpi = 96)
    {
        var choices = TidyPlanner.Options(workArea, shown, dpi).Select(o => new TidyChoice(o, false)).ToList();
        if (minimized.Count > 0 && shown.Count + minimized.Count <= TidyPlanner.MaxWindows)
            choices.AddRange(TidyPlanner.Options(workArea, [.. shown, .. minimized], dpi).Select(o => new TidyChoice(o, true)));
        return choices;
    }
}
