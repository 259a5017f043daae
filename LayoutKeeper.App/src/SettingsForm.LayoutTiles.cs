/*
 * Keeps the settings window's list of layout rows in step with the layout service. RefreshLayouts
 * rebuilds every row, each a Panel named after its layout that holds a LayoutTile and a
 * MonitorPreview; the buttons on those controls call back into the toggle, reload and wizard
 * methods here, and those methods usually refresh only one row's preview through
 * ShowUpdatedLayout. Dragging starts in AllowDragging with a LayoutDrag payload. Every part of a
 * row feeds DragOverTiles, which draws the drop line and scrolls, and DropTile, which moves the
 * layout and rebuilds the list. The gear menu records _activeLayout for the selected-layout
 * commands, and the order fields recorded during a refresh let IsStrayClick discard clicks that
 * land on a tile that has just moved.
 */
namespace LayoutKeeper.App;

using LayoutKeeper.Core;

// The layout picker: every layout as a tile with a live picture, each with a gear menu for switching,
// renaming, rebuilding, editing and deleting.
internal sealed partial class SettingsForm : Form
{
    public void RefreshLayouts(string? select = null)
    {
        _service.AssignColors();
        var layouts = _service.LoadAllDefaultFirst();
        var defaultName = _service.DefaultLayout;
        var shownNames = layouts.Select(l => l.Name).ToList();
        // Order changes are shown without the mouse being moved, so the next tile appears under a
        // mouse parked where the last one was; remember where the mouse was for those moments
        // (IsStrayClick).
        if (_shownOrder is not null && !_shownOrder.SequenceEqual(shownNames))
        {
            // The first refresh, where _shownOrder is still null, and any refresh that keeps the
            // same order leave the stray-click window alone; only a real change of order restarts
            // it.
            _reorderedAtMouse = Cursor.Position;
            _reorderedAt = DateTime.UtcNow;
        }

        _shownOrder = shownNames;
        AppLog.Info($"Settings: listing {layouts.Count} layout(s) from {_service.Layouts.LayoutsDirectory}");
        _tiles.SuspendLayout();
        // The children are copied before Clear because Clear only detaches them. Each old row is
        // then disposed, except the shared _noLayouts placeholder, which is added back whenever
        // the list is empty.
        var oldChildren = _tiles.Controls.Cast<Control>().ToList();
        _tiles.Controls.Clear();
        foreach (var control in oldChildren.Where(c => !ReferenceEquals(c, _noLayouts)))
            control.Dispose();

        if (layouts.Count == 0)
            _tiles.Controls.Add(_noLayouts);

        foreach (var layout in layouts)
            _tiles.Controls.Add(BuildTileRow(layout, IsDefault(layout.Name, defaultName)));

        // Pairing this with SuspendLayout lets the panel lay out once after all rows are in,
        // instead of once per added row.
        _tiles.ResumeLayout(performLayout: true);

        // These steps run only after layout resumes because they read the final sizes;
        // FitTileRows, for one, widens each row to the panel's client width.
        AlignLayoutActions();
        FitTileRows();
        FitToLayouts();

        // The layout just edited, if any, is brought back into view.
        if (select is not null && _tiles.Controls.Cast<Control>().FirstOrDefault(c => c.Name == select) is { } chosen)
            _tiles.ScrollControlIntoView(chosen);
        // Updating needs a default layout, so the button is disabled while none is set.
        _updateButton.Enabled = defaultName is not null;
    }

    public void ShowUpdatedLayout(Layout layout)
    {
        // Callers can reach this after an await, such as a finished screenshot, and by then the
        // window may be closed.
        if (IsDisposed)
            return;

        // Unlike the selection scroll in RefreshLayouts, this lookup ignores case. It changes only
        // the preview picture, so tile, pin and menu state stay as they were.
        var row = _tiles.Controls.Cast<Control>().FirstOrDefault(c => string.Equals(c.Name, layout.Name, StringComparison.OrdinalIgnoreCase));
        if (row is null)
            return;

        row.Controls.OfType<MonitorPreview>().FirstOrDefault()?.ShowLayout(layout, LayoutPicture.Load(_service, layout));
    }

