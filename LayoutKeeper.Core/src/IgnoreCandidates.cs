/*
 * Builds the ignore candidates by grouping open windows and every layout's windows under one entry
 * each, ignoring case. A row is open now if any open window fed it, and it lists each layout name
 * once. Ignored entries that no row covers are then appended as empty rows.
 */
namespace LayoutKeeper.Core;

public static class IgnoreCandidates
{
    public static IReadOnlyList<IgnoreCandidate> Build(
        IReadOnlyList<WindowSnapshot> open,
        IReadOnlyList<Layout> layouts,
        IReadOnlyList<string> ignored)
    {
        var rows = new Dictionary<string, (List<WindowSnapshot> Windows, bool OpenNow, List<string> Layouts)>(
            StringComparer.OrdinalIgnoreCase);

        foreach (var window in open)
            Add(window, isOpen: true, layout: null);
        foreach (var layout in layouts)
            foreach (var window in layout.Windows)
                Add(window, isOpen: false, layout.Name);

        var result = rows.Select(r => new IgnoreCandidate(
            r.Key,
            r.Value.Windows,
            r.Value.OpenNow,
            r.Value.Layouts)).ToList();

        // Keeps ignored entries listed even when no window or layout still has them.
        foreach (var entry in ignored)
            if (!result.Any(r => r.MatchingEntries([entry]).Count > 0))
                result.Add(new IgnoreCandidate(entry, [], OpenNow: false, []));

        return result;

        void Add(WindowSnapshot w, bool isOpen, string? layout)
        {
            var key = EntryFor(w);
            // Windows with no app id and no process path, the frame host, and this app itself
            // never get a row.
            if (key is null || IsFrameHost(key) || key.Equals("LayoutKeeper.exe", StringComparison.OrdinalIgnoreCase)) return;

            if (!rows.TryGetValue(key, out var row))
                rows[key] = row = ([], false, []);
            row.Windows.Add(w);
            if (layout is not null && !row.Layouts.Contains(layout)) row.Layouts.Add(layout);
            // The tuple is a copy, so OpenNow must be written back; the lists are shared and were
            // already updated in place.
            rows[key] = row with { OpenNow = row.OpenNow || isOpen };
        }
    }

    /// <summary>
    /// Uses the AppUserModelId when present, else the executable's file name.
    /// </summary>
    public static string? EntryFor(WindowSnapshot w)
        => string.IsNullOrEmpty(w.AppUserModelId)
            ? (w.ProcessPath.Length > 0 ? Path.GetFileName(w.ProcessPath) : null)
            : w.AppUserModelId;

    private static bool IsFrameHost(string entry)
        => entry.Equals("ApplicationFrameHost.exe", StringComparison.OrdinalIgnoreCase);
}
