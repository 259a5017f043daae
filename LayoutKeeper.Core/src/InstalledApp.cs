namespace LayoutKeeper.Core;

public sealed record InstalledAppEntry(string Name, string Id, string Target, string? Arguments = null);

public sealed record InstalledApp(string Name, string Entry, string IconSource)
{
    // Some ignored entry covers this row: the installed Entry itself, or
    // just its exe name when the entry holds a full path.
    public bool IsIgnored(IEnumerable<string> ignored)
        => ignored.Any(entry => string.Equals(entry, Entry, StringComparison.OrdinalIgnoreCase)
            || (entry.Contains('\\') && string.Equals(Path.GetFileName(entry), Entry, StringComparison.OrdinalIgnoreCase)));

    /// <summary>Whether this is the app of a row of Settings' app lists.</summary>
    public bool Matches(IgnoreCandidate row) => IsIgnored([row.Entry]) || row.MatchingEntries([Entry]).Count > 0;
}
