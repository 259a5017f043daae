namespace LayoutKeeper.Core;

/// <summary>Applying a layout when an app opens up, judged from the app's windows.</summary>
public static class AppTriggers
{
    /// <summary>The layout a window opening asks for, when some rule matches it and a layout carries its name.</summary>
    public static string? LayoutFor(
        IReadOnlyDictionary<string, string> triggers,
        WindowSnapshot opened,
        IEnumerable<string> layoutNames)
    {
        var names = layoutNames.ToList();

        // Rules are tried in the dictionary's order; the first matching rule whose layout still
        // exists wins, and a match naming a missing layout falls through to later rules.
        foreach (var trigger in triggers)
        {
            if (!AppSettings.Matches(trigger.Key, opened)) continue;

            var name = names.FirstOrDefault(n => string.Equals(n, trigger.Value, StringComparison.OrdinalIgnoreCase));
            if (name is not null) return name;
        }

        return null;
    }

    /// <summary>Whether the opened window is the first one of its app.</summary>
    public static bool JustStarted(IReadOnlyList<OpenWindow> open, OpenWindow opened) =>
        !open.Any(o => o.Handle != opened.Handle && WindowMatcher.SameApp(o.Snapshot, opened.Snapshot));

    /// <summary>
    /// Renaming can leave two keys that differ only by case; Build keeps the first.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Renamed(
        IReadOnlyDictionary<string, string> triggers, string oldName, string newName) =>
        Build(triggers.Select(t => (t.Key, string.Equals(t.Value, oldName, StringComparison.OrdinalIgnoreCase) ? newName : t.Value)));

    /// <summary>
    /// Drops every rule pointing at the layout, compared without case.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Without(
        IReadOnlyDictionary<string, string> triggers, string layout) =>
        Build(triggers.Where(t => !string.Equals(t.Value, layout, StringComparison.OrdinalIgnoreCase))
                      .Select(t => (t.Key, t.Value)));

    private static Dictionary<string, string> Build(IEnumerable<(string Key, string Layout)> entries)
    {
        // Keys compare without case, matching how layout names are compared.
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (key, layout) in entries)
            if (!result.ContainsKey(key)) result.Add(key, layout);

        return result;
    }
}
