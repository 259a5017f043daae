/*
 * Carries out the actions on the selected layout (shortcut, export, import, overwrite, undo of
 * automatic updates, rename, delete, hotkey, relaunch toggle) and builds the Remote, Start Up Apps
 * and Ignored Apps pages. Each layout action reads the selection first and returns quietly when
 * nothing is selected, then refreshes the list by name so that layout stays selected. A hotkey
 * choice is checked against other bindings, saved, and then re-registered through _reloadHotkeys;
 * if the combination comes back in what that call returns, the choice is undone. The shared
 * _loading flag is raised whenever controls are filled from code, so their change handlers don't
 * write settings or switch startup apps.
 */
namespace LayoutKeeper.App;

using LayoutKeeper.Core;

internal sealed partial class SettingsForm : Form
{
    void CreateShortcut()
    {
        // SelectedLayoutName returns null when no layout is selected, and each action below
        // returns at once in that case.
        string? name = SelectedLayoutName();
        if (name is null) return;
        try
        {
            string path = LayoutShortcut.Create(name);
            AppLog.Info($"Created desktop shortcut for \"{name}\"");
            // The message names the shortcut by the file name LayoutShortcut.Create returned,
            // without its extension, which need not match the layout's name.
            ThemedMessage.Show(this,
                L.T("Double-click \"{0}\" on your desktop to restore \"{1}\".",
                    Path.GetFileNameWithoutExtension(path), name),
                "LayoutKeeper", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or System.Runtime.InteropServices.COMException or NotImplementedException)
        {
            // Only these five exception types become a message; any other exception from creating
            // the shortcut is not caught here.
            ShowError(L.T("Couldn't create the shortcut: {0}", ex.Message));
        }
    }

    void ExportSelected()
    {
        Layout? layout = SelectedLayout();
        if (layout is null) return;
        // Each character that can't be in a file name becomes '_' in the suggested name; for
        // example, "Home/Work" is offered as "Home_Work.layoutkeeper.json".
        char[] invalid = Path.GetInvalidFileNameChars();
        using var dialog = new SaveFileDialog
        {
            Title = L.T("Export layout"),
            Filter = L.T("LayoutKeeper layouts (*.layoutkeeper.json)") + "|*.layoutkeeper.json|" + L.T("All files (*.*)") + "|*.*",
            FileName = new string(layout.Name.Select(c => Array.IndexOf(invalid, c) >= 0 ? '_' : c).ToArray()) + ".layoutkeeper.json",
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // Only I/O and access errors are reported; the user can still pick a path in the dialog
        // that fails for other reasons, and those are not caught here.
        try { _service.Export(layout, dialog.FileName); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowError(L.T("Couldn't export the layout: {0}", ex.Message));
        }
    }

    void ImportLayouts()
    {
        using var dialog = new OpenFileDialog
        {
            Title = L.T("Import layouts"),
            Filter = L.T("LayoutKeeper layouts (*.layoutkeeper.json;*.json)") + "|*.layoutkeeper.json;*.json|" + L.T("All files (*.*)") + "|*.*",
            Multiselect = true,
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // Holds the name of the most recent file that imported successfully, so the list selects
        // it; it stays null when every file fails.
        string? last = null;
        var errors = new List<string>();
        foreach (string path in dialog.FileNames)
        {
            // Each file is imported on its own, so one unreadable or invalid file is recorded and
            // the remaining files are still imported.
            try { last = _service.Import(path).Name; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                errors.Add(ex.Message);
            }
        }
        // The list is refreshed even when every import failed, and the errors are then shown
        // together as one message, one per line.
        RefreshLayouts(last);
        if (errors.Count > 0) ShowError(string.Join("\n", errors));
    }

    async void OverwriteSelected()
    {
        string? name = SelectedLayoutName();
        if (name is null) return;

        // A protected layout answers its own question first: overwrite it, save a new one, or keep
        // it just as it is.
        if (_service.IsProtected(name))
        {
            // Any answer other than Unlocked stops here, so a protected layout is only overwritten
            // once it has been unlocked.
            if (SaveFlow.AskAboutProtected(this, _service, name) != ProtectedAnswer.Unlocked) return;
            ShowProtected(name, false);
        }
        if (!SaveFlow.ConfirmOverwrite(this, name)) return;

        // Steps run in this order: save the open windows under the name, tie the layout to the
        // current monitors, refresh the list, then wait for the picture before showing the result.
        Layout layout = _service.SaveCurrent(name);
        _service.RememberForCurrentMonitors(name);
        RefreshLayouts(name);
        // Taking the picture is awaited, so ShowUpdatedLayout runs only after it finishes, while
        // the window stays responsive.
        await LayoutPicture.TakeAsync(_service, layout);
        ShowUpdatedLayout(layout);
    }

    void UndoAutomaticUpdates()
    {
        string? name = SelectedLayoutName();
        // RestoreBackup returns null when there is no backup for the layout, and then nothing
        // changes.
        Layout? restored = name is null ? null : _service.Layouts.RestoreBackup(name);
        if (restored is null) return;
        AppLog.Info($"Auto-update: undone for \"{name}\"");
        RefreshLayouts(name);
        // The list is refreshed before the restored layout is applied through _restore.
        _restore(restored);
    }

    void RenameSelected()
    {
        string? name = SelectedLayoutName();
        if (name is null) return;

        using var dialog = new TextPromptDialog(L.T("Rename layout"), L.T("New name:"), name, Array.Empty<string>(), L.T("Rename"));
        // Cancelling, or confirming the same name, leaves everything as it was.
        if (dialog.ShowDialog(this) != DialogResult.OK || dialog.Value == name) return;
        try
        {
            // The list then selects the name the service returns rather than the typed text, and
            // hotkeys and settings are reloaded after the rename.
            Layout renamed = _service.Rename(name, dialog.Value);
            _reloadHotkeys();
            LoadSettings();
            RefreshLayouts(renamed.Name);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowError(ex.Message);
        }
    }

    void DeleteSelected()
    {
        string? name = SelectedLayoutName();
        if (name is null) return;
        // The delete only goes ahead once the user confirms; none of the steps after it catch an
        // exception.
        if (!Confirm(L.T("Delete the saved layout \"{0}\"? This can't be undone.", name))) return;

        _service.Delete(name);
        _reloadHotkeys();
        LoadSettings();
        RefreshLayouts();
    }

    void ChooseHotkey()
    {
        Layout? layout = SelectedLayout();
        if (layout is null) return;

        string layoutName = layout.Name;
        // The current hotkey is shown only if it parses; a missing or unreadable one opens the
        // dialog empty.
        var dialog = new HotkeyDialog(layoutName, Hotkey.TryParse(layout.Hotkey, out Hotkey current) ? current : null);
        try
        {
            // An early return here still disposes the dialog, because disposal happens in the
            // finally block.
            if (dialog.ShowDialog(this) != DialogResult.OK) return;

            // A null Value means the hotkey was cleared; the checks below then pass and null is
            // saved.
            string? hotkey = dialog.Value?.ToString();
            Layout? existing = hotkey is null ? null : _service.Layouts.LoadAll()
                .FirstOrDefault(l => l.Name != layout.Name && l.Hotkey == hotkey);
            if (existing is not null)
            {
                ShowError(L.T("{0} already restores \"{1}\". Choose a different hotkey.", hotkey!, existing.Name));
                return;
            }

            if (hotkey is not null && hotkey == LayoutSwitcher.HotkeyInEffect(new SettingsStore().Load()))
            {
                ShowError(L.T("{0} is the LK Hotkey, which brings up your layouts. Choose a different hotkey.", hotkey));
                return;
            }

            // Saved before re-registering, and the collection _reloadHotkeys returns is then
            // checked for the new combination.
            _service.Layouts.Save(layout with { Hotkey = hotkey });
            // The newly chosen combination must register; if another program already owns it, undo the
            // choice and report the conflict.
            if (hotkey is not null && _reloadHotkeys().Contains(hotkey))
            {
                // On a conflict the layout is saved with no hotkey at all, and the bindings are
                // registered again without it.
                _service.Layouts.Save(layout with { Hotkey = null });
                _reloadHotkeys();
                ShowError(L.T("{0} is already used by another app. Choose a different hotkey.", hotkey));
            }
            else if (hotkey is null)
            {
                // A cleared hotkey still needs a reload so the old combination is released; a
                // hotkey that registered was already reloaded by the check above.
                _reloadHotkeys();
            }
            RefreshLayouts(layout.Name);
            LoadSettings();
        }
        finally
        {
            dialog.Dispose();
        }
    }

    void ToggleRelaunch()
    {
        Layout? layout = SelectedLayout();
        if (layout is null) return;
        // Saves a copy of the layout with the relaunch flag flipped, then reselects it.
        _service.Layouts.Save(layout with { RelaunchMissingApps = !layout.RelaunchMissingApps });
        RefreshLayouts(layout.Name);
    }

    // ---- Remote: show another PC as part of a layout ----

    Control BuildRemoteTab()
    {
        // The browser is looked up once to enable the buttons and choose the label text.
        string? browser = RemoteDesktop.FindBrowser();

        var sharing = new ThemedButton(L.T("Set up..."))
        {
            Enabled = browser is not null,
        };
        sharing.Click += (_, _) =>
        {
            // Looked up again on each click, so a browser that is no longer found opens nothing.
            string? found = RemoteDesktop.FindBrowser();
            if (found is not null) RemoteDesktop.Open(found);
        };

        var place = new ThemedButton(L.T("Put it on a screen..."))
        {
            Enabled = browser is not null,
        };
        // Opens the layout builder with the default layout first; with no layouts saved,
        // FirstOrDefault gives null.
        place.Click += (_, _) => ShowLayoutBuilder(_service.LoadAllDefaultFirst().FirstOrDefault());

        var actions = new FlowLayoutPanel
        {
            AutoSize = true,
            WrapContents = false,
            Margin = new Padding(0, 10, 0, 10),
        };
        actions.Controls.AddRange(new Control[] { sharing, place });

        var panel = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Padding = new Padding(3),
        };
        panel.Controls.AddRange(new Control[] {
            new Label
            {
                Text = browser is null
                    ? L.T("This needs Google Chrome or Microsoft Edge.")
                    : L.T("Show another PC on one of your screens, as part of a layout. Sign in with your Google account in the window that opens. LayoutKeeper never sees your sign-in or PIN."),
                AutoSize = true,
                MaximumSize = new Size(620, 0),
            },
            actions,
            new Label
            {
                Text = L.T("Works with Chrome Remote Desktop. LayoutKeeper isn't affiliated with Google."),
                AutoSize = true,
                MaximumSize = new Size(620, 0),
                ForeColor = Theme.SoftText,
            },
            BuildRemotePrivacy() });
        return panel;
    }

    /// <summary>
    /// Privacy for your own remote desktops: disconnecting them when you're away, and a hotkey that
    /// covers the remote screen. Each is its own setting.
    /// </summary>
    Control BuildRemotePrivacy()
    {
        // Items are added in AwayChoices order, which lets a SelectedIndex be used directly as an
        // index into AwayChoices below.
        foreach (int minutes in RemotePrivacy.AwayChoices)
            _remoteAwayMinutes.Items.Add(L.T("{0} minutes", minutes));

        _remoteAwayBox.CheckedChanged += (_, _) =>
        {
            // Skipped while _loading, so filling the checkbox from saved settings doesn't save
            // them again.
            if (!_loading) SaveSettings(s => s with { DisconnectRemoteWhenAway = _remoteAwayBox.Checked });
        };
        _remoteAwayMinutes.SelectionChangeCommitted += (_, _) =>
        {
            // SelectionChangeCommitted is raised by a user's choice, and an index of -1, meaning
            // no item, saves nothing.
            if (!_loading && _remoteAwayMinutes.SelectedIndex >= 0)
                SaveSettings(s => s with { RemoteAwayMinutes = RemotePrivacy.AwayChoices[_remoteAwayMinutes.SelectedIndex] });
        };

        // Every value change, including Backspace clearing the box, goes through
        // ChooseCoverHotkey.
        _coverBox.ValueChanged += (_, _) => ChooseCoverHotkey();

        var when = new FlowLayoutPanel
        {
            AutoSize = true,
            WrapContents = false,
            Margin = new Padding(20, 0, 0, 6),
        };
        when.Controls.AddRange(new Control[] {
            new Label { Text = L.T("Away after"), AutoSize = true, Margin = new Padding(3, 6, 6, 3) },
            _remoteAwayMinutes });

        var hotkey = new FlowLayoutPanel
        {
            AutoSize = true,
            WrapContents = false,
            Margin = new Padding(0, 4, 0, 2),
        };
        hotkey.Controls.AddRange(new Control[] {
            new Label { Text = L.T("Privacy cover"), AutoSize = true, Font = new Font(Font, FontStyle.Bold), Margin = new Padding(3, 6, 0, 3) },
            _coverBox,
            new Label
            {
                Text = L.T("Covers the remote screen; press it again to show it. Click the box and press keys, for example Ctrl+Alt+H; Backspace turns it off."),
                AutoSize = true,
                MaximumSize = new Size(420, 0),
                ForeColor = Theme.SoftText,
                Margin = new Padding(0, 6, 3, 3),
            } });

        var panel = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            Margin = new Padding(0, 18, 0, 0),
        };
        panel.Controls.AddRange(new Control[] {
            new Label
            {
                Text = L.T("Privacy"),
                AutoSize = true,
                Font = new Font(Font.FontFamily, Font.Size * 1.2f, FontStyle.Bold),
                Margin = new Padding(3, 0, 3, 6),
            },
            _remoteAwayBox,
            when,
            hotkey,
            new Label
            {
                Text = L.T("The privacy cover hides the remote screen from people nearby. To protect it, lock your PC (Win+L) or let LayoutKeeper disconnect it when you're away."),
                AutoSize = true,
                MaximumSize = new Size(620, 0),
                ForeColor = Theme.SoftText,
                Margin = new Padding(3, 6, 3, 3),
            } });
        return panel;
    }

    void ChooseCoverHotkey()
    {
        if (_loading) return;
        // The saved combination before this change, kept so it can be put back if registration
        // fails.
        string before = _service.Settings.Load().PrivacyCoverHotkey;

        // One binding per combination, across everything LayoutKeeper registers for you.
        string? hotkey = _coverBox.Value?.ToString();
        if (hotkey is not null)
        {
            // Unlike a layout's own hotkey, no layout is excluded here, so any layout already
            // bound to the combination blocks it.
            Layout? existing = _service.Layouts.LoadAll()
                .FirstOrDefault(l => l.Hotkey == hotkey);
            if (existing is not null)
            {
                ShowError(L.T("{0} already restores \"{1}\". Choose a different hotkey.", hotkey, existing.Name));
                // Each refusal reloads settings, which puts the box back to the saved combination.
                LoadSettings();
                return;
            }
        }
        if (hotkey is not null && hotkey == LayoutSwitcher.HotkeyInEffect(new SettingsStore().Load()))
        {
            ShowError(L.T("{0} is the LK Hotkey. Choose a different hotkey.", hotkey));
            LoadSettings();
            return;
        }
        // A combination that doesn't parse skips this check and goes on to be saved.
        if (hotkey is not null && Hotkey.TryParse(hotkey, out Hotkey chosen) && HotkeyRegistration.TypesCharacter(chosen))
        {
            ShowError(L.T("{0} types a letter on this keyboard. Choose a different hotkey.", hotkey));
            LoadSettings();
            return;
        }

        // Saved first, so the reload below registers the new combination.
        SaveSettings(s => s with { PrivacyCoverHotkey = hotkey });

        // The newly chosen combination must register; if another program already owns it, undo the
        // choice and report the conflict, as for a layout's hotkey.
        if (hotkey is not null && _reloadHotkeys().Contains(hotkey))
        {
            // Here the rollback restores the previous combination, and the reload registers it
            // again.
            SaveSettings(s => s with { PrivacyCoverHotkey = before });
            _reloadHotkeys();
            ShowError(L.T("{0} is already used by another app. Choose a different hotkey.", hotkey));
        }
        else if (hotkey is null)
        {
            _reloadHotkeys();
        }
    }

    // ---- Startup apps: what Windows starts when you sign in ----

    Control BuildStartupTab()
    {
        // Column widths are given in logical pixels and scaled to the window's DPI.
        _startupList.Columns.Add(L.T("App"), this.LogicalToDeviceUnits(170));
        _startupList.Columns.Add(L.T("Starts for"), this.LogicalToDeviceUnits(90));
        _startupList.Columns.Add(L.T("Reopened by layout"), this.LogicalToDeviceUnits(150));
        // ItemCheck is raised before a tick changes, which lets the handler cancel the change.
        _startupList.ItemCheck += StartupItemCheck;

        var refresh = NewButton(L.T("Refresh"));
        refresh.Click += (_, _) => RefreshStartup();

        var settings = NewButton(L.T("Windows startup settings..."));
        settings.Click += (_, _) => OpenWindowsStartupSettings();

        var column = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            Dock = DockStyle.Fill,
        };
        column.Controls.AddRange(new Control[] { refresh, settings });
        // Both buttons get the same minimum width so the column lines up.
        foreach (Control control in column.Controls) control.MinimumSize = new Size(200, 0);

        var explain = new Label
        {
            Text = L.T("Apps Windows starts when you sign in. Untick one to stop it starting by itself; it stays installed and you can still open it. \"Reopened by layout\" means LayoutKeeper already starts it in its place when that layout is restored, so Windows doesn't need to."),
            AutoSize = true,
            MaximumSize = new Size(540, 0),
            Margin = new Padding(3, 3, 3, 8),
        };

        var table = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 2,
            Padding = new Padding(6),
        };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        table.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        table.Controls.Add(explain, 0, 0);
        table.SetColumnSpan(explain, 2);
        table.Controls.Add(_startupList, 0, 1);
        table.Controls.Add(column, 1, 1);

