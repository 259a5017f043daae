/*
 * Carries the Sent and Removed counts and a ManifestWritten flag.
 */
namespace LayoutKeeper.Core.Sync;

public sealed record SyncPublishResult(int Sent, int Removed, bool ManifestWritten);
