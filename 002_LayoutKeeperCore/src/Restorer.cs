namespace LayoutKeeper.Core;

/// <summary>
/// Restored, Launched, Skipped and Failed are the outcomes a restore can record for one saved
/// window.
/// </summary>
public enum RestoreOutcome { Restored, Launched, Skipped, Failed }

/// <summary>What happened to one saved window during a restore.</summary>
public sealed record RestoreResult(
    WindowSnapshot Saved,
    RestoreOutcome Outcome,
    string? Detail = null,
    bool Launched = false);