    /// <summary>
    /// Returns logical units, which BuildTileRow scales to the display. Any layout whose monitors
    /// form more than one preview row gets 160. A single row gets 104 when screenshots are on and
    /// the pin shows, and 84 otherwise.
    /// </summary>
    private int TileRowHeight(Layout layout)
    {
        if (LayoutPreview.Rows(layout.Monitors).Count > 1)
            return 160;
        return _service.Settings.Load().ShowScreenshots && ShowsPin(layout) ? 104 : 84;
    }

    private Control BuildTileRow(Layout layout, bool isDefault)
    {
        // Sizes are scaled by the form's DPI; at 144 DPI, 1.5 times the base, an 84-unit row
        // becomes 126 pixels.
        var rowHeight = this.LogicalToDeviceUnits(TileRowHeight(layout));
        var tileWidth = this.LogicalToDeviceUnits(TileWidth);
        var gap = this.LogicalToDeviceUnits(10);
        // The row's Name is the layout name, and every later lookup depends on it: scrolling to a
        // selection, ShowUpdatedLayout and ShowProtected.
        var row = new Panel { Name = layout.Name, Height = rowHeight, Margin = new Padding(0, 0, 0, gap), BackColor = Theme.Background };

        var tile = new LayoutTile(layout, isDefault, Font) { Bounds = new Rectangle(0, 0, tileWidth, rowHeight) };
        tile.Click += (_, _) => RestoreByTile(layout.Name);
        tile.Gear.Click += (_, _) => ShowGearMenu(tile);
        AllowDragging(tile, layout.Name);

        // A row width of 100 gives only a narrow preview, or none if the tile is wider.
        // FitTileRows sets the real bounds once the row is widened, and the anchors keep the
        // preview stretching with the row after that.
        var preview = new MonitorPreview(layout, LayoutPicture.Load(_service, layout))
        {
            Bounds = PreviewBounds(tileWidth, 100, rowHeight),
            Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
        };
        preview.Click += (_, _) => RestoreByTile(layout.Name);
        // Only a layout that is on screen has its open windows shown.
        preview.OpenNow = shown => _service.IsOnScreen(shown.Name)
            ? LayoutSwitch.OpenNow(shown, WindowEnumerator.GetOpenWindows())
            : null;
        AllowDragging(preview, layout.Name);

        // The setting is read when the row is built, so a change to it shows only after the next
        // RefreshLayouts.
        preview.Reload.Visible = _service.Settings.Load().ShowScreenshots;
        _windowTips.SetToolTip(preview.Reload, L.T("Take a new screenshot"));
        // Posting lets the button's click finish before ReloadPicture runs, since that may open a
        // confirmation dialog or start an await.
        preview.Reload.Click += (_, _) => BeginInvoke(() => ReloadPicture(layout.Name, preview.Reload));
        // Drag events go to the control under the mouse, not to its parent, so every button and
        // child needs AcceptDrops; otherwise a drop over it would be refused.
        AcceptDrops(preview.Reload);

        preview.Pin.Visible = ShowsPin(layout);
        preview.Wizard.Visible = true;
        _windowTips.SetToolTip(preview.Wizard, L.T("Screen Wizard"));
        preview.Wizard.Click += (_, _) => BeginInvoke(() => OpenScreenWizard(_service.Layouts.Load(layout.Name)));
        AcceptDrops(preview.Wizard);

        SetPinTip(preview.Pin, layout.Protected);
        preview.Pin.Click += (_, _) => BeginInvoke(() => ToggleProtected(layout.Name));
        preview.ShowScreenLocks = true;
        preview.ScreenLockClicked += monitor => BeginInvoke(() => ToggleScreenLock(layout.Name, monitor));
        AcceptDrops(preview.Pin);

        row.Controls.Add(tile);
        row.Controls.Add(preview);
        AcceptDrops(row);
        AcceptDrops(tile);
        AcceptDrops(preview);
        return row;
    }

