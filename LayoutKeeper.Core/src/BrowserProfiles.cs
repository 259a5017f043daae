using System.Text.Json;

namespace LayoutKeeper.Core;

public sealed record BrowserProfile(string Directory, string Name);

/// <summary>
/// Chrome and Edge open each window in one profile, so a window only comes back in the profile it was
/// on. A window knows which directory it was opened from: its AppUserModelID ends with it.
/// </summary>
public static class BrowserProfiles
{
    public const string DefaultDirectory = "Default";

    /// <summary>The profile directory a window's AppUserModelID points at, if it names one.</summary>
    public static string? FromAppId(string? appId, IEnumerable<string> directories)
    {
        if (string.IsNullOrEmpty(appId)) return null;

        var parts = appId.Split('.');

        // The default profile's instances are not named for it.
        if (parts.Length == 1) return DefaultDirectory;

        // "<browser>.UserData.<directory>".
        if (parts.Length != 3 || !string.Equals(parts[1], "UserData", StringComparison.OrdinalIgnoreCase)) return null;

        // The directory reappears without its characters that aren't letters or digits:
        // "Profile 1" is named "Profile1".
        return directories.FirstOrDefault(d => string.Equals(Compact(d), parts[2], StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The profiles in a browser's Local State file, default first.</summary>
    public static IReadOnlyList<BrowserProfile> Parse(string localState)
    {
        try
        {
            using var document = JsonDocument.Parse(localState);

            if (!document.RootElement.TryGetProperty("profile", out var profiles) ||
                !profiles.TryGetProperty("info_cache", out var cache) ||
                cache.ValueKind != JsonValueKind.Object)
                return Array.Empty<BrowserProfile>();

            // Directory names that fail IsSafeDirectory are skipped, since they go into a quoted
            // command-line argument.
            return cache.EnumerateObject()
                .Where(p => IsSafeDirectory(p.Name))
                .Select(p => new BrowserProfile(p.Name, p.Value.ValueKind == JsonValueKind.Object
                    && p.Value.TryGetProperty("name", out var name) && name.GetString() is { Length: > 0 } chosen
                        ? chosen
                        : p.Name))
                .OrderBy(p => p.Directory != DefaultDirectory)
                .ThenBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }
        catch (JsonException) { return Array.Empty<BrowserProfile>(); }
    }

    /// <summary>The argument that opens a window in a profile.</summary>
    public static string Argument(string directory) => "--profile-directory=\"" + directory + "\"";

    /// <summary>
    /// Between 1 and 99 characters of letters, digits, space, hyphen or underscore, so no quote can
    /// break out of Argument.
    /// </summary>
    public static bool IsSafeDirectory(string directory) =>
        directory.Length is > 0 and < 100 && directory.All(c => char.IsLetterOrDigit(c) || c is ' ' or '-' or '_');

    private static string Compact(string text) => new(text.Where(char.IsLetterOrDigit).ToArray());

    /// <summary>Reads the profiles a browser keeps, cached until Local State changes.</summary>
    public static IReadOnlyList<BrowserProfile> For(string processPath)
    {
        var path = LocalStatePath(processPath);
        if (path is null) return Array.Empty<BrowserProfile>();

        // One lock guards the shared cache; the file read happens under it.
        lock (Cache)
        {
            try
            {
                // A missing file reports a fixed early time rather than throwing, which is cached
                // as an empty list until the file appears.
                var time = File.GetLastWriteTimeUtc(path);
                // The cache is keyed on the file's last write time, so an edit to Local State is
                // read again.
                if (Cache.TryGetValue(path, out var hit) && hit.Time == time) return hit.Profiles;

                var profiles = File.Exists(path) ? Parse(File.ReadAllText(path)) : Array.Empty<BrowserProfile>();
                Cache[path] = (time, profiles);
                return profiles;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                return Array.Empty<BrowserProfile>();
            }
        }
    }

    public static bool Exists(string processPath, string directory) =>
        For(processPath).Any(p => string.Equals(p.Directory, directory, StringComparison.OrdinalIgnoreCase));

    private static string? LocalStatePath(string processPath)
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        // Only Chrome and Edge are recognised, by file name without case; other browsers get no
        // profiles.
        return Path.GetFileName(processPath).ToLowerInvariant() switch
        {
            "chrome.exe" => Path.Combine(local, "Google", "Chrome", "User Data", "Local State"),
            "msedge.exe" => Path.Combine(local, "Microsoft", "Edge", "User Data", "Local State"),
            _ => null,
        };
    }

    private static readonly Dictionary<string, (DateTime Time, IReadOnlyList<BrowserProfile> Profiles)> Cache = new(StringComparer.OrdinalIgnoreCase);
}
