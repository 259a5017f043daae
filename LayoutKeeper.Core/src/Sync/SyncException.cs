namespace LayoutKeeper.Core.Sync;

/// <summary>A sync/backend failure carrying a UI-mappable <see cref="SyncProblem"/>.</summary>
public sealed class SyncException(string message, SyncProblem problem = SyncProblem.Other,
                                  Exception? inner = null) : Exception(message, inner)
{
    /// <summary>Machine-readable cause.</summary>
    public SyncProblem Problem { get; } = problem;
}
