namespace LayoutKeeper.Core.Sync;

/// <summary>One PC of a share: its storage key and manifest.</summary>
public sealed record SyncPc(string Key, SyncManifest Manifest);
