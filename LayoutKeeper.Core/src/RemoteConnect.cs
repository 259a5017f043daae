using System;
using System.Collections.Generic;
using System.Linq;
using LayoutKeeper.Core.Interop;
using Microsoft.Win32;

namespace LayoutKeeper.Core;

/// <summary>One addressed single-window connection tool.</summary>
public sealed record ConnectChoice(ConnectTool Tool, string Address);

/// <summary>
/// Opens a remote session and recognizes the session windows it leaves behind: Remote Desktop
/// by its window class, RustDesk by a window titled other than RustDesk itself.
/// </summary>
public static class RemoteConnect
{
    /// <summary>Whether an IP address, hostname, or DNS name is safe to pass after Remote Desktop's connect switch.</summary>
    public static bool IsValidHost(string? host) =>
        host is { Length: > 0 and <= 255 } && host.All(c =>
            char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or ':' or '[' or ']' or '_') && host[0] is not '-';

    /// <summary>Whether this is a RustDesk ID: 6 to 64 letters and digits, spaces aside.</summary>
    public static bool IsValidRustDeskId(string? id)
    {
        string clean = Clean(id);
        // Spaces are removed first, so "123 456 789" counts as nine characters.
        return clean.Length is >= 6 and <= 64 && clean.All(char.IsAsciiLetterOrDigit);
    }

    /// <summary>
    /// The program and arguments for an addressed connection, or null when the tool is not
    /// installed or the address is not usable.
    /// </summary>
    public static (string Program, string Arguments)? Command(ConnectChoice choice, string? rustDesk, string? browser) => choice.Tool switch
    {
        ConnectTool.WindowsRemoteDesktop when IsValidHost(choice.Address?.Trim()) =>
            ("mstsc.exe", "/v:" + choice.Address!.Trim()),
        ConnectTool.RustDesk when rustDesk is not null && IsValidRustDeskId(choice.Address) =>
            (rustDesk, "--connect " + Clean(choice.Address)),
        ConnectTool.ChromeRemoteDesktop when browser is not null =>
            (browser, RemoteDesktop.AppArgument),
        _ => null,
    };

    /// <summary>The connect tools that are installed and reachable on this machine.</summary>
    public static IReadOnlyList<ConnectTool> Available()
    {
        // Remote Desktop is listed unchecked, as mstsc.exe is taken to come with Windows.
        var list = new List<ConnectTool> { ConnectTool.WindowsRemoteDesktop };
        if (FindRustDesk() is not null) list.Add(ConnectTool.RustDesk);
        if (RemoteDesktop.FindBrowser() is not null) list.Add(ConnectTool.ChromeRemoteDesktop);
        return list;
    }

    /// <summary>
    /// RustDesk's own executable, through its installer's App Paths registration or the usual
    /// install folders.
    /// </summary>
    public static string? FindRustDesk()
    {
        foreach (var hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
        using (var key = hive.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\App Paths\rustdesk.exe"))
        {
            // App Paths values may be quoted; the quotes are removed before checking and before
            // returning.
            if (key?.GetValue(null) is string located && File.Exists(located.Trim('"'))) return located.Trim('"');
        }

        // Otherwise the folders RustDesk is usually installed in.
        foreach (Environment.SpecialFolder folder in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.LocalApplicationData })
        {
            string candidate = Path.Combine(Environment.GetFolderPath(folder), "RustDesk", "rustdesk.exe");
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }

    /// <summary>
    /// Opens a chosen connection. False when the tool is not installed or the address is not
    /// usable. Remote Desktop is started through the shell, the others directly.
    /// </summary>
    public static bool Open(ConnectChoice choice)
    {
        // A null command means the tool is missing or the address failed its check.
        if (Command(choice, FindRustDesk(), RemoteDesktop.FindBrowser()) is not var (program, arguments)) return false;

        // Only the bare mstsc.exe name goes through the shell, which finds it on the search path;
        // the others are full paths.
        var psi = new System.Diagnostics.ProcessStartInfo(program, arguments) { UseShellExecute = program == "mstsc.exe" };
        // Only the handle is released; the started process keeps running.
        System.Diagnostics.Process.Start(psi)?.Dispose();
        AppLog.Info($"Connect: opened {choice.Tool}");
        return true;
    }

    /// <summary>
    /// Whether this window is a session a connect tool left behind in its own window: Remote
    /// Desktop's by its class name, RustDesk's by a non-blank title other than RustDesk's own.
    /// </summary>
    public static bool IsSession(WindowSnapshot w) => Path.GetFileName(w.ProcessPath).ToLowerInvariant() switch
    {
        // Remote Desktop's own window always has this class. The title varies with the session.
        "mstsc.exe" => w.ClassName == @"TscShellContainerClass",
        // A RustDesk window titled anything but RustDesk itself is taken for a session.
        "rustdesk.exe" =>
            w.Title.Length > 0 && !string.Equals(w.Title, "RustDesk", StringComparison.OrdinalIgnoreCase),
        _ => false,
    };

    /// <summary>
    /// Whether a session window that is asked to close may have to be ended by ending its
    /// process: Remote Desktop's, which asks before it closes a session.
    /// </summary>
    public static bool EndsByProcess(WindowSnapshot w) => string.Equals(Path.GetFileName(w.ProcessPath), "mstsc.exe", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Null is read as empty, so the ID checks fail on it instead of throwing.
    /// </summary>
    private static string Clean(string? id) => new((id ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray());
}
