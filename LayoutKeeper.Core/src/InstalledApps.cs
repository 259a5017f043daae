using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace LayoutKeeper.Core;

/// <summary>The apps installed on this PC, read from the shell's apps folder (programs and
/// store apps alike).</summary>
public static class InstalledApps
{
    /// <summary>Every app on the shell's own list, named as the app calls itself, narrowed to
    /// the ones that can be chosen to restore, together with the name each one will show
    /// under once restored.</summary>
    public static IReadOnlyList<InstalledApp> List()
    {
        // Shell COM calls are serialized with the explorer enumeration.
        lock (ExplorerFolders.ShellComLock)
        {
            // The COM calls run under the explorer lock, but the filtering in Choosable runs after
            // them. When several entries map to the same app, the one without arguments wins, then
            // the one with the shortest name. So a plain shortcut beats a variant that launches
            // with extra switches.
            return Choosable(ReadEntries());
        }
    }

    /// <summary>The boundary's end of the pipeline: maps each entry's shortcut to the app
    /// it'll restore as, drops the ones there's nothing to restore (uninstallers and shared
    /// programs), and keeps one per app.</summary>
    internal static IReadOnlyList<InstalledApp> Choosable(
        IEnumerable<InstalledAppEntry> entries) =>
        entries
            .Where(e => !string.IsNullOrWhiteSpace(e.Name) && !UninstallName().IsMatch(e.Name))
            .Select(e => (Entry: e, App: ToApp(e)))
            .Where(x => x.App is not null)
            .GroupBy(x => x.App!.Entry, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.OrderBy(x => string.IsNullOrWhiteSpace(x.Entry.Arguments) ? 0 : 1)
                          .ThenBy(x => x.Entry.Name.Length)
                          .First().App!)
            .OrderBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

    /// <summary>One listed entry's restorable command, or none where there isn't one. A
    /// store app is restored through the apps folder's own id instead of by path.</summary>
    private static InstalledApp? ToApp(InstalledAppEntry e)
    {
        // A store app id is restored through the apps folder and is kept even without an .exe
        // target. Because it is checked first, the shared-program and self filters below never
        // apply to it.
        if (StoreAppId().IsMatch(e.Id))
            return new InstalledApp(e.Name, e.Id, "shell:AppsFolder\\" + e.Id);
        // Everything else is a program - and a shared program, a proxy, an uninstaller or
        // this app itself is nothing to restore.
        if (e.Target is null || !e.Target.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            return null;
        var exe = System.IO.Path.GetFileName(e.Target);
        // Entries are grouped by this file name, so two shortcuts to the same exe in different
        // folders count as one app. The "unins" prefix drops uninstallers whose shortcut name
        // gives no hint of it.
        return SharedPrograms.Contains(exe) || exe.Equals("LayoutKeeper.exe", StringComparison.OrdinalIgnoreCase)
                || exe.EndsWith("_proxy.exe", StringComparison.OrdinalIgnoreCase)
                || exe.StartsWith("unins", StringComparison.OrdinalIgnoreCase)
            ? null
            : new InstalledApp(e.Name, exe, e.Target);
    }

    /// <summary>Programs shared across the system - Windows's own tools and hosts other apps
    /// run through - whose shortcuts the list is full of. Picking one doesn't restore the app
    /// the shortcut is named after, so they're left out.</summary>
    private static readonly HashSet<string> SharedPrograms = new(StringComparer.OrdinalIgnoreCase)
    {
        "rundll32.exe", "mmc.exe", "msiexec.exe", "wscript.exe", "cscript.exe", "hh.exe",
        "explorer.exe",
        "update.exe",
    };

    private static List<InstalledAppEntry> ReadEntries()
    {
        var entries = new List<InstalledAppEntry>();
        // Without store apps there is no apps folder to read, so the result is an empty list
        // rather than an error.
        if (!WindowsVersion.HasStoreApps)
            return entries;
        // "Shell.Application", late-bound: no COM projection and no extra dependency.
        var type = Type.GetTypeFromProgID("Shell.Application");
        if (type is null)
            return entries;
        object? shell = null;
        try
        {
            shell = Activator.CreateInstance(type)!;
            dynamic current = shell;
            dynamic folder = current.NameSpace("shell:AppsFolder");
            // The count is read once, so items that appear during the loop are not visited.
            dynamic items = folder.Items();
            int count = items.Count;
            for (int i = 0; i < count; i++)
            {
                try
                {
                    dynamic item = items.Item(i);
                    entries.Add(new((string)item.Name, (string)item.Path,
                                    item.ExtendedProperty("System.Link.TargetParsingPath") as string,
                                    item.ExtendedProperty("System.Link.Arguments") as string));
                }
                catch (Exception e) when (e is COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException or InvalidCastException)
                {
                    // One unreadable entry doesn't lose the rest.
                }
            }
        }
        catch (Exception e) when (e is COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
        {
            // A failure here keeps whatever entries were read before it, so a partial list is
            // returned rather than none.
            AppLog.Info("Installed apps: couldn't read the list (" + e.GetType().Name + ")");
        }
        finally
        {
            // The shell object is released even when enumeration failed partway through.
            if (shell is not null)
                Marshal.ReleaseComObject(shell);
        }
        return entries;
    }

    /// <summary>A store app's identifier shape: a package family name, an underscore, and its
    /// thirteen-character PublisherId hash, then an application id - like
    /// MicrosoftWindows.Client.AIX_cw5n1h2txyewy!Microsoft.Copilot. Matched independently of
    /// case.</summary>
    private static Regex StoreAppId() => StoreAppIdPattern;
    private static Regex UninstallName() => UninstallNamePattern;
    /// <summary>
    /// A hyphen in the id cannot satisfy the thirteen-character run, so only ids with an
    /// underscore, exactly that run, then "!" count as store apps.
    /// </summary>
    private static readonly Regex StoreAppIdPattern = new(@"_[a-z0-9]{13}!", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Word boundaries keep real names: "Uninstall Foo" and "Remove Tool" are dropped, but "Removed
    /// Items" and "Reminders" are kept.
    /// </summary>
    private static readonly Regex UninstallNamePattern = new(@"\b(uninstall|uninstaller|remove)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
}