        // Rebuilt the moment the page is shown, so anything installed or uninstalled since appears and
        // nothing is shown from an earlier visit.
        table.VisibleChanged += (_, _) => { if (table.Visible) RefreshStartup(); };
        return table;
    }

    void RefreshStartup()
    {
        // Which layouts reopen each app, so the list can name them.
        IReadOnlyList<Layout> layouts = _service.Layouts.LoadAll();

        // Suspend the checkbox events while the items are rebuilt, so a mere refresh doesn't switch
        // any startup setting.
        _loading = true;
        // BeginUpdate and EndUpdate keep the list from redrawing for each added item.
        _startupList.BeginUpdate();
        _startupList.Items.Clear();
        foreach (StartupApp app in _startupApps.List())
        {
            var item = new ListViewItem(app.Name) { Tag = app, Checked = app.Enabled };
            // A Store app is shown as such whether or not it starts for all users; other apps show
            // Everyone or Just you.
            item.SubItems.Add(app.Source == StartupSource.StoreApp
                ? L.T("Store app")
                : app.AllUsers ? L.T("Everyone") : L.T("Just you"));
            // The column lists the layouts that reopen this app, comma-separated, and stays empty
            // when none do.
            item.SubItems.Add(string.Join(", ", StartupApps.LayoutsThatReopen(app, layouts)));
            _startupList.Items.Add(item);
        }
        _startupList.EndUpdate();
        _loading = false;
    }

    void StartupItemCheck(object? sender, ItemCheckEventArgs e)
    {
        // Ticks raised while the list recreates its handle are not user changes and are ignored.
        if (_loading || _startupList.RecreatingHandle) return;
        if (_startupList.Items[e.Index].Tag is not StartupApp app) return;
        bool enabled = e.NewValue == CheckState.Checked;

        // While a switch is waiting on the permission prompt, any further change is refused.
        if (_switchingStartup)
        {
            // Setting NewValue back to CurrentValue cancels the tick before the list shows it.
            e.NewValue = e.CurrentValue;
            return;
        }

        if (!app.CanSwitch)
        {
            // Windows only lets these be switched in its own settings, so the tick stays as it was.
            e.NewValue = e.CurrentValue;
            if (Confirm(L.T("{0} is a Microsoft Store app; Windows only lets you switch it in Settings > Apps > Startup. Open it?", app.Name)))
                OpenWindowsStartupSettings();
            return;
        }

        try
        {
            _startupApps.SetEnabled(app, enabled);
            // The item's tag is replaced with a copy holding the new state, so later reads see
            // what was set.
            _startupList.Items[e.Index].Tag = app with { Enabled = enabled };
            AppLog.Info($"Startup apps: {app.Name} {(enabled ? "on" : "off")}");
        }
        catch (UnauthorizedAccessException) when (app.AllUsers)
        {
            // The handler refuses the checkbox's own change; the change is made instead with an
            // administrator's permission, after asking first.
            e.NewValue = e.CurrentValue;
            // The call is not awaited: this handler returns at once and the tick stays unchanged
            // until the switch succeeds.
            SwitchWithPermissionAsync(_startupList.Items[e.Index], app, enabled);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            e.NewValue = e.CurrentValue;
            ShowError(L.T("Couldn't switch {0}: {1}", app.Name, ex.Message));
        }
    }

    /// <summary>Makes a switch that needs an administrator's permission, after asking first.</summary>
    async Task SwitchWithPermissionAsync(ListViewItem item, StartupApp app, bool enabled)
    {
        // Set for as long as the permission prompt may be open, so StartupItemCheck refuses other
        // ticks meanwhile.
        _switchingStartup = true;
        ElevationResult result = await StartupElevation.SwitchAsync(app, enabled);
        _switchingStartup = false;
        if (IsDisposed) return;   // the window was closed while waiting on the permission prompt

        switch (result)
        {
            case ElevationResult.Done:
                // Raised so setting Checked from code here doesn't run StartupItemCheck and try
                // the switch again.
                _loading = true;
                item.Checked = enabled;
                item.Tag = app with { Enabled = enabled };
                _loading = false;
                AppLog.Info($"Startup apps: {app.Name} {(enabled ? "on" : "off")} (with administrator permission)");
                break;
            // A declined prompt is only logged; the tick keeps its earlier state.
            case ElevationResult.Declined:
                AppLog.Info($"Startup apps: permission declined for {app.Name}");
                break;
            // Any other result tells the user the switch failed and points to Task Manager.
            default:
                ShowError(L.T("Couldn't switch {0}. It starts for everyone who uses this PC, so it needs an administrator's permission. You can also try Task Manager > Startup apps.", app.Name));
                break;
        }
    }

    static void OpenWindowsStartupSettings()
    {
        // The ms-settings address opens through the shell; any process handle returned is released
        // at once.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ms-settings:startupapps") { UseShellExecute = true })?.Dispose();
    }

    // ---- Apps LayoutKeeper ignores ----

    Control BuildIgnoredTab()
    {
        // Widths are in logical pixels, scaled to the window's DPI.
        _ignoredList.Columns.Add(L.T("App"), this.LogicalToDeviceUnits(235));
        _ignoredList.Columns.Add(L.T("Where"), this.LogicalToDeviceUnits(205));
        // ItemChecked is raised after a tick has changed, unlike the ItemCheck used by the startup
        // list.
        _ignoredList.ItemChecked += IgnoredItemChecked;

        var add = NewButton(L.T("Add a program..."));
        add.Click += (_, _) =>
        {
            // The picker is given the current ignored list.
            using var picker = new AddProgramForm(_service.Settings.Load().IgnoredApps);
            // The page's popup owns the picker when there is one; otherwise this window does.
            if (picker.ShowDialog(_pagePopup ?? this) == DialogResult.OK && picker.ChosenEntry is { } entry)
            {
                // The entry is added, the list rebuilt, and the new entry then shown in it.
                AddIgnored(entry);
                RefreshIgnored();
                ShowIgnoredEntry(entry);
            }
        };
        add.MinimumSize = new Size(200, 0);

        // Ignored apps sit in the list, with Add beside it.
        var table = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 2,
            Padding = new Padding(6),
        };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        table.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        var note = new Label
        {
            Text = L.T("LayoutKeeper never saves, moves or relaunches the apps you tick."),
            AutoSize = true,
            Margin = new Padding(3, 3, 3, 8),
        };
        table.Controls.Add(note, 0, 0);
        table.SetColumnSpan(note, 2);
        table.Controls.Add(_ignoredList, 0, 1);
        // The Add button sits in the second column beside the list, and the note above spans both
        // columns.
        table.Controls.Add(add, 1, 1);
        return table;
    }
}