    // The pin shows while layouts follow moved windows, and on any layout that is already kept as saved.
    private bool ShowsPin(Layout? layout) => _service.Settings.Load().AutoUpdateLayout || layout?.Protected == true;

    private void SetPinTip(Control pin, bool on)
    {
        _windowTips.SetToolTip(pin, on
            ? L.T("Kept as saved: moving windows never changes this layout")
            : L.T("Keep this layout as saved"));
    }

    private void ToggleProtected(string name)
    {
        // The new state is flipped from the stored value, not from the pin's current look. A null
        // result from SetProtected leaves both the log and the pin untouched.
        var on = !_service.IsProtected(name);
        if (_service.SetProtected(name, on) is null)
            return;

        AppLog.Info($"Keep as saved: \"{name}\" {(on ? "on" : "off")}");
        ShowProtected(name, on);
    }

    private void ToggleScreenLock(string name, MonitorSnapshot monitor)
    {
        if (_service.Layouts.Load(name) is not { } layout)
            return;

        // Screens are matched by DeviceName, both for the lock state and for the update sent to
        // the service.
        var locked = !ScreenWizard.IsLocked(layout, monitor.DeviceName);
        if (_service.SetScreenLocked(name, monitor.DeviceName, locked) is not { } updated)
            return;

        // The log gives a 1-based position in reading order: the third monitor read is "screen 3",
        // and a monitor that isn't found gives FindIndex -1, logged as 0.
        var screenNumber = LayoutPreview.ReadingOrder(layout.Monitors).ToList().FindIndex(m => m.DeviceName == monitor.DeviceName) + 1;
        AppLog.Info($"Screen lock: \"{name}\" screen {screenNumber} {(locked ? "locked" : "unlocked")}");
        // The updated layout from the service, not the one loaded above, is redrawn, so the new
        // lock shows at once.
        ShowUpdatedLayout(updated);
    }

    private void ShowProtected(string name, bool on)
    {
        var row = _tiles.Controls.Cast<Control>().FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
        if (row?.Controls.OfType<MonitorPreview>().FirstOrDefault() is not { } preview)
            return;

        preview.Pin.On = on;
        SetPinTip(preview.Pin, on);
    }

    // A new screenshot only makes sense of the layout that is on screen; otherwise switching to it
    // is offered, which takes one.
    private async void ReloadPicture(string name, Button reload)
    {
        if (_service.Layouts.Load(name) is not { } layout)
            return;

        if (!_service.IsOnScreen(name))
        {
            if (Confirm(L.T("\"{0}\" isn't on screen right now, so a new screenshot would show the wrong windows.\n\nSwitch to it? That takes a new screenshot.", name)))
                _restore(layout);
            return;
        }

        // The button stays disabled until the capture finishes. A RefreshLayouts during the await
        // can dispose it, hence the check, and ShowUpdatedLayout then finds the current row again
        // by name.
        reload.Enabled = false;
        await LayoutPicture.TakeAsync(_service, layout);
        if (!reload.IsDisposed)
            reload.Enabled = true;
        ShowUpdatedLayout(layout);
    }

    // --- Reordering tiles by dragging ---

