/*
 * Declares a store of named byte files grouped per PC, with listing, per-file read, write and
 * delete, and removal of a whole PC, plus the sync modes and problem kinds.
 */
namespace LayoutKeeper.Core.Sync;

public interface ISyncStore
{
    /// <summary>
    /// Synchronous, unlike the other members; builds a key string from a PC id and name.
    /// </summary>
    string PcKey(string pcId, string pcName);
    Task<IReadOnlyList<string>> ListPcsAsync(CancellationToken cancellationToken = default);
    Task<byte[]> ReadAsync(string pc, string name, CancellationToken cancellationToken = default);
    Task WriteAsync(string pc, string name, byte[] content, CancellationToken cancellationToken = default);
    Task DeleteAsync(string pc, string name, CancellationToken cancellationToken = default);
    Task DeletePcAsync(string pc, CancellationToken cancellationToken = default);
}

public enum SyncMode
{
    Off,
    Cloud,
    Folder,
}

public enum SyncProblem
{
    Other,
    Offline,
    License,
    Full,
    Busy,
    Folder,
}
