/*
 * Keeps sync data as plain files: under Root each PC key is a directory and each name a file
 * inside it, with content stored as given. Every operation runs synchronously inside Run, which
 * turns IO and access errors into a Folder SyncException and returns a completed task. Names pass
 * through Check before they become paths.
 */
namespace LayoutKeeper.Core.Sync;

/// <summary>
/// Storage in the sync folder the user pointed at: files under a "LayoutKeeper Sync" subfolder,
/// one directory per PC.
/// </summary>
public sealed class FolderSyncStore(string folder) : ISyncStore
{
    public const string SubfolderName = "LayoutKeeper Sync";

    public string Root { get; } = System.IO.Path.Combine(folder, SubfolderName);

    // Part of the id in the name so two PCs with the same name stay apart; the name is sanitised.
    public string PcKey(string pcId, string pcName)
    {
        var safe = new string(pcName.Select(c => System.IO.Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray())
            .Trim().TrimEnd('.');
        // For name "Desk:PC." and id "a1b2c3d4" this gives "Desk_PC (a1b2c3)". A name that
        // sanitises to nothing becomes "PC", and an id under six characters is used whole.
        return (safe.Length == 0 ? "PC" : safe) + " (" + pcId[..System.Math.Min(6, pcId.Length)] + ")";
    }

    public Task<IReadOnlyList<string>> ListPcsAsync(CancellationToken cancellationToken = default) => Run(() =>
    {
        // A missing user folder is an error, but a missing Root only means nothing has been
        // written yet, so the list is empty.
        if (!System.IO.Directory.Exists(folder)) throw FolderGone();
        if (!System.IO.Directory.Exists(Root)) return (IReadOnlyList<string>)[];
        return System.IO.Directory.GetDirectories(Root).Select(System.IO.Path.GetFileName).OfType<string>().ToList();
    });

    public Task<byte[]?> ReadAsync(string pc, string name, CancellationToken cancellationToken = default) =>
        Run(() => { var path = PathFor(pc, name); return System.IO.File.Exists(path) ? System.IO.File.ReadAllBytes(path) : null; });

    public Task WriteAsync(string pc, string name, byte[] content, CancellationToken cancellationToken = default) => Run(() =>
    {
        if (!System.IO.Directory.Exists(folder)) throw FolderGone();
        var path = PathFor(pc, name);
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        // Writing a temp file and moving it over the target replaces the file at path whole
        // instead of rewriting it in place.
        var temp = path + ".tmp";
        System.IO.File.WriteAllBytes(temp, content);
        System.IO.File.Move(temp, path, overwrite: true);
        return true;
    });

    public Task DeleteAsync(string pc, string name, CancellationToken cancellationToken = default) => Run(() =>
    {
        var path = PathFor(pc, name);
        // Deleting a file that isn't there is not an error.
        if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
        return true;
    });

    public Task DeletePcAsync(string pc, CancellationToken cancellationToken = default) => Run(() =>
    {
        // Only the PC key is checked; the recursive delete removes every file stored for that PC.
        var directory = System.IO.Path.Combine(Root, Check(pc));
        if (System.IO.Directory.Exists(directory)) System.IO.Directory.Delete(directory, recursive: true);
        return true;
    });

    private SyncException FolderGone() =>
        new(L.T("The sync folder isn't there: {0}", folder), SyncProblem.Folder);

    // Names this code writes are plain file names; anything else would let a name walk out of the
    // sync folder.
    private string PathFor(string pc, string name) => System.IO.Path.Combine(Root, Check(pc), Check(name));

    private static string Check(string name)
    {
        // Invalid file name characters include the directory separator, so with the "." and ".."
        // tests a name can only be one entry inside its parent.
        if (name.Length == 0 || name is "." or ".." || name.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0)
            throw new SyncException(L.T("Something in the sync folder isn't LayoutKeeper's."), SyncProblem.Folder);
        return name;
    }

    private static System.Threading.Tasks.Task<T> Run<T>(System.Func<T> work)
    {
        // The work runs on the caller's thread and never consults the cancellation token. A
        // SyncException thrown by FolderGone or Check isn't caught here, so it escapes as a thrown
        // exception rather than a faulted task.
        try { return System.Threading.Tasks.Task.FromResult(work()); }
        catch (System.Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException)
        {
            return System.Threading.Tasks.Task.FromException<T>(new SyncException(
                L.T("The sync folder can't be used: {0}", ex.Message), SyncProblem.Folder, ex));
        }
    }
}
