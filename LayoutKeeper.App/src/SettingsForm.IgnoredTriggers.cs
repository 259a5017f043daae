/*
 * Builds and refreshes the settings tabs for ignored apps and app triggers, and the row that sets
 * the switcher hotkey. Both refreshes turn open windows, saved layouts and stored entries into
 * candidate rows with IgnoreCandidates.Build. They sort open apps first, then by name, and load
 * each row's icon, preferring an installed app's icon when one matches. When the installed-app
 * list is missing and a row has no open window, an async load starts once and then re-runs the
 * refresh if that tab is still visible. The _loading flag stops check handlers from saving while
 * code sets checks. Every change goes through SaveSettings as a `with` copy of the stored
 * settings.
 */
using LayoutKeeper.Core;

namespace LayoutKeeper.App;

internal sealed partial class SettingsForm : Form
{
    /// <summary>
    /// Rebuilds the ignored list from scratch and ticks each row that any stored ignore entry
    /// matches.
    /// </summary>
    void RefreshIgnored()
    {
        var ignored = _service.Settings.Load().IgnoredApps;
        var snapshots = WindowEnumerator.GetOpenWindows().Select(w => w.Snapshot).ToList();
        var installed = InstalledAppsLoader.Latest;
        var windows = IgnoreCandidates.Build(snapshots, _service.Layouts.LoadAll(), ignored);
        // The load starts only when no list is cached, no load is already running, and at least
        // one row has no open window.
        if (installed is null && !_loadingInstalled
            && windows.Any(c => c.Windows.Count == 0))
        {
            _loadingInstalled = true;
            // The task is discarded; when it finishes, RefreshIgnoredWithInstalledAppsAsync calls
            // this method again if the ignored tab is visible.
            _ = RefreshIgnoredWithInstalledAppsAsync();
        }
        // Descending on a bool puts open apps (true) first, then names follow in current-culture
        // order, ignoring case. For example, an open "Zoom" comes before a closed "Acrobat".
        var rows = windows
            .Select(c => (row: c, name: ShellApps.NameOf(c, installed)))
            .OrderByDescending(r => OpenAppRanks.IsOpenApp(r.row))
            .ThenBy(r => r.name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        // Twenty logical units scaled to the form's DPI, for example 40 pixels at 192 DPI.
        var size = this.LogicalToDeviceUnits(20);
        var icons = new ImageList { ColorDepth = ColorDepth.Depth32Bit, ImageSize = new Size(size, size) };
        // Image index 0 is the generic application icon, which rows keep when no icon of their own
        // loads.
        using (var blank = new Icon(SystemIcons.Application, size, size)) icons.Images.Add(blank.ToBitmap());

        // Keeps IgnoredItemChecked from saving while the Checked values below are set.
        _loading = true;
        _ignoredList.BeginUpdate();
        _ignoredList.Items.Clear();
        // The new image list is attached before the old one is disposed, so the list view never
        // points at a disposed list.
        var previous = _ignoredList.SmallImageList;
        _ignoredList.SmallImageList = icons;
        previous?.Dispose();
        foreach (var (row, name) in rows)
        {
            int image = 0;
            // An installed app that matches the row supplies the icon; otherwise the icon comes
            // from the row itself.
            var installedApp = installed?.FirstOrDefault(app => app.Matches(row));
            var icon = installedApp is not null
                ? ShellApps.IconAt(installedApp.IconSource, size)
                : ShellApps.IconOf(row, size);
            if (icon is { } loaded)
            {
                icons.Images.Add(loaded.ToBitmap());
                // The bitmap was just appended, so its index is the last one.
                image = icons.Images.Count - 1;
            }
            var item = new ListViewItem(name, image)
            {
                Tag = row,
                Checked = row.MatchingEntries(ignored).Count > 0,
            };
            item.SubItems.Add(row.Status);
            _ignoredList.Items.Add(item);
        }
        _ignoredList.EndUpdate();
        _loading = false;
    }

    async Task RefreshIgnoredWithInstalledAppsAsync()
    {
        await InstalledAppsLoader.LoadAsync();
        // The form may close during the await, so nothing is touched once it is disposed.
        if (IsDisposed) return;
        if (_sections.GetValueOrDefault(IgnoredTab) is { Visible: true }) RefreshIgnored();
    }

    /// <summary>
    /// Selects and scrolls to the first row that the given entry matches, then stops. If no row
    /// matches, nothing changes.
    /// </summary>
    void ShowIgnoredEntry(string entry)
    {
        foreach (ListViewItem item in _ignoredList.Items)
            if (item.Tag is IgnoreCandidate chosen
                && chosen.MatchingEntries([entry]).Count > 0)
            {
                item.Selected = true;
                item.EnsureVisible();
                return;
            }
    }

    void IgnoredItemChecked(object? sender, ItemCheckedEventArgs e)
    {
        // Skips check changes made by code during a refresh and those raised while the list view
        // recreates its handle.
        if (_loading || _ignoredList.RecreatingHandle) return;
        if (e.Item?.Tag is not IgnoreCandidate chosen) return;
        // Ticking stores the row's own entry. Unticking removes every stored entry that matches
        // the row, so entries stored in other forms for the same app are removed too.
        if (e.Item.Checked) AddIgnored(chosen.Entry);
        else
        {
            var remove = chosen.MatchingEntries(_service.Settings.Load().IgnoredApps);
            SaveSettings(s => s with
            {
                IgnoredApps = s.IgnoredApps.Except(remove, StringComparer.OrdinalIgnoreCase).ToList(),
            });
        }
        AppLog.Info("Ignored apps: " + e.Item.Text + " " + (e.Item.Checked ? "on" : "off"));
        // A names-only entry also matches other copies of the same program,
        // so refresh every row rather than only the one that was clicked.
        var ignored = _service.Settings.Load().IgnoredApps;
        // Guards these code-set checks so they do not re-enter this handler and save again.
        _loading = true;
        foreach (ListViewItem item in _ignoredList.Items)
            if (item.Tag is IgnoreCandidate row)
                item.Checked = row.MatchingEntries(ignored).Count > 0;
        _loading = false;
    }

    /// <summary>
    /// Returns the settings unchanged when the entry is already stored, in any case. Otherwise it
    /// appends the entry and re-sorts the list, so ["b"] plus "A" becomes ["A", "b"].
    /// </summary>
    void AddIgnored(string entry) => SaveSettings(s =>
        s.IgnoredApps.Contains(entry, StringComparer.OrdinalIgnoreCase)
        ? s
        : s with
        {
            IgnoredApps = s.IgnoredApps.Append(entry).Order(StringComparer.OrdinalIgnoreCase).ToList(),
        });

    /// <summary>
    /// Builds the triggers page: a note and an add button above a scrolling panel that holds
    /// _triggerRows. Its four auto-sized columns take the icon, tick box, layout box and status
    /// that RefreshTriggers adds to each row.
    /// </summary>
    Control BuildTriggersTab()
    {
        _triggerRows.ColumnStyles.Add(new ColumnStyle());
        _triggerRows.ColumnStyles.Add(new ColumnStyle());
        _triggerRows.ColumnStyles.Add(new ColumnStyle());
        _triggerRows.ColumnStyles.Add(new ColumnStyle());
        var scroller = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Theme.Panel };
        // The dark scrollbars need a window handle, so they are applied once the panel's handle
        // exists.
        scroller.HandleCreated += (_, _) => WindowChrome.DarkScrollbars(scroller.Handle);
        scroller.Controls.Add(_triggerRows);
        var add = NewButton(L.T("Add a program..."));
        add.Click += (_, _) =>
        {
            using var picker = new AddProgramForm(
                _service.Settings.Load().AppTriggers.Keys.ToList(),
                L.T("Choose a program"));
            // A chosen program goes to RefreshTriggers, which stores a trigger for it and scrolls
            // to its row.
            if (picker.ShowDialog(this) == DialogResult.OK && picker.ChosenEntry is { } chosen)
                RefreshTriggers(chosen);
        };
        add.MinimumSize = new Size(200, 0);

        // The note column stretches, and the button column fits the button. The second row takes
        // the remaining height, with the scroller spanning both columns.
        var page = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, Padding = new Padding(6),
        };
        page.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        page.ColumnStyles.Add(new ColumnStyle());
        page.RowStyles.Add(new RowStyle());
        page.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        var note = new Label
        {
            Text = L.T("Tick an app and choose a layout: when the app starts, LayoutKeeper switches to that layout. Nothing is closed."),
            AutoSize = true, MaximumSize = new Size(this.LogicalToDeviceUnits(700), 0),
            Margin = new Padding(3, 3, 3, 8),
        };
        add.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        page.Controls.Add(note, 0, 0);
        page.Controls.Add(add, 1, 0);
        page.Controls.Add(scroller, 0, 1);
        page.SetColumnSpan(scroller, 2);
        return page;
    }

    /// <summary>
    /// Rebuilds every trigger row. When `added` is given, it first stores a trigger for that
    /// program and then scrolls to its row.
    /// </summary>
    void RefreshTriggers(string? added = null)
    {
        var settings = _service.Settings.Load();
        var layouts = _service.Layouts.LoadAll();
        var names = layouts.Select(l => l.Name).ToList();
        // Adds a trigger only when there is a layout to point at and the program has none yet. It
        // uses the default layout if it still exists, otherwise the first layout: with default
        // "Work" gone and layouts ["Home", "Games"], it picks "Home".
        if (added is not null && names.Count > 0 && !settings.AppTriggers.ContainsKey(added))
        {
            var defaultLayout = settings.DefaultLayout;
            SetTrigger(added, defaultLayout is not null
                && names.Contains(defaultLayout, StringComparer.OrdinalIgnoreCase)
                ? defaultLayout
                : names[0]);
        }
        // Loaded again because SetTrigger may have just saved a new trigger.
        var triggers = _service.Settings.Load().AppTriggers;
        var snapshots = WindowEnumerator.GetOpenWindows()
            .Select(c => c.Snapshot)
            .ToList();
        var candidates = IgnoreCandidates.Build(snapshots, layouts, [.. triggers.Keys]);
        var installed = InstalledAppsLoader.Latest;
        if (installed is null && !_loadingInstalled
            && candidates.Any(c => c.Windows.Count == 0))
        {
            _loadingInstalled = true;
            _ = RefreshTriggersWithInstalledAppsAsync();
        }
        // Leaves out any candidate with a window whose executable file name matches this
        // process's, ignoring case. Candidates with no windows stay.
        var rows = candidates
            .Where(r => !r.Windows.Any(w =>
                string.Equals(Path.GetFileName(w.ProcessPath), Path.GetFileName(Environment.ProcessPath),
                    StringComparison.OrdinalIgnoreCase)))
            .Select(r => (row: r, name: ShellApps.NameOf(r, installed)))
            .OrderByDescending(r => OpenAppRanks.IsOpenApp(r.row))
            .ThenBy(r => r.name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        var size = this.LogicalToDeviceUnits(20);
        _triggerRows.SuspendLayout();
        // Controls.Clear only detaches the old controls, so they are disposed first to free their
        // handles and images.
        foreach (var previous in _triggerRows.Controls.Cast<Control>().ToList()) previous.Dispose();
        _triggerRows.Controls.Clear();
        _triggerRows.RowStyles.Clear();
        _triggerRows.RowCount = 0;
        Control? scrollTarget = null;

        foreach (var (row, name) in rows)
        {
            // The stored trigger key matching this row, which can differ from row.Entry; null
            // means the row is unticked.
            var key = TriggerKeyFor(row);
            var icon = new PictureBox
            {
                Size = new Size(size, size), SizeMode = PictureBoxSizeMode.Zoom,
                Anchor = AnchorStyles.Left, Margin = new Padding(3, 4, 0, 4),
            };
            var installedApp = installed?.FirstOrDefault(app => app.Matches(row));
            var shellIcon = installedApp is not null
                ? ShellApps.IconAt(installedApp.IconSource, size)
                : ShellApps.IconOf(row, size);
            if (shellIcon is { } art) icon.Image = art.ToBitmap();
            var check = new ThemedCheck
            {
                Text = name, AutoSize = true, Checked = key is not null,
                Anchor = AnchorStyles.Left,
                AccessibleName = L.T("Trigger {0}", name),
                Margin = new Padding(6, 4, 12, 4),
            };
            var picker = new ThemedCombo
            {
                DropDownStyle = ComboBoxStyle.DropDownList, Width = this.LogicalToDeviceUnits(220),
                FlatStyle = FlatStyle.Flat, BackColor = Theme.Field, ForeColor = Theme.Text,
                Enabled = key is not null,
                AccessibleName = L.T("Layout for {0}", name),
                Anchor = AnchorStyles.Left,
                Margin = new Padding(3, 3, 12, 3),
            };
            picker.Items.AddRange(names.Cast<object>().ToArray());
            // Picks the list's own name that matches the stored layout, ignoring case. If that
            // layout no longer exists, the result is null and the box shows nothing.
            picker.SelectedItem = key is not null
                ? names.FirstOrDefault(n => string.Equals(triggers[key], n, StringComparison.OrdinalIgnoreCase))
                : null;
            var status = new Label
            {
                Text = row.Status, AutoSize = true, ForeColor = Theme.SoftText,
                Anchor = AnchorStyles.Left, Margin = new Padding(3, 6, 3, 3),
                UseCompatibleTextRendering = false,
            };
            // A width of 0 leaves the width unlimited, while the height limit keeps the status to
            // one line.
            status.MaximumSize = new Size(0, status.PreferredHeight);
            // Edits reuse the stored key when there is one, so they update that trigger instead of
            // adding a second one.
            var entry = key ?? row.Entry;
            check.CheckedChanged += (_, _) =>
            {
                picker.Enabled = check.Checked;
                if (check.Checked && picker.SelectedItem is string chosen)
                    SetTrigger(entry, chosen);
                else if (check.Checked)
                {
                    // Ticking with no layout chosen shows the first one, if any, in the box it
                    // enables; a selection set in code does not save, so the row is saved when
                    // a layout is chosen there.
                    if (picker.Items.Count > 0) picker.SelectedIndex = 0;
                }
                else SaveSettings(s => s with
                {
                    AppTriggers = s.AppTriggers.Where(t => t.Key != entry)
                        .ToDictionary(t => t.Key, t => t.Value, StringComparer.OrdinalIgnoreCase),
                });
            };
            // SelectionChangeCommitted fires only for a user's choice, not for SelectedIndex set
            // in code. The choice is saved only while the row is ticked.
            picker.SelectionChangeCommitted += (_, _) =>
            {
                if (picker.SelectedItem is string chosen && check.Checked) SetTrigger(entry, chosen);
            };
            // The post-increment yields the old count as this row's index and grows RowCount by
            // one.
            int rowIndex = _triggerRows.RowCount++;
            _triggerRows.RowStyles.Add(new RowStyle());
            _triggerRows.Controls.Add(icon, 0, rowIndex);
            _triggerRows.Controls.Add(check, 1, rowIndex);
            _triggerRows.Controls.Add(picker, 2, rowIndex);
            _triggerRows.Controls.Add(status, 3, rowIndex);
            // Remembers the row of the program just added, so it can be scrolled into view once
            // layout resumes.
            if (added is not null && row.MatchingEntries([added]).Count > 0) scrollTarget = check;
        }
        _triggerRows.ResumeLayout();
        // Scrolling waits until ResumeLayout, so the target's position is final.
        if (scrollTarget is not null && _triggerRows.Parent is ScrollableControl scroller)
            scroller.ScrollControlIntoView(scrollTarget);
    }

    /// <summary>The stored trigger that stands for this row's app, or null when it has none.</summary>
    string? TriggerKeyFor(IgnoreCandidate row) =>
        _service.Settings.Load().AppTriggers.Keys.FirstOrDefault(k => row.MatchingEntries([k]).Count > 0);

    /// <summary>
    /// Copies the triggers into a new case-insensitive dictionary, so the loaded settings are never
    /// changed in place. The indexer then replaces any existing trigger whose key differs only in
    /// case.
    /// </summary>
    void SetTrigger(string entry, string layout) => SaveSettings(s =>
    {
        var triggers = s.AppTriggers.ToDictionary(t => t.Key, t => t.Value,
            StringComparer.OrdinalIgnoreCase);
        triggers[entry] = layout;
        return s with { AppTriggers = triggers };
    });

    async Task RefreshTriggersWithInstalledAppsAsync()
    {
        await InstalledAppsLoader.LoadAsync();
        // Same disposal guard as the ignored tab's load.
        if (IsDisposed) return;
        if (_sections.GetValueOrDefault(TriggersTab) is { Visible: true }) RefreshTriggers();
    }

    Control BuildSwitcherRow()
    {
        // Each change of the hotkey box is checked and saved at once.
        _switcherBox.ValueChanged += (_, _) => ChooseSwitcherHotkey();
        var row = new SettingRow(L.T("LK Hotkey"),
            L.T("One key that brings up all your layouts."), _switcherBox,
            L.T("Brings up your layouts to choose from. Click the box and press keys; Backspace turns it off."), _windowTips, true);
        var stack = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown, AutoSize = true,
            WrapContents = false, Margin = Padding.Empty,
        };
        stack.Controls.AddRange(new[] { (Control)row, _switcherProblem });
        // The stack holds the setting row above the _switcherProblem label and is kept in
        // _switcherRow.
        return _switcherRow = stack;
    }

    /// <summary>Saves the chosen switcher key, reverting it if it clashes with a
    /// layout's own hotkey or with one Windows or another app already owns.</summary>
    void ChooseSwitcherHotkey()
    {
        // LoadSettings writes the box and raises ValueChanged, so this return stops that write
        // from saving again.
        if (_loading) return;
        var store = new SettingsStore(null);
        // Read before saving, so the value can be restored if the new key cannot be registered.
        var previous = store.Load().SwitcherHotkey;
        string? hotkey = _switcherBox.Value?.ToString();
        // A layout with exactly the same hotkey string counts as a clash.
        if (hotkey is not null
            && _service.Layouts.LoadAll().FirstOrDefault(l => l.Hotkey == hotkey) is { } takenBy)
        {
            ShowError(L.T("{0} already restores \"{1}\". Choose a different hotkey.", hotkey, takenBy.Name));
            // Reloading puts the stored key back in the box, undoing the rejected choice.
            LoadSettings();
            return;
        }
        // A cleared box is stored as an empty string.
        store.Save(store.Load() with { SwitcherHotkey = hotkey ?? "" });
        LoadSettings();
        // _reloadHotkeys returns the hotkeys that could not be registered; when it lists the new
        // key, another program owns it, so the previous value is restored and registration
        // reloaded again. A cleared key is only reloaded, so the old one is let go.
        if (hotkey is null)
        {
            _reloadHotkeys();
            return;
        }
        if (!_reloadHotkeys().Contains(hotkey)) return;
        // Restores the value read before the save, reloads the box and registers hotkeys again
        // with the old key.
        store.Save(store.Load() with { SwitcherHotkey = previous });
        LoadSettings();
        _reloadHotkeys();
        ShowError(L.T("{0} is already used by another app. Choose a different hotkey.", hotkey));
    }
}
