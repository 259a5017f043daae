namespace LayoutKeeper.Core;

/// <summary>What happened to one saved window during a restore.</summary>
/// <param name="Saved">The saved window this result is about.</param>
/// <param name="Outcome">What happened.</param>
/// <param name="Detail">Extra detail (for failures: the error code).</param>
/// <param name="Launched">Whether the app had to be started for this window.</param>
public sealed record RestoreResult(
    WindowSnapshot Saved,
    RestoreOutcome Outcome,
    string? Detail = null,
    bool Launched = false);
