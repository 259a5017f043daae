using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using LayoutKeeper.Core;

namespace LayoutKeeper.App;

/// <summary>
/// A desktop shortcut to a layout: opened, it restores that layout. An .lnk,
/// because that kind of shortcut can carry command-line arguments.
/// </summary>
internal static class LayoutShortcut
{
    /// <summary>
    /// Hands over which layout LayoutKeeper should restore.
    /// </summary>
    public const string RestoreArgument = "--restore";

    /// <summary>
    /// The layout LayoutKeeper was asked to restore, or null when it was
    /// asked for nothing of the kind.
    /// </summary>
    public static string? RequestedLayout()
    {
        string[] args = Environment.GetCommandLineArgs();
        // The flag is matched without regard to case. Only its first occurrence counts.
        int index = Array.FindIndex(args, a => a.Equals(RestoreArgument, StringComparison.OrdinalIgnoreCase));
        // The flag must be followed by a value that is not blank. A trailing flag with nothing
        // after it gives null.
        return index >= 0 && index + 1 < args.Length && args[index + 1].Trim().Length > 0
            ? args[index + 1].Trim() : null;
    }

    /// <summary>
    /// Where a named layout's shortcut is written: on the desktop, with every
    /// character a file name can't hold replaced.
    /// </summary>
    public static string PathFor(string layoutName)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        // Each character that is not allowed becomes '_', so different names can map to the same
        // shortcut path and overwrite each other.
        string safe = new(layoutName.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            safe + " - LayoutKeeper.lnk");
    }

    /// <summary>
    /// Writes the shortcut through Windows Script Host and returns where it
    /// was written.
    /// </summary>
    public static string Create(string layoutName)
    {
        string exe = Environment.ProcessPath
            ?? throw new InvalidOperationException("Couldn't find LayoutKeeper's program file.");
        // Double quotes are removed from the name so that it cannot end the quoted argument early.
        // RequestedLayout then gets the name without them.
        string arguments = $"{RestoreArgument} \"{layoutName.Replace("\"", "")}\"";
        // Running under dotnet, the process file is dotnet.exe, which needs
        // the app's dll as its first argument; the icon comes from the .exe
        // beside that dll.
        string target = exe;
        if (Path.GetFileName(exe).Equals("dotnet.exe", StringComparison.OrdinalIgnoreCase))
        {
            string dll = Path.Combine(AppContext.BaseDirectory, Assembly.GetEntryAssembly()!.GetName().Name + ".dll");
            arguments = $"\"{dll}\" {arguments}";
            // Only the icon comes from this .exe. The shortcut still starts exe, which is
            // dotnet.exe here, with the dll passed as its argument.
            target = Path.ChangeExtension(dll, ".exe");
        }
        string path = PathFor(layoutName);
        dynamic shell = Activator.CreateInstance(
            Type.GetTypeFromProgID("WScript.Shell") ?? throw new InvalidOperationException("Windows Script Host isn't available."))!;
        try
        {
            dynamic link = shell.CreateShortcut(path);
            link.TargetPath = exe;
            link.Arguments = arguments;
            link.WorkingDirectory = Path.GetDirectoryName(exe)!;
            link.Description = L.T("Restore the \"{0}\" window layout", layoutName);
            // If the icon file does not exist, the shortcut keeps its default icon rather than
            // pointing at a missing file.
            if (File.Exists(target))
                link.IconLocation = target + ",0";
            link.Save();
        }
        finally
        {
            // The WScript.Shell COM object is released even when saving fails. The link object
            // itself is not released here.
            Marshal.FinalReleaseComObject(shell);
        }
        return path;
    }
}