    private static void AllowDragging(Control control, string layoutName)
    {
        // Each control keeps its own press point in this closure. Only a left press arms a drag,
        // and releasing the button clears it.
        Point? pressedAt = null;
        control.MouseDown += (_, e) => pressedAt = e.Button == MouseButtons.Left ? e.Location : null;
        control.MouseUp += (_, _) => pressedAt = null;
        control.MouseMove += (_, e) =>
        {
            if (pressedAt is not { } start || e.Button != MouseButtons.Left)
                return;

            // Inflating by DragSize makes a box around the press point; a move that stays inside
            // it, for example within 4 pixels when DragSize is 4 by 4, is still treated as a
            // click.
            var stillArea = new Rectangle(start, Size.Empty);
            stillArea.Inflate(SystemInformation.DragSize);
            if (stillArea.Contains(e.Location))
                return;

            // Clearing the press point allows one drag per press. Capture is released before
            // DoDragDrop, which does not return until the drag ends.
            pressedAt = null;
            control.Capture = false;
            control.DoDragDrop(new LayoutDrag(layoutName), DragDropEffects.Move);
        };
    }

    private void AcceptDrops(Control control)
    {
        control.AllowDrop = true;
        // Only a LayoutDrag is accepted; anything else dragged in, such as files, shows the
        // no-drop effect.
        control.DragEnter += (_, e) => e.Effect = e.Data?.GetDataPresent(typeof(LayoutDrag)) == true ? DragDropEffects.Move : DragDropEffects.None;
        control.DragOver += (_, e) => DragOverTiles(e);
        control.DragLeave += (_, _) => _dropLine.Visible = false;
        control.DragDrop += (_, e) => DropTile(e);
    }

    // The row a drop at this screen height goes before; past the last row's middle it goes last.
    private int DropIndexAt(int screenY)
    {
        // Screen Y is turned into panel coordinates, and only Panel children count as rows. With
        // rows at Top 0 and 100, each 90 high, y 40 gives 0, y 60 gives 1 and y 200 gives 2, which
        // means last.
        var y = _tiles.PointToClient(new Point(0, screenY)).Y;
        var rows = _tiles.Controls.OfType<Panel>().ToList();
        var index = rows.FindIndex(r => y < r.Top + r.Height / 2);
        return index >= 0 ? index : rows.Count;
    }

    private void DragOverTiles(DragEventArgs e)
    {
        if (e.Data?.GetDataPresent(typeof(LayoutDrag)) != true)
            return;

        e.Effect = DragDropEffects.Move;
        var y = _tiles.PointToClient(new Point(e.X, e.Y)).Y;
        var edge = this.LogicalToDeviceUnits(30);
        var step = this.LogicalToDeviceUnits(12);
        // Near the top or bottom edge the list scrolls along.
        if (y < edge || y > _tiles.ClientSize.Height - edge)
        {
            // AutoScrollPosition reads back negative, so it is negated to get the offset. Scrolled
            // by 50 it reads -50, and near the bottom with a step of 12 it moves to 62. The result
            // is never allowed below 0.
            var scrollY = -_tiles.AutoScrollPosition.Y + (y < edge ? -step : step);
            _tiles.AutoScrollPosition = new Point(0, Math.Max(0, scrollY));
        }

        var rows = _tiles.Controls.OfType<Panel>().ToList();
        var index = DropIndexAt(e.Y);
        // Without rows there is nowhere to draw the line, although the Move effect is still set.
        if (rows.Count == 0)
            return;

        var gap = this.LogicalToDeviceUnits(10);
        // The line sits in the middle of the gap above the target row, or below the last row. With
        // a gap of 10 and a target at Top 100, it is centred at 95 and, 4 pixels thick, starts at
        // 93.
        var lineY = index < rows.Count ? rows[index].Top - gap / 2 : rows[^1].Bottom + gap / 2;
        var thickness = this.LogicalToDeviceUnits(4);
        _dropLine.Bounds = new Rectangle(0, Math.Max(0, lineY - thickness / 2), rows[0].Width, thickness);
        _dropLine.Visible = true;
        _dropLine.BringToFront();
    }

