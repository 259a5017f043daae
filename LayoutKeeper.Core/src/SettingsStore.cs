/*
 * Loads settings from a JSON file and saves them back, falling back to defaults whenever the file
 * is missing or unreadable. Load retries briefly on file-access errors, passes parsed settings
 * through FileRepair.Repair, and on malformed JSON first keeps a copy of the text, named by its
 * hash, and then returns defaults. Save creates the folder before writing.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace LayoutKeeper.Core;

/// <summary>Reads and writes <c>settings.json</c>, kept apart from <c>layouts.json</c>.</summary>
public sealed class SettingsStore
{
    public SettingsStore(string? filePath = null) => FilePath = filePath ?? DefaultPath;

    public string FilePath { get; }

    public AppSettings Load()
    {
        if (!File.Exists(FilePath)) return new AppSettings();

        string? text = null;
        // The loop ends once text is read. Attempts 0 to 4 give five reads, with four 50 ms pauses
        // between them, before defaults are used.
        for (var attempt = 0; text is null; attempt++)
        {
            try { text = SafeFile.ReadAllText(FilePath); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                if (attempt >= 4)
                {
                    AppLog.Info($"Settings: settings.json couldn't be read ({exception.GetType().Name}); using defaults for now");
                    return new AppSettings();
                }
                Thread.Sleep(50);
            }
        }

        // A JSON literal null deserializes to null, so defaults take its place.
        try { return FileRepair.Repair(JsonSerializer.Deserialize<AppSettings>(text, LayoutStore.JsonOptions) ?? new AppSettings()); }
        catch (JsonException)
        {
            KeepDamaged(text);
            return new AppSettings();
        }
    }

    /// <summary>Keeps a copy of unreadable settings before the next save writes over them.</summary>
    private void KeepDamaged(string text)
    {
        try
        {
            // The first four hash bytes make eight hex digits, so identical damaged text always
            // gets the same file name.
            var name = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)).Take(4).ToArray());
            var kept = Path.Combine(Path.GetDirectoryName(FilePath)!, $"settings.damaged-{name.ToLowerInvariant()}.json");

            // The same text was already kept, so neither the copy nor the log line is repeated.
            if (File.Exists(kept)) return;

            File.WriteAllText(kept, text);
            AppLog.Info($"Settings: settings.json couldn't be read; kept as {Path.GetFileName(kept)}");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }

    public void Save(AppSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        SafeFile.WriteAllText(FilePath, JsonSerializer.Serialize(settings, LayoutStore.JsonOptions));
    }

    public static string DefaultPath { get; } = Path.Combine(AppPaths.DataDirectory, "settings.json");
}
