/*
 * Reads and writes the strip settings as indented JSON, with enum values stored as names, in the
 * app's data directory. Load fills any missing collections and makes screen keys case-insensitive.
 * It moves older files to the Medium preview size once and saves the result right away. Save
 * writes to a temporary file and then moves it over the real one.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using LayoutKeeper.Core;
using LayoutKeeper.Core.Strip;

namespace LayoutKeeper.App;

/// <summary>Loads and saves strip.json.</summary>
internal static class StripSettingsStore
{
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private static string FilePath => Path.Combine(AppPaths.DataDirectory, "strip.json");

    public static StripSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                StripSettings? settings = JsonSerializer.Deserialize<StripSettings>(File.ReadAllText(FilePath), Options);
                if (settings is not null)
                {
                    // Deserialized sets and maps use the default case-sensitive comparer or are
                    // null, so they are rebuilt as empty or case-insensitive copies.
                    settings = settings with
                    {
                        Screens = new Dictionary<string, StripScreen>(
                            settings.Screens ?? new Dictionary<string, StripScreen>(),
                            StringComparer.OrdinalIgnoreCase),
                        All = settings.All ?? new StripScreen(),
                        HiddenScreens = new HashSet<string>(
                            settings.HiddenScreens ?? new HashSet<string>(), StringComparer.OrdinalIgnoreCase),
                    };
                    // Files saved before version 2 move to the Medium preview size, once.
                    if (settings.Version is null or < 2)
                    {
                        AppLog.Info($"Strip: preview size {settings.HoverSize} -> Medium (once, 0.3.22)");
                        settings = settings with { HoverSize = HoverSize.Medium, Version = 2 };
                        // Saving at once writes Version 2, so the next load skips this step.
                        Save(settings);
                    }
                    return settings;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            AppLog.Error("Strip: couldn't read strip.json; using the defaults", ex);
        }
        // Reached when the file is missing, holds JSON null, or fails to read. These defaults are
        // not written to disk here.
        return new StripSettings { Version = 2 };
    }

    public static void Save(StripSettings settings)
    {
        try
        {
            Directory.CreateDirectory(AppPaths.DataDirectory);
            string temp = FilePath + ".tmp";
            // If the write fails, the existing strip.json is left untouched; only a finished temp
            // file replaces it.
            File.WriteAllText(temp, JsonSerializer.Serialize(settings, Options));
            File.Move(temp, FilePath, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Error("Strip: couldn't save strip.json", ex);
        }
    }
}
