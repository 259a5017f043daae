using System;
using System.IO;
using System.Linq;

namespace LayoutKeeper.Core;

/// <summary>
/// Resolves where the app keeps its data: a folder under the user's roaming AppData.
/// </summary>
public static class AppPaths
{
    private const string FolderName = "LayoutKeeper Strip";

    /// <summary>
    /// Resolved once on first use of AppPaths; if no AppData folder is found, the exception
    /// surfaces as a type initialization failure.
    /// </summary>
    public static string DataDirectory { get; } = Resolve();

    private static string Resolve()
    {
        return Path.Combine(RoamingAppData(), FolderName);
    }

    /// <summary>
    /// Sibling folders for other editions use the same roaming root, so they always sit beside
    /// DataDirectory.
    /// </summary>
    public static string RegularDataDirectory => Path.Combine(RoamingAppData(), "LayoutKeeper");

    public static string SimpleDataDirectory => Path.Combine(RoamingAppData(), "LayoutKeeper Simple");

    /// <summary>
    /// One line describing where the data folder is and which inputs were seen, for startup logging.
    /// </summary>
    public static string Describe() =>
        $"data folder {DataDirectory} (shell: '{Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)}', " +
        $"APPDATA: '{Environment.GetEnvironmentVariable("APPDATA")}', working folder: '{Environment.CurrentDirectory}')";

    /// <summary>
    /// The roaming AppData folder: the shell's value (without verifying it exists), else %APPDATA%,
    /// else %USERPROFILE%\AppData\Roaming. The first fully qualified path wins; if none is found,
    /// an <see cref="InvalidOperationException"/> is thrown.
    /// </summary>
    private static string RoamingAppData()
    {
        // Order sets priority: shell value, then %APPDATA%, then a path built from %USERPROFILE%.
        // Empty, null or relative values are skipped rather than accepted.
        var candidate = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify),
            Environment.GetEnvironmentVariable("APPDATA"),
            Environment.GetEnvironmentVariable("USERPROFILE") is { Length: > 0 } profile
                ? Path.Combine(profile, "AppData", "Roaming")
                : null,
        }.FirstOrDefault(p => !string.IsNullOrEmpty(p) && Path.IsPathFullyQualified(p!));
        // Reached only when none of the three sources gives a fully qualified path, so the app
        // never falls back to a relative folder under the working directory.
        return candidate ?? throw new InvalidOperationException(
            "Couldn't find the AppData folder for this Windows user.");
    }
}
