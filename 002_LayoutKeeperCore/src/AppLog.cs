using System;
using System.IO;

namespace LayoutKeeper.Core;

/// <summary>
/// A small diagnostic log written to <c>log.txt</c> in the app's data folder.
/// </summary>
public static partial class AppLog
{
    /// <summary>
    /// Lock object so concurrent writers don't interleave lines in the shared file.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>
    /// Size cap of 512 KiB, i.e. 524,288 bytes.
    /// </summary>
    private const long MaxBytes = 512 * 1024;

    /// <summary>The log file's path.</summary>
    public static string FilePath => Path.Combine(AppPaths.DataDirectory, "log.txt");

    /// <summary>
    /// Trailing space pads the level to five characters, matching "ERROR".
    /// </summary>
    public static void Info(string message) => Write("INFO ", message);

    public static void Error(string message, Exception exception) =>
        Write("ERROR", $"{message}: {exception}");
}
