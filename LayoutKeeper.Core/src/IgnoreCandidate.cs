/*
 * A candidate for the ignore list: an app entry, the windows seen for it, whether it is open now,
 * and the layouts holding it.
 */
namespace LayoutKeeper.Core;

public sealed record IgnoreCandidate(
    string Entry,
    IReadOnlyList<WindowSnapshot> Windows,
    bool OpenNow,
    IReadOnlyList<string> Layouts)
{
    /// <summary>
    /// An ignored entry covers this row when it equals Entry ignoring case, or when
    /// AppSettings.Matches accepts it for any of the row's windows.
    /// </summary>
    public IReadOnlyList<string> MatchingEntries(IEnumerable<string> ignored)
        => ignored.Where(entry =>
            string.Equals(entry, Entry, StringComparison.OrdinalIgnoreCase) ||
            Windows.Any(w => AppSettings.Matches(entry, w))).ToList();

    public string Status => (OpenNow, Layouts.Count) switch
    {
        (false, 0) => L.T("Not open"),
        (false, 1) => L.T("In {0}", Layouts[0]),
        (false, _) => L.T("In {0} layouts", Layouts.Count),
        (true, 0) => L.T("Open now"),
        (true, 1) => L.T("Open now, in {0}", Layouts[0]),
        (true, _) => L.T("Open now, in {0} layouts", Layouts.Count),
    };
}
