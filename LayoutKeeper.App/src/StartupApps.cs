using Microsoft.Win32;
using LayoutKeeper.Core;

namespace LayoutKeeper.App;

/// <summary>
/// The apps Windows starts when you sign in: the Run keys of the user and of the machine and the
/// two Startup folders, each switched on or off the way Task Manager does it, through the
/// StartupApproved values beside them.
/// </summary>
internal sealed class StartupApps
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string Run32Key = @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run";
    private const string Approved = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\";

    /// <summary>Every startup app, sorted by name.</summary>
    public IReadOnlyList<StartupApp> List()
    {
        var apps = new List<StartupApp>();
        foreach (var (hive, allUsers) in new[] { (Registry.CurrentUser, false), (Registry.LocalMachine, true) })
        {
            ReadRunKey(apps, hive, RunKey, StartupSource.RunKey, allUsers);
            if (allUsers) ReadRunKey(apps, hive, Run32Key, StartupSource.Run32Key, allUsers);
            string folder = Environment.GetFolderPath(allUsers ? Environment.SpecialFolder.CommonStartup : Environment.SpecialFolder.Startup);
            if (folder.Length == 0 || !Directory.Exists(folder)) continue;
            foreach (string file in Directory.GetFiles(folder).Where(f => !f.EndsWith("desktop.ini", StringComparison.OrdinalIgnoreCase)))
            {
                string id = Path.GetFileName(file);
                apps.Add(new StartupApp(Path.GetFileNameWithoutExtension(file), id, StartupSource.StartupFolder, allUsers,
                    IsApproved(hive, StartupSource.StartupFolder, id), file));
            }
        }
        return apps.OrderBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    private static void ReadRunKey(List<StartupApp> apps, RegistryKey hive, string path, StartupSource source, bool allUsers)
    {
        using var key = hive.OpenSubKey(path);
        if (key is null) return;
        foreach (string name in key.GetValueNames().Where(n => n.Length > 0))
            apps.Add(new StartupApp(name, name, source, allUsers, IsApproved(hive, source, name),
                ExecutableOf(key.GetValue(name) as string ?? "")));
    }

    /// <summary>The program a Run value starts: the quoted part, or everything up to ".exe".</summary>
    private static string ExecutableOf(string command)
    {
        command = command.Trim();
        if (command.StartsWith("\"", StringComparison.Ordinal))
        {
            int end = command.IndexOf('"', 1);
            return end > 0 ? command.Substring(1, end - 1) : command.Trim('"');
        }
        int exe = command.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        return exe > 0 ? command.Substring(0, exe + 4) : command;
    }

    private static string ApprovedKey(StartupSource source) => Approved + source switch
    {
        StartupSource.Run32Key => "Run32",
        StartupSource.StartupFolder => "StartupFolder",
        _ => "Run",
    };

    // The first byte of an approval value is even while the app is on, odd once it was switched off.
    private static bool IsApproved(RegistryKey hive, StartupSource source, string id)
    {
        using var key = hive.OpenSubKey(ApprovedKey(source));
        return key?.GetValue(id) is not byte[] { Length: > 0 } value || value[0] % 2 == 0;
    }

    /// <summary>The approval value that switches an app on or off.</summary>
    internal static byte[] ApprovalValue(bool enabled)
    {
        var value = new byte[12];
        value[0] = enabled ? (byte)2 : (byte)3;
        // A switched-off app carries the time it was switched off, as Task Manager writes it.
        if (!enabled) BitConverter.GetBytes(DateTime.UtcNow.ToFileTimeUtc()).CopyTo(value, 4);
        return value;
    }

    /// <summary>Switches the app on or off. Throws UnauthorizedAccessException for an app that
    /// starts for everyone when this isn't run as an administrator.</summary>
    public void SetEnabled(StartupApp app, bool enabled)
    {
        var hive = app.AllUsers ? Registry.LocalMachine : Registry.CurrentUser;
        using var key = hive.CreateSubKey(ApprovedKey(app.Source))
            ?? throw new UnauthorizedAccessException(ApprovedKey(app.Source));
        key.SetValue(app.Id, ApprovalValue(enabled), RegistryValueKind.Binary);
    }

    /// <summary>The layouts that start the app themselves when they're restored.</summary>
    public static IReadOnlyList<string> LayoutsThatReopen(StartupApp app, IReadOnlyList<Layout> layouts) =>
        string.IsNullOrEmpty(app.ExecutablePath)
            ? []
            : layouts.Where(l => l.RelaunchMissingApps && l.Windows.Any(w =>
                    string.Equals(w.ProcessPath, app.ExecutablePath, StringComparison.OrdinalIgnoreCase)))
                .Select(l => l.Name).ToList();

    /// <summary>Where the approval of an app lives, as reg.exe names it.</summary>
    internal static string RegPath(StartupApp app) =>
        (app.AllUsers ? @"HKLM\" : @"HKCU\") + ApprovedKey(app.Source);
}
