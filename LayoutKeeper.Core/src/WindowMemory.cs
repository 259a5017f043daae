using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace LayoutKeeper.Core;

/// <summary>What was open when a monitor setup was last used.</summary>
/// <remarks>The setup names the windows: same monitors, same windows, wherever you last had them.</remarks>
public sealed record RememberedWindows(string SetupKey, DateTimeOffset SavedAt, Layout Layout, string? ActiveLayout = null, string? DefaultLayout = null);

/// <summary>
/// Keeps one file per monitor setup, plus a last-session record and a before-switch record, all in
/// one directory.
/// </summary>
public sealed class WindowMemory
{
    private string _directory;
    public const string LayoutName = "(memory)";
    private const string SetupPrefix = "setup-";

    /// <summary>
    /// The directory is not created until the first write.
    /// </summary>
    public WindowMemory(string directory) => _directory = directory;

    private string LastSessionPath => Path.Combine(_directory, "last-session.json");
    private string BeforeSwitchPath => Path.Combine(_directory, "before-switch.json");

    public void Save(RememberedWindows windows) => Write(PathFor(windows.SetupKey), windows);

    public RememberedWindows? Load(string setupKey) => Read(PathFor(setupKey));

    /// <summary>
    /// Files that cannot be read or parsed are skipped, not thrown.
    /// </summary>
    public IReadOnlyList<RememberedWindows> LoadAll()
        => Directory.Exists(_directory)
            ? Directory.EnumerateFiles(_directory, $"{SetupPrefix}*.json").Select(Read).OfType<RememberedWindows>().ToList()
            : new List<RememberedWindows>();

    /// <summary>Your windows for the current monitor setup, falling back to the most recently used.</summary>
    /// <remarks>
    /// A remembered full setup is one of the pictures its monitors can show on their own, so a
    /// setup you never had open still places every window that fits on the monitors you do have.
    /// </remarks>
    public RememberedWindows? FindFor(IReadOnlyList<MonitorSnapshot> current)
        => Load(MonitorSetup.Key(current)) ?? LoadAll()
            .Where(r => MonitorSetup.Fits(r.Layout, current))
            .OrderByDescending(r => r.SavedAt).FirstOrDefault();

    /// <summary>The most recently used part layout that fits these monitors.</summary>
    public RememberedWindows? FindPartFor(IReadOnlyList<MonitorSnapshot> current)
        => LoadAll()
            .Where(r => MonitorSetup.FitsInPart(r.Layout, current))
            .OrderByDescending(r => r.SavedAt).FirstOrDefault();

    /// <summary>
    /// The most recently used setup becomes last session: what auto restore opens after a
    /// reboot, so after a crash you still get back what was actually open. The separate
    /// "before the switch" record was a separate write, so one that got lost left
    /// everything from that moment without it, since auto restore preferred it.
    /// </summary>
    public void KeepAsLastSession()
    {
        // The before-switch record is deleted first, so a stale one can never outlive the last
        // session written next.
        Delete(BeforeSwitchPath);
        var newest = LoadAll().OrderByDescending(r => r.SavedAt).FirstOrDefault();
        if (newest is not null) Write(LastSessionPath, newest);
    }
    public RememberedWindows? LastSession => Read(LastSessionPath);
    public void ForgetLastSession() => Delete(LastSessionPath);

    /// <summary>What was open just before an automatic switch, so the switch can be undone.</summary>
    /// <remarks>
    /// This has to be a save of its own moment: the most recently used setup is from
    /// before, so a monitor move used to undo itself back to what the monitors already showed.
    /// </remarks>
    public void SaveBeforeSwitch(RememberedWindows windows) => Write(BeforeSwitchPath, windows);
    public RememberedWindows? BeforeSwitch => Read(BeforeSwitchPath);
    public void ForgetBeforeSwitch() => Delete(BeforeSwitchPath);

    public void DeleteAll()
    {
        if (Directory.Exists(_directory)) Directory.Delete(_directory, recursive: true);
    }

    /// <summary>
    /// A count that collapses to far fewer than it was belongs to a busy moment, not to
    /// an empty screen; saving it would throw away what the picture really showed.
    /// </summary>
    public static bool IsSuddenDrop(int before, int now) => before >= 3 && now * 2 < before;

    /// <summary>
    /// The file name comes from the first 8 bytes of the SHA-256 of the key, as 16 hex characters.
    /// Any setup key, whatever its characters, becomes a valid file name.
    /// </summary>
    private string PathFor(string setupKey)
    {
        using var sha = SHA256.Create();
        var hash = Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(setupKey)).Take(8).ToArray());
        return Path.Combine(_directory, SetupPrefix + hash + ".json");
    }

    /// <summary>
    /// Writes to a .tmp file first and then swaps it in. A reader sees the old file or the new one,
    /// never a half-written file.
    /// </summary>
    private void Write(string path, RememberedWindows windows)
    {
        Directory.CreateDirectory(_directory);
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(windows, LayoutStore.JsonOptions));

        if (File.Exists(path))
            SafeFile.Retry(() => File.Replace(temp, path, destinationBackupFileName: null));
        else
            File.Move(temp, path);
    }

    /// <summary>
    /// A missing, unreadable or malformed file all read as null.
    /// </summary>
    private static RememberedWindows? Read(string path)
    {
        try
        {
            return File.Exists(path) ? FileRepair.Repair(JsonSerializer.Deserialize<RememberedWindows>(SafeFile.ReadAllText(path), LayoutStore.JsonOptions)) : null;
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException) { return null; }
    }

    private static void Delete(string path)
    {
        if (File.Exists(path)) File.Delete(path);
    }
}