    private void DropTile(DragEventArgs e)
    {
        // The line is hidden first, so a drop that is then rejected still clears it.
        _dropLine.Visible = false;
        if (e.Data?.GetData(typeof(LayoutDrag)) is not LayoutDrag drag)
            return;

        // The index is taken from this event's coordinates; the move itself is posted so it runs
        // after the drag loop has returned.
        var index = DropIndexAt(e.Y);
        BeginInvoke(() =>
        {
            // A layout dropped in first place that wasn't there before is switched to.
            var becomesFirst = index == 0 && !string.Equals(_service.LoadAllDefaultFirst().FirstOrDefault()?.Name, drag.Name, StringComparison.OrdinalIgnoreCase);
            _service.MoveLayout(drag.Name, index);
            AppLog.Info($"Layouts: moved \"{drag.Name}\" to position {index + 1}");
            // Refreshing scrolls to the moved row and, since the order changed, restarts the
            // stray-click window.
            RefreshLayouts(drag.Name);
            if (becomesFirst && _service.Layouts.Load(drag.Name) is { } layout)
                _restore(layout);
        });
    }

    private Rectangle PreviewBounds(int tileWidth, int rowWidth, int rowHeight)
    {
        var inset = this.LogicalToDeviceUnits(3);
        // The preview starts 16 logical units right of the tile, pulled back by the inset; it is
        // inset top and bottom and keeps zero width when the row is too narrow.
        var left = tileWidth - inset + this.LogicalToDeviceUnits(16);
        return new Rectangle(left, inset, Math.Max(0, rowWidth - left), Math.Max(0, rowHeight - inset * 2));
    }

    private void FitTileRows()
    {
        var rowWidth = _tiles.ClientSize.Width - this.LogicalToDeviceUnits(4);
        var tileWidth = this.LogicalToDeviceUnits(TileWidth);
        foreach (Control row in _tiles.Controls)
        {
            // Rows already at the target width are skipped, so preview bounds are recomputed only
            // when the width changes.
            if (row is not Panel || row.Width == rowWidth)
                continue;

            row.Width = rowWidth;
            foreach (Control child in row.Controls)
            {
                if (child is MonitorPreview)
                    child.Bounds = PreviewBounds(tileWidth, rowWidth, row.Height);
            }
        }
    }

    // A rearrangement can put another tile under a mouse that has not moved. A click shortly after
    // the order changed, with the mouse still near where it was then, is taken as meant for the
    // tile that was there before and is ignored.
    private bool IsStrayClick()
    {
        // Once StrayClickTime has passed since the last reorder, no click counts as stray,
        // wherever the mouse is.
        if (DateTime.UtcNow - _reorderedAt > StrayClickTime)
            return false;
        var nearReorderedMouse = new Rectangle(_reorderedAtMouse, Size.Empty);
        nearReorderedMouse.Inflate(SystemInformation.DragSize);
        return nearReorderedMouse.Contains(Cursor.Position);
    }

    // The switch is posted to the message loop so the click that asked for it finishes first.
    private void RestoreByTile(string name)
    {
        if (IsStrayClick())
        {
            AppLog.Info($"Ignored a click on \"{name}\": the tiles just changed places under the mouse");
            return;
        }

        BeginInvoke(() =>
        {
            // The layout is loaded by name when the posted call runs, so one deleted in the
            // meantime is simply not restored.
            if (_service.Layouts.Load(name) is { } layout)
                _restore(layout);
        });
    }

