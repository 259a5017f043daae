using LayoutKeeper.Core.Interop;

namespace LayoutKeeper.Core;

/// <summary>
/// Switching layouts: which open windows to close, which of the layout's windows are open right now, and which
/// keys ask an app to save before its window is closed.
/// </summary>
public static class LayoutSwitch
{
    private const byte VkShift = 0x10;
    private const byte VkControl = 0x11;
    private const byte VkS = 0x53;
    private const byte VkF12 = 0x7B;

    /// <summary>The open windows <paramref name="layout"/> doesn't show. Ignored ones stay, and so do LayoutKeeper's own.</summary>
    public static IReadOnlyList<OpenWindow> WindowsToClose(Layout layout, IReadOnlyList<OpenWindow> open,
        Func<WindowSnapshot, bool> isIgnored)
    {
        // Matched windows are tracked by instance, so two entries of open that compare equal are
        // still kept or closed on their own.
        var kept = new HashSet<OpenWindow>(ReferenceEqualityComparer.Instance);
        // Ignored saved windows are dropped before matching, so they can't claim an open window
        // that would otherwise be closed.
        foreach (var m in WindowMatcher.Match(layout.Windows.Where(w => !isIgnored(w)).ToList(), open))
            if (m.Open is { } o) kept.Add(o);
        // A window is closed only when no saved window matched it, it isn't ignored, and its exe
        // isn't LayoutKeeper.exe.
        return open.Where(w => !kept.Contains(w) && !isIgnored(w.Snapshot) &&
                               !Path.GetFileName(w.Snapshot.ProcessPath).Equals("LayoutKeeper.exe", StringComparison.OrdinalIgnoreCase))
                   .ToList();
    }

    /// <summary>Which of the layout's windows are open at this moment, in the layout's order (<c>null</c> where one isn't).</summary>
    public static IReadOnlyList<OpenWindow?> OpenNow(Layout layout, IReadOnlyList<OpenWindow> open)
    {
        var ours = open.Where(w => !Path.GetFileName(w.Snapshot.ProcessPath).Equals("LayoutKeeper.exe", StringComparison.OrdinalIgnoreCase)).ToList();
        var matches = WindowMatcher.Match(layout.Windows, ours);
        // Each saved window gets the match made for that same instance; null when the matcher
        // paired it with nothing.
        return layout.Windows.Select(w => matches.FirstOrDefault(m => ReferenceEquals(m.Saved, w))?.Open).ToList();
    }

    // The keys that raise each app's "save as" dialog, by exe — which apps this works with is this
    // table's business.
    private static readonly byte[] CtrlS =        [VkControl, VkS];
    private static readonly byte[] CtrlShiftS =   [VkControl, VkShift, VkS];
    private static readonly byte[] F12 =          [VkF12];
    private static readonly Dictionary<string, byte[]> SaveAsKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        ["WINWORD.EXE"] = F12, ["EXCEL.EXE"] = F12, ["POWERPNT.EXE"] = F12, ["wordpad.exe"] = F12,
        ["notepad.exe"] = CtrlShiftS, ["Photoshop.exe"] = CtrlShiftS, ["Illustrator.exe"] = CtrlShiftS,
    };

    /// <summary>The keystrokes that open an app's "save as" for this window, or <c>null</c> when there's no such
    /// dialog for it (closed without asking) or no way to send one (the app has no matching rule).</summary>
    public static IReadOnlyList<byte>? KeysBeforeClosing(CloseDocumentsMode mode, WindowSnapshot w)
    {
        if (mode == CloseDocumentsMode.Off) return null;
        // Notepad identified by its package App ID gets the notepad.exe rule whatever its process
        // file is called.
        string exe = w.AppUserModelId?.StartsWith("Microsoft.WindowsNotepad_", StringComparison.OrdinalIgnoreCase) == true
            ? "notepad.exe" : Path.GetFileName(w.ProcessPath);
        if (!SaveAsKeys.TryGetValue(exe, out var keys)) return null;
        // SaveOver sends Ctrl+S instead of the table's keys, but still only to apps that have a
        // rule.
        return mode == CloseDocumentsMode.SaveOver ? CtrlS : keys;
    }
}
