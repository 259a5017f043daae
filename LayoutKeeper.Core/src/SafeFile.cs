namespace LayoutKeeper.Core;

/// <summary>
/// Writes and reads user files so that a failure or a competing writer is survived
/// rather than half-applied. The destination is never truncated in place: text is
/// written to a sibling temporary file and moved over the target as the last step, so
/// an interruption leaves the previous file intact.
///
/// A locked target is retried briefly.
/// </summary>
internal static class SafeFile
{
    private const int Tries = 10;

    public static void WriteAllText(string path, string text)
    {
        // The random 8-character suffix keeps concurrent writers from sharing one temporary file.
        // The file sits beside the target so the final move stays on the same volume.
        string temp = path + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp";
        try
        {
            File.WriteAllText(temp, text);
            // File.Replace needs an existing target, so a first save moves the file instead. A
            // retry repeats only this step, not the write.
            Retry(() =>
            {
                if (File.Exists(path))
                    File.Replace(temp, path, null);
                else
                    File.Move(temp, path);
            });
        }
        finally
        {
            // The file is gone once it was moved, so this is a no-op after success and
            // removes the sibling only when the write never replaced the target.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    public static string ReadAllText(string path)
    {
        string? result = null;
        Retry(() =>
        {
            // The share flags let other writers and deleters keep working while this read is open.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            using var reader = new StreamReader(stream);
            result = reader.ReadToEnd();
        });
        // result is always set when Retry returns, because every failure that is not retried
        // propagates.
        return result!;
    }

    internal static void Retry(Action action)
    {
        // Sleeps run 20, 40, … 180 ms, about 0.9 s over nine waits. The tenth failure, or any
        // other exception, reaches the caller.
        for (int attempt = 1; ; attempt++)
        {
            try { action(); return; }
            catch (IOException ex) when (attempt < Tries && IsInUse(ex))
            {
                Thread.Sleep(20 * attempt);
            }
            catch (UnauthorizedAccessException) when (attempt < Tries)
            {
                // Read-only layouts and restricted folders: the caller decides.
                Thread.Sleep(20 * attempt);
            }
        }
    }

    // SHARING_VIOLATION, LOCK_VIOLATION, and the failures of a file replace:
    // transient, retrying is right.
    private static bool IsInUse(IOException ex) => (ex.HResult & 0xFFFF) is 32 or 33 or 1175 or 1176 or 1177;
}
