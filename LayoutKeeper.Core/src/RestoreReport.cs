namespace LayoutKeeper.Core;

/// <summary>The outcome of one window during a restore.</summary>
public enum RestoreOutcome
{
    /// <summary>The window was moved to its saved position.</summary>
    Restored,

    /// <summary>The window already sat at its saved position.</summary>
    AlreadyInPlace,

    /// <summary>The window is not running and was not relaunched.</summary>
    NotRunning,

    /// <summary>The window could not be moved (it is running as administrator).</summary>
    AccessDenied,

    /// <summary>Something else went wrong.</summary>
    Failed,
}

/// <summary>The report for a whole restore.</summary>
/// <param name="Monitors">The monitor mapping that was used.</param>
/// <param name="Windows">What happened to each saved window.</param>
public sealed record RestoreReport(IReadOnlyList<MonitorMapping> Monitors, IReadOnlyList<RestoreResult> Windows)
{
    /// <summary>Short summary like "9 moved, 3 already in place".</summary>
    public string Summarize()
    {
        var parts = new List<string>();
        // Zero counts add nothing, so the summary lists only outcomes that occurred, in this fixed
        // order.
        void Add(int count, Func<int, string> text) { if (count > 0) parts.Add(text(count)); }

        Add(Windows.Count(r => r.Outcome == RestoreOutcome.Restored && !r.Launched),
            n => L.T("{0} moved", n));
        // Launched windows are counted once here, whether moved or already in place, so the moved
        // and already-in-place counts below exclude them and no window is counted twice.
        Add(Windows.Count(r => r.Launched && r.Outcome is RestoreOutcome.Restored or RestoreOutcome.AlreadyInPlace),
            n => L.T("{0} from relaunched apps", n));
        Add(Windows.Count(r => r.Outcome == RestoreOutcome.AlreadyInPlace && !r.Launched),
            n => L.T("{0} already in place", n));
        // Not-running windows appear in the summary but do not count toward HasProblems.
        Add(Windows.Count(r => r.Outcome == RestoreOutcome.NotRunning), n => L.T("{0} not running", n));
        Add(Windows.Count(r => r.Outcome == RestoreOutcome.AccessDenied),
            n => L.T("{0} can't be moved (admin apps)", n));
        Add(Windows.Count(r => r.Outcome == RestoreOutcome.Failed), n => L.T("{0} failed", n));

        // With 9 restored and 3 already in place this gives "9 moved, 3 already in place."; an
        // empty report gives the fixed sentence instead.
        var summary = parts.Count == 0 ? L.T("No windows to restore.") : string.Join(", ", parts) + ".";

        // Each fallback mapping is one saved monitor that is not connected, counted even when no
        // window used it.
        var fallbacks = Monitors.Count(m => m.IsFallback);
        if (fallbacks > 0)
            summary += " " + L.T("{0} saved monitor(s) not connected; their windows went to the primary monitor.", fallbacks);

        return summary;
    }

    /// <summary>True if at least one window could not be restored and needs attention.</summary>
    public bool HasProblems => Windows.Any(r => r.Outcome is RestoreOutcome.Failed
        or RestoreOutcome.AccessDenied);
}
