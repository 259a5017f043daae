using LayoutKeeper.Core;

namespace LayoutKeeper.App;

/// <summary>
/// Saving a layout, the same way wherever it is asked for: the tray, Settings, the Screen Wizard,
/// the Simple map and the layout editor. Also the questions a save can raise, and the save settings
/// the wizard's gear records.
/// </summary>
internal static class SaveFlow
{
    /// <summary>Asks for a name, then saves the windows on screen under it.</summary>
    /// <returns>The saved layout, or null when the user stopped.</returns>
    public static Layout? PromptAndSave(IWin32Window? owner, LayoutService service)
    {
        var names = service.Layouts.LoadAll().Select(l => l.Name).ToList();
        using var prompt = new TextPromptDialog(L.T("Save layout"), L.T("Name for this layout:"),
            service.ActiveLayout ?? service.UniqueName(L.T("My layout")), names, L.T("Save"));
        if (prompt.ShowDialog(owner) != DialogResult.OK || prompt.Value.Length == 0)
        {
            return null;
        }

        var name = prompt.Value;
        if (service.Layouts.Exists(name))
        {
            // A protected layout answers its own question; any other is only saved over when asked.
            if (service.IsProtected(name) ? AskAboutProtected(owner, service, name) != ProtectedAnswer.Unlocked
                : !ConfirmOverwrite(owner, name))
            {
                return null;
            }
        }

        var layout = service.SaveCurrent(name);
        service.RememberForCurrentMonitors(layout.Name);
        AppLog.Info($"Saved \"{layout.Name}\": {layout.Windows.Count} window(s) on {layout.Monitors.Count} monitor(s)");
        return layout;
    }

    /// <summary>
    /// A change to a protected layout: unlock it and save, or leave it as saved. While
    /// <paramref name="editing"/>, saving the edits as a new layout is offered too; the caller does that.
    /// </summary>
    public static ProtectedAnswer AskAboutProtected(IWin32Window? owner, LayoutService service, string name, bool editing = false)
    {
        var unlock = (L.T("Unlock and save"), DialogResult.Yes);
        var keep = (L.T("Keep it as saved"), DialogResult.Cancel);
        var answer = editing
            ? ThemedMessage.Choose(owner, L.T("\"{0}\" is kept as saved. Unlock it and save your changes, or save them as a new layout?", name),
                "LayoutKeeper", MessageBoxIcon.Question, unlock, (L.T("Save as new..."), DialogResult.No), keep)
            : ThemedMessage.Choose(owner, L.T("\"{0}\" is kept as saved. Unlock it and save your changes?", name),
                "LayoutKeeper", MessageBoxIcon.Question, unlock, keep);
        switch (answer)
        {
            case DialogResult.Yes:
                service.SetProtected(name, false);
                AppLog.Info($"Protected layout \"{name}\" unlocked to save a change");
                return ProtectedAnswer.Unlocked;
            case DialogResult.No:
                return ProtectedAnswer.SaveAsNew;
            default:
                return ProtectedAnswer.Cancel;
        }
    }

    /// <summary>Whether a saved layout of this name may be replaced.</summary>
    public static bool ConfirmOverwrite(IWin32Window? owner, string name) =>
        ThemedMessage.Show(owner, L.T("There's already a layout called \"{0}\". Replace it?", name), "LayoutKeeper",
            MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes;

    /// <summary>
    /// Turns saving window moves on or off. With <paramref name="save"/>, a layout on screen that
    /// wasn't <paramref name="wroteNow"/> just written takes the windows' places now.
    /// </summary>
    /// <param name="keepOpen">The asking window stays open; nothing here closes it.</param>
    /// <param name="layoutNameIfPerLayout">The layout this was set from, for the log.</param>
    /// <returns>The layout saved now, or null.</returns>
    public static Layout? RecordWindowMovesMode(bool on, bool save, bool wroteNow, LayoutService service,
        bool keepOpen = false, string? layoutNameIfPerLayout = null)
    {
        service.Settings.Save(service.Settings.Load().WithSaveWindowMoves(on));
        AppLog.Info($"Save window moves: {(on ? "on" : "off")}{(layoutNameIfPerLayout is null ? "" : $" (from \"{layoutNameIfPerLayout}\")")}");
        return on && save && !wroteNow ? service.UpdateActiveIfMoved() : null;
    }

    /// <summary>With <paramref name="save"/>, the layout takes the windows' places now, if it is the one on screen.</summary>
    public static Layout? ApplyToLayout(LayoutService service, string name, bool save) =>
        save && string.Equals(service.ActiveLayout, name, StringComparison.OrdinalIgnoreCase)
            ? service.UpdateActiveIfMoved() : null;

    /// <summary>Whether the layout on screen follows the windows' moves by itself.</summary>
    public static void ApplyAutoApplyToLayout(LayoutService service, string name, bool autoApply)
    {
        if (string.Equals(service.ActiveLayout, name, StringComparison.OrdinalIgnoreCase))
        {
            service.PauseAutoUpdates = !autoApply;
        }
    }

    /// <summary>Snapping into zones while dragging; when it is turned on, says how.</summary>
    public static void RecordSnapWhileDragging(bool on, bool save, LayoutService service, Action<string> alert,
        string? layoutNameIfPerLayout = null)
    {
        Record(service, s => s with { SnapWhileDragging = on }, "Snap while dragging", on, layoutNameIfPerLayout);
        if (on)
        {
            alert(L.T("Hold Shift while you drag a window to drop it into a zone."));
        }
    }

    public static void RecordResizeNeighbours(bool on, bool save, LayoutService service, string? layoutNameIfPerLayout = null) =>
        Record(service, s => s with { ResizeNeighbours = on }, "Resize neighbours", on, layoutNameIfPerLayout);

    /// <summary>An un-maximized window goes back to its zone; with <paramref name="showNotes"/>, turning it on says so.</summary>
    public static void RecordZoneAfterUnmaximize(bool on, bool save, LayoutService service, Action<string> alert,
        string? layoutNameIfPerLayout = null, bool showNotes = false)
    {
        Record(service, s => s with { ZoneAfterUnmaximize = on }, "Zone after un-maximize", on, layoutNameIfPerLayout);
        if (on && showNotes)
        {
            alert(L.T("A window you un-maximize now goes back to its spot in the layout."));
        }
    }

    public static void RecordMinimizedBackToSpot(bool on, bool save, LayoutService service) =>
        Record(service, s => s with { MinimizedBackToSpot = on }, "Minimized back to spot", on, null);

    /// <summary>Whether switching to the layout opens its apps that aren't running; written to it with <paramref name="save"/>.</summary>
    public static void RecordRelaunchAppsForLayout(bool on, bool save, string name, LayoutService service)
    {
        if (save && service.Layouts.Load(name) is { } layout && layout.RelaunchMissingApps != on)
        {
            service.Layouts.Save(layout with { RelaunchMissingApps = on });
        }
        AppLog.Info($"Open missing apps for \"{name}\": {(on ? "on" : "off")}");
    }

    private static void Record(LayoutService service, Func<AppSettings, AppSettings> change, string what, bool on, string? layout)
    {
        service.Settings.Save(change(service.Settings.Load()));
        AppLog.Info($"{what}: {(on ? "on" : "off")}{(layout is null ? "" : $" (from \"{layout}\")")}");
    }
}