    private void ShowGearMenu(LayoutTile tile)
    {
        // Menu actions run after the menu closes and read the layout back from _activeLayout. The
        // menu is rebuilt on every opening, so its checks match the stored state.
        _activeLayout = tile.LayoutName;
        var layout = _service.Layouts.Load(tile.LayoutName);

        _gearMenu.Items.Clear();
        Item(L.T("Restore"), RestoreSelected);
        Item(L.T("Update with Open Windows"), OverwriteSelected);
        Item(L.T("Edit..."), EditSelected);
        Item(L.T("Screen Wizard..."), () => OpenScreenWizard(SelectedLayout()));
        Item(L.T("Rename..."), RenameSelected);
        _gearMenu.Items.Add(new ToolStripSeparator());

        // A layout that fails to load is null here; it then shows no hotkey and an unchecked
        // relaunch item.
        var hotkeyItem = new ToolStripMenuItem(L.T("Hotkey...")) { ShortcutKeyDisplayString = layout?.Hotkey, ShowShortcutKeys = layout?.Hotkey is not null };
        hotkeyItem.Click += (_, _) => ChooseHotkey();
        _gearMenu.Items.Add(hotkeyItem);
        var defaultItem = new ToolStripMenuItem(L.T("Default")) { Checked = IsDefault(tile.LayoutName, _service.DefaultLayout) };
        defaultItem.Click += (_, _) => ToggleDefault();
        _gearMenu.Items.Add(defaultItem);
        var relaunchItem = new ToolStripMenuItem(L.T("Relaunch apps that aren't running")) { Checked = layout?.RelaunchMissingApps == true };
        relaunchItem.Click += (_, _) => ToggleRelaunch();
        _gearMenu.Items.Add(relaunchItem);
        if (ShowsPin(layout))
        {
            var protectItem = new ToolStripMenuItem(L.T("Keep as saved")) { Checked = layout?.Protected == true };
            protectItem.Click += (_, _) => ToggleProtected(tile.LayoutName);
            _gearMenu.Items.Add(protectItem);
        }

        _gearMenu.Items.Add(new ToolStripSeparator());

        var more = new ToolStripMenuItem(L.T("More"));
        Theme.StyleMenu(more.DropDown);
        // Undo is offered only while the store holds a backup for this layout.
        if (_service.Layouts.HasBackup(tile.LayoutName))
            MoreItem(L.T("Undo automatic updates"), UndoAutomaticUpdates);
        MoreItem(L.T("Change screens..."), () => ShowLayoutBuilder(SelectedLayout()));
        MoreItem(L.T("Create desktop shortcut"), CreateShortcut);
        MoreItem(L.T("Export to a file..."), ExportSelected);
        more.DropDownItems.Add(new ToolStripSeparator());
        MoreItem(L.T("Delete"), DeleteSelected);

        _gearMenu.Items.Add(more);
        // The menu opens directly below the gear button.
        _gearMenu.Show(tile.Gear, new Point(0, tile.Gear.Height));

        void Item(string text, Action action)
        {
            var item = new ToolStripMenuItem(text);
            item.Click += (_, _) => action();
            _gearMenu.Items.Add(item);
        }

        void MoreItem(string text, Action action)
        {
            var item = new ToolStripMenuItem(text);
            item.Click += (_, _) => action();
            more.DropDownItems.Add(item);
        }
    }

    private string? SelectedLayoutName() => _activeLayout;

    private Layout? SelectedLayout()
    {
        var name = SelectedLayoutName();
        // Each command reloads the layout from the store, so it acts on the saved version; the
        // result is null when no tile was chosen or loading fails.
        return name is null ? null : _service.Layouts.Load(name);
    }

    /// <summary>
    /// A null name is never the default, and two nulls don't match; names are compared without
    /// regard to case.
    /// </summary>
    private static bool IsDefault(string? name, string? defaultName) => name is not null && string.Equals(name, defaultName, StringComparison.OrdinalIgnoreCase);

    private void ToggleDefault()
    {
        var name = SelectedLayoutName();
        if (name is null)
            return;

        // Choosing Default on the current default clears it, so no layout is default.
        var setAsDefault = !IsDefault(name, _service.DefaultLayout);
        _service.SetDefault(setAsDefault ? name : null);
        AppLog.Info(setAsDefault ? $"Default layout: \"{name}\"" : "Default layout: none");
        RefreshLayouts(name);
    }

    private async void SaveNewLayout()
    {
        var layout = SaveFlow.PromptAndSave(this, _service);
        if (layout is null)
            return;

        // The row is created first, so ShowUpdatedLayout finds it when the picture is ready.
        RefreshLayouts(layout.Name);
        await LayoutPicture.TakeAsync(_service, layout);   // its picture, while it's on screen
        ShowUpdatedLayout(layout);
    }

