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

    /// <summary>Appends one time-stamped line; past <see cref="MaxBytes"/> the log moves to log.old.txt first. A file error drops the line.</summary>
    private static void Write(string level, string message)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(AppPaths.DataDirectory);
                var old = Path.Combine(AppPaths.DataDirectory, "log.old.txt");
                if (File.Exists(FilePath) && new FileInfo(FilePath).Length > MaxBytes)
                {
                    File.Delete(old);
                    File.Move(FilePath, old);
                }
                File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {message}{Environment.NewLine}");
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
