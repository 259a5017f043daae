using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LayoutKeeper.Core;

/// <summary>Saved layouts live as JSON files in a "layouts" folder under the app's data directory.</summary>
public sealed class LayoutStore
{
    internal static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    // Keeps the file name well inside the path limit, leaving room for the folder and suffixes.
    private const int LongestFileName = 120;

    public static string DefaultDirectory { get; } =
        Path.Combine(AppPaths.DataDirectory, "layouts");

    public LayoutStore(string? layoutsDirectory = null) =>
        LayoutsDirectory = layoutsDirectory ?? DefaultDirectory;

    public string LayoutsDirectory { get; }

    public string Save(Layout layout)
    {
        Directory.CreateDirectory(LayoutsDirectory);
        // PathFor may return an older spelling's file when only that exists, so saving keeps
        // updating the file already on disk instead of creating a second one.
        var path = PathFor(layout.Name);
        SafeFile.WriteAllText(path, JsonSerializer.Serialize(layout, JsonOptions));
        return path;
    }

    public Layout? Load(string name)
    {
        var path = PathFor(name);
        return File.Exists(path) ? Read(path) : null;
    }

    public bool Exists(string name) => File.Exists(PathFor(name));

    public IReadOnlyList<Layout> LoadAll()
    {
        if (!Directory.Exists(LayoutsDirectory)) return Array.Empty<Layout>();
        return Directory.EnumerateFiles(LayoutsDirectory, "*.json")
            .Select(Read)
            .OfType<Layout>()
            .OrderBy(l => l.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    public bool Delete(string name)
    {
        var path = PathFor(name);
        if (!File.Exists(path)) return false;
        File.Delete(path);
        DeleteIfThere(ScreenshotPath(name));
        DeleteBackup(name);
        return true;
    }

    /// <summary>
    /// Where this layout's desktop screenshot lives: a plain .jpg kept next to the layouts
    /// rather than inside the .json.
    /// </summary>
    public string ScreenshotPath(string name) =>
        Path.Combine(LayoutsDirectory, "screenshots", ToFileName(name) + ".jpg");

    /// <summary>
    /// Remove every saved screenshot, including the copies kept alongside backups.
    /// </summary>
    public void DeleteAllScreenshots()
    {
        foreach (var dir in new[] { Path.Combine(LayoutsDirectory, "screenshots"), Path.Combine(LayoutsDirectory, "backups") })
        {
            if (!Directory.Exists(dir)) continue;
            foreach (var file in Directory.EnumerateFiles(dir, "*.jpg")) File.Delete(file);
        }
    }

    // ---- backups ----

    public bool HasBackup(string name) => File.Exists(BackupPath(name));

    /// <summary>Keep a copy of <paramref name="layout"/>, with its screenshot, to revert to.</summary>
    public void SaveBackup(Layout layout)
    {
        var path = BackupPath(layout.Name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        SafeFile.WriteAllText(path, JsonSerializer.Serialize(layout, JsonOptions));

        var shot = ScreenshotPath(layout.Name);
        if (File.Exists(shot))
            File.Copy(shot, Path.ChangeExtension(path, ".jpg"), overwrite: true);
        else
            DeleteIfThere(Path.ChangeExtension(path, ".jpg"));
    }

    /// <summary>Put the backup back into place as the saved layout. Returns it, or null when there's no backup.</summary>
    public Layout? RestoreBackup(string name)
    {
        var path = BackupPath(name);
        var backup = File.Exists(path) ? Read(path) : null;
        if (backup is null) return null;

        // The backup keeps whatever name it was saved under; forcing the requested name keeps the
        // restored layout under the file and screenshot it is looked up by.
        var restored = backup with { Name = name };
        // The layout is written before the screenshot is moved, so if the move fails the saved
        // layout is already restored.
        Save(restored);

        var shot = ScreenshotPath(name);
        var kept = Path.ChangeExtension(path, ".jpg");
        // With no screenshot in the backup, the current one is removed so the restored layout
        // doesn't show a picture from after the backup.
        if (File.Exists(kept))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(shot)!);
            File.Move(kept, shot, overwrite: true);
        }
        else
            DeleteIfThere(shot);

        // The backup is consumed by restoring; HasBackup is false afterwards.
        File.Delete(path);
        return restored;
    }

    public void DeleteBackup(string name)
    {
        var path = BackupPath(name);
        DeleteIfThere(path);
        DeleteIfThere(Path.ChangeExtension(path, ".jpg"));
    }

    private string BackupPath(string name) =>
        Path.Combine(LayoutsDirectory, "backups", ToFileName(name) + ".json");

    private static void DeleteIfThere(string path) { if (File.Exists(path)) File.Delete(path); }

    private static void MoveIfThere(string from, string to)
    {
        if (File.Exists(from)) File.Move(from, to, overwrite: true);
    }

    /// <summary>
    /// Rename without orphaning the screenshot: a layout card shows the picture whose name matches
    /// it, so leaving it behind would make the renamed layout show nothing.
    /// </summary>
    public Layout Rename(string oldName, string newName)
    {
        // Names are trimmed here, so " Work " and "Work" rename to the same file.
        var layout = (Load(oldName)
                      ?? throw new FileNotFoundException(L.T("No saved layout named \"{0}\".", oldName)))
                      with { Name = newName.Trim() };

        // On a case-insensitive file system a different spelling may still be the same file.
        var sameFile = string.Equals(PathFor(oldName), PathFor(layout.Name), StringComparison.OrdinalIgnoreCase);
        // Renaming onto a different existing layout is refused rather than overwriting it.
        if (!sameFile && Exists(layout.Name))
            throw new IOException(L.T("A layout named \"{0}\" already exists.", layout.Name));

        // The new file is written before anything of the old one is moved or deleted, so a failure
        // partway leaves the layout under at least one name.
        Save(layout);
        if (!sameFile)
        {
            MoveIfThere(ScreenshotPath(oldName), ScreenshotPath(layout.Name));
            MoveIfThere(BackupPath(oldName), BackupPath(layout.Name));
            MoveIfThere(Path.ChangeExtension(BackupPath(oldName), ".jpg"),
                        Path.ChangeExtension(BackupPath(layout.Name), ".jpg"));
            // Delete also removes any screenshot and backup still under the old name, which is
            // only anything the moves above didn't carry.
            Delete(oldName);
        }
        return layout;
    }

    private static Layout? Read(string path)
    {
        try
        {
            var layout = JsonSerializer.Deserialize<Layout>(SafeFile.ReadAllText(path), JsonOptions);
            // The file's own name is passed along, which lets a layout whose stored name is
            // missing be given one.
            return FileRepair.Repair(layout, Path.GetFileNameWithoutExtension(path));
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            // An unreadable file is skipped and logged, so one bad file never stops LoadAll from
            // listing the rest.
            AppLog.Info($"Skipped layout file '{Path.GetFileName(path)}': {ex.GetType().Name}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// The file a layout is saved to. Files written before names were normalized used exactly
    /// the name that was saved, so when such a file exists it keeps being found under its old
    /// spelling rather than a second, divergent copy appearing under a new one.
    /// </summary>
    private string PathFor(string name)
    {
        var current = Path.Combine(LayoutsDirectory, ToFileName(name) + ".json");
        var legacy = Path.Combine(LayoutsDirectory, LegacyFileName(name) + ".json");
        // The legacy path wins only when the current spelling has no file and the legacy one does;
        // otherwise new names always use the current spelling.
        return legacy != current && !File.Exists(current) && SafeExists(legacy) ? legacy : current;
    }

    /// <summary>
    /// True when <paramref name="path"/> exists; a name the system rejects counts as absent.
    /// </summary>
    private static bool SafeExists(string path)
    {
        // A legacy name may be one Windows refuses, such as a device name, so an error here means
        // "not there" instead of failing the lookup.
        try { return File.Exists(path); }
        catch (Exception ex) when (ex is IOException or ArgumentException or NotSupportedException)
        { return false; }
    }

    /// <summary>
    /// The spelling of a layout name that's safe to use as a file name.
    ///
    /// Some names mean something else to Windows: <c>CON.txt</c> is the console rather than a file,
    /// so such names get a leading underscore. Very long names are cut short and given a hash of
    /// the full name, so they still get a file of their own.
    /// </summary>
    internal static string ToFileName(string name)
    {
        var fileName = LegacyFileName(name);

        // All blank reduces to nothing, which is no file name at all.
        if (fileName.Length == 0) return "_";

        // A reserved device name, with or without an extension, is prefixed so it names a file.
        var device = fileName.Split('.')[0].TrimEnd(' ');
        // Only the part before the first dot counts, with trailing spaces dropped, so "con .txt"
        // is prefixed too.
        if (IsDeviceName(device)) fileName = "_" + fileName;

        if (fileName.Length > LongestFileName)
        {
            // The hash is of the whole trimmed name, so two long names sharing their first 120
            // characters still get different files.
            var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(name.Trim()))).ToLowerInvariant();
            // The result is at most 120 + 1 + 12 = 133 characters.
            fileName = fileName[..LongestFileName] + "~" + hash[..12];
        }

        return fileName;
    }

    /// <summary>
    /// What saving named a file before, which is what still names the file that already exists.
    /// Only the characters Windows itself rejects were replaced, so the name shown is the name kept.
    /// </summary>
    private static string LegacyFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Only invalid characters become '_', so names differing only in such characters, like
        // "a/b" and "a:b", share one file.
        return new string(name.Trim().Select(c => invalid.Contains(c) ? '_' : c).ToArray());
    }

    private static bool IsDeviceName(string stem)
    {
        // Superscript digits count for COM/LPT because Windows treats "COM¹" as a device as well.
        var s = stem.ToUpperInvariant();
        // CONIN$/CONOUT$ are alternate names for the console, so they count too.
        if (s is "CON" or "PRN" or "AUX" or "NUL" or "CONIN$" or "CONOUT$") return true;

        // COM and LPT followed by one digit, superscript digits included.
        return stem.Length == 4
               && (stem.StartsWith("COM", StringComparison.OrdinalIgnoreCase)
                   || stem.StartsWith("LPT", StringComparison.OrdinalIgnoreCase))
               && (char.IsDigit(stem[3]) || stem[3] is '\u00b2' or '\u00b3' or '\u00b9');
    }
}