    private async void OpenScreenWizard(Layout? layout)
    {
        // The flag covers the dialog and the screenshot awaited after it, so a second request made
        // meanwhile is dropped. The outer finally clears it even if a step throws.
        if (_wizardOpen)
            return;
        _wizardOpen = true;
        try
        {
        var monitors = DisplayEnumerator.GetMonitors();
        WizardPlan plan;
        if (layout is null)
        {
            // A new layout: every open window that isn't ignored.
            plan = ScreenWizard.StartNew(L.T("New layout"), WindowsForWizard(), monitors);
        }
        else
        {
            // Open windows are offered only while this layout is on screen and fits the current screens.
            var live = _service.IsOnScreen(layout.Name) && MonitorSetup.Fits(layout, monitors);
            // A null window list makes the wizard start from the saved windows only.
            plan = ScreenWizard.StartFrom(layout, live ? WindowsForWizard() : null, monitors);
        }
        AppLog.Info("Screen Wizard: opened for "
            + (layout is null ? "a new layout" : $"\"{layout.Name}\"") + ", "
            + $"{plan.Screens.Count} screen(s), {plan.Windows.Count} window(s), {(plan.OnScreen ? "live" : "saved windows only")}");

        using var form = new ScreenWizardForm(_service, plan, layout?.Name);
        _service.PauseAutoUpdates = true;   // the windows are moved building the prospect, on purpose
        try
        {
            form.ShowDialog(this);
        }
        finally
        {
            // Auto-updates resume even if the dialog throws.
            _service.PauseAutoUpdates = false;
        }
        // The form may have closed while the dialog was open; then nothing more is done.
        if (IsDisposed)
            return;
        LoadSettings();   // the wizard can have changed the default layout's settings
        if (form.Saved is not { } saved)
            return;

        RefreshLayouts(saved.Name);
        // A screenshot shows the current screens, so one is taken only when the plan was built
        // from them.
        if (plan.OnScreen)
        {
            await LayoutPicture.TakeAsync(_service, saved);   // the picture shows the new screens
            ShowUpdatedLayout(saved);
        }
        }
        finally
        {
            _wizardOpen = false;
        }
    }

    // Every open window that isn't ignored.
    private IReadOnlyList<OpenWindow> WindowsForWizard()
    {
        var settings = _service.Settings.Load();
        // The ignore rules are matched against each window's snapshot.
        return WindowEnumerator.GetOpenWindows().Where(o => !settings.IsIgnored(o.Snapshot)).ToList();
    }

    // --- Building a layout (its own tab) ---

    // Opens the "Build a Layout" tab, starting from the given layout if there is one.
    private void ShowLayoutBuilder(Layout? start)
    {
        // With no layout given, the tab opens on whatever the builder already holds.
        if (start is not null)
            _builder.Start(start);
        SelectTab(BuilderTab);
    }

    private void LayoutBuilt(Layout saved, bool useNow)
    {
        SelectTab("Layouts");
        // Returning to the Layouts tab and refreshing scrolls to the saved layout before any
        // restore runs.
        RefreshLayouts(saved.Name);
        if (useNow)
            _restore(saved);   // "and use now" from the builder
    }

    // --- Selected-layout commands ---

    private void RestoreSelected()
    {
        if (SelectedLayout() is { } layout)
            _restore(layout);
    }

    private void EditSelected()
    {
        if (SelectedLayout() is not { } layout)
            return;
        using var editor = new LayoutEditorForm(_service, layout);
        // Refreshing by the saved name scrolls to the edited layout, even if the edit renamed it;
        // a cancelled editor changes nothing.
        if (editor.ShowDialog(this) == DialogResult.OK && editor.Saved is { } saved)
            RefreshLayouts(saved.Name);
    }
}
