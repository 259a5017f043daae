using System.IO;
using System.Text;

namespace LayoutKeeper.Core;

/// <summary>
/// Notepad tab files saved to disk. Notepad keeps its tabs in
/// %LOCALAPPDATA%\Packages\Microsoft.WindowsNotepad_8wekyb3d8bbwe\LocalState\TabState,
/// a <c>&lt;guid&gt;.bin</c> per tab: NP magic, a version number, a "tab opened from file"
/// flag byte, a path length, the UTF-16LE path.
/// </summary>
public static class NotepadTabs
{
    private const string PackageFamily = "Microsoft.WindowsNotepad_8wekyb3d8bbwe";

    /// <summary>Window belongs to the packaged Notepad, judged by the family prefix of its AUMID.</summary>
    public static bool IsNotepad(WindowSnapshot window) =>
        window.AppUserModelId?.StartsWith(PackageFamily + "!", StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>Paths of the files open in saved Notepad tabs, newest tab file first.</summary>
    public static IReadOnlyList<string> SavedFiles()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Packages", PackageFamily, "LocalState", "TabState");
        if (!Directory.Exists(dir)) return Array.Empty<string>();

        var files = new List<string>();
        // Newest first, so the returned paths follow the order of the last writes to the tab
        // files.
        foreach (var bin in new DirectoryInfo(dir).GetFiles("*.bin").OrderByDescending(f => f.LastWriteTimeUtc))
        {
            // Sibling files such as "<guid>.0.bin" carry extra per-tab data; only the
            // plain "<guid>.bin" is the tab itself.
            if (Path.GetFileNameWithoutExtension(bin.Name).IndexOf('.') >= 0) continue;
            try
            {
                // The path sits at the head of the file; only the first 4 KiB are read.
                using var stream = new FileStream(bin.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                // Files shorter than 4 KiB are read whole. A longer path is cut off by this limit
                // and then rejected by the length check.
                var head = new byte[Math.Min(stream.Length, 4096)];
                // Stream.Read may return fewer bytes than asked for, so it loops until the buffer
                // is full.
                for (var read = 0; read < head.Length;)
                {
                    var n = stream.Read(head, read, head.Length - read);
                    // The file shrank while it was being read; the unread tail stays zero and the
                    // parser decides.
                    if (n == 0) break;
                    read += n;
                }
                if (SavedFileIn(head) is { } file) files.Add(file);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        return files;
    }

    /// <summary>Path of a saved .bin tab (null for unsaved tabs, foreign files, anything corrupt).</summary>
    public static string? SavedFileIn(ReadOnlySpan<byte> tab)
    {
        // 'NP', then a version number (varint), then the flag byte, then the path length
        // (varint) followed by the UTF-16LE path.
        if (tab.Length < 2 + 3 || tab[0] != (byte)'N' || tab[1] != (byte)'P') return null;
        var at = 2;
        if (ReadNumber(tab, ref at) is null || at >= tab.Length) return null;
        // Only a flag of exactly 1 is accepted; any other value returns null.
        if (tab[at++] != 1) return null;   // tab not opened from a file

        // The length counts UTF-16 units and is capped at 32767. Example: with at = 5 and length =
        // 10, the buffer needs at least 25 bytes.
        if (ReadNumber(tab, ref at) is not { } length || length is 0 or > 32767
            || (ulong)(at + (long)length * 2) > (ulong)tab.Length) return null;

        var path = Encoding.Unicode.GetString(tab.Slice(at, (int)length * 2).ToArray());

        // Must be an absolute path free of characters Windows paths cannot have.
        if (!Path.IsPathFullyQualified(path) || path.IndexOfAny(Path.GetInvalidPathChars()) >= 0) return null;

        return path;
    }

    /// <summary>Reads an unsigned LEB128 varint at <paramref name="at"/>; null when it runs past the end.</summary>
    private static ulong? ReadNumber(ReadOnlySpan<byte> bytes, ref int at)
    {
        ulong value = 0;
        // Stops after ten bytes (shift 63). A number with no end byte, or one that runs off the
        // buffer, gives null.
        for (var shift = 0; shift < 64 && at < bytes.Length; shift += 7)
        {
            var b = bytes[at++];
            value |= (ulong)(b & 0x7F) << shift;
            if ((b & 0x80) == 0) return value;
        }
        return null;
    }
}
