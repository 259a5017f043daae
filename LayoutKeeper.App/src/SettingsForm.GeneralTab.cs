/*
 * Builds the settings form's General and Automatic tabs and wires each control so that changing it
 * writes the settings at once. Handlers save through SaveSettings, which loads the stored
 * settings, applies one change, saves them and calls LoadSettings to refill the form. The shared
 * _loading flag stops a handler from acting while the code itself is setting controls, so every
 * programmatic change here is wrapped in _loading = true and false. The file also sets up the
 * sign-in delay boxes, the update check, the vertical-only scrolling of both pages and the License
 * tab.
 */
using System.Diagnostics;
using System.Security;
using LayoutKeeper.Core;

namespace LayoutKeeper.App;

internal sealed partial class SettingsForm : Form
{
    private Control BuildGeneralTab()
    {
        _startupBox.CheckedChanged += (_, _) =>
        {
            // Skipped while the form itself sets the box, so filling the form never registers or
            // unregisters startup.
            if (_loading) return;
            try
            {
                // The delay row is enabled only after registration succeeds; on failure neither
                // line's effect is kept.
                StartupRegistration.SetEnabled(_startupBox.Checked);
                _delayOptions.Enabled = _startupBox.Checked;
            }
            // Everything StartupRegistration can fail with; AccessViolationException and OOM are not these.
            catch (Exception e) when (e is UnauthorizedAccessException or SecurityException or IOException or InvalidOperationException)
            {
                ShowError(L.T("Couldn't change the startup setting: {0}", e.Message));
                // Reloading refills the controls from the saved settings after the failed change.
                LoadSettings();
            }
        };
        // Committed on choosing, not on every change.
        _monitorChoice.SelectionChangeCommitted += (_, _) =>
        {
            // SelectedIndex is -1 when nothing is chosen, and indexing MonitorModes with it would
            // throw; otherwise the combo's order must match MonitorModes.
            if (!_loading && _monitorChoice.SelectedIndex >= 0)
                SaveSettings(s => s with { AutoRestore = MonitorModes[_monitorChoice.SelectedIndex] });
        };

        var delayRow = new FlowLayoutPanel { WrapContents = false, AutoSize = true, Margin = Padding.Empty };
        _delayAutomaticRadio.Anchor = AnchorStyles.Left;
        delayRow.Controls.AddRange(new Control[]
        {
            _delayAutomaticRadio, _delayTimeRadio,
            _delayMinutes, new Label { Text = L.T("min"), AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(3, 3, 8, 3) },
            _delaySeconds, new Label { Text = L.T("sec"), AutoSize = true, Anchor = AnchorStyles.Left }
        });
        // The whole delay row is kept as _delayOptions so the startup box can enable or disable it
        // in one step.
        _delayOptions = delayRow;
        // Checking one radio unchecks the other, and that is the whole exclusivity.
        _delayAutomaticRadio.CheckedChanged += (_, _) => { if (_delayAutomaticRadio.Checked) _delayTimeRadio.Checked = false; SignInDelayChanged(); };
        // When one radio unchecks the other, both handlers run, so SignInDelayChanged is called
        // twice; the second call saves the same mode again.
        _delayTimeRadio.CheckedChanged += (_, _) => { if (_delayTimeRadio.Checked) _delayAutomaticRadio.Checked = false; SignInDelayChanged(); };
        foreach (TextBox box in new[] { _delayMinutes, _delaySeconds })
        {
            // Only digits and control keys such as Backspace get through typing; text that still
            // fails to parse counts as 0 in SignInDelayChanged.
            box.KeyPress += (_, e) => e.Handled = !char.IsDigit(e.KeyChar) && !char.IsControl(e.KeyChar);
            box.TextChanged += (_, _) => SignInDelayChanged();
            // Because the box is normalized only on leaving, typing 0 and 90 saves 90 seconds
            // while typing and shows 1 and 30 once focus moves.
            box.Leave += (_, _) => ShowSavedDelay();  // Leaving a box shows what was saved
        }

        _closeOthersBox.CheckedChanged += (_, _) =>
        {
            if (!_loading) SaveSettings(s => s with { CloseOtherWindows = _closeOthersBox.Checked });
        };
        _documentChoice.SelectionChangeCommitted += (_, _) =>
        {
            if (!_loading && _documentChoice.SelectedIndex >= 0)
                SaveSettings(s => s with { CloseDocuments = DocumentModes[_documentChoice.SelectedIndex] });
        };
        _screenshotsBox.CheckedChanged += (_, _) =>
        {
            if (_loading) return;
            SaveSettings(s => s with { ShowScreenshots = _screenshotsBox.Checked });
            // Screenshots are deleted only after the setting is saved as off, and the layout list
            // is refreshed either way so tiles show or drop their pictures.
            if (!_screenshotsBox.Checked) _service.Layouts.DeleteAllScreenshots();
            RefreshLayouts();
        };
        _minimizedChoice.SelectionChangeCommitted += (_, _) =>
        {
            if (!_loading && _minimizedChoice.SelectedIndex >= 0)
                SaveSettings(s => s with { MinimizedWindows = MinimizedModes[_minimizedChoice.SelectedIndex] });
        };
        _rememberBox.CheckedChanged += (_, _) =>
        {
            if (_loading) return;
            // Saving comes first, so the setting is already off when the remembered windows are
            // deleted.
            SaveSettings(s => s with { RememberWindows = _rememberBox.Checked });
            // Turned off, it remembers nothing: what it had kept has to go with it, or turning it
            // on again brings back windows from a week ago instead of where they are now.
            if (!_rememberBox.Checked) _service.Memory.DeleteAll();
        };
        _placeOpenedBox.CheckedChanged += (_, _) =>
        {
            if (!_loading) SaveSettings(s => s with { PlaceOpenedApps = _placeOpenedBox.Checked });
        };
        _zoneBackBox.CheckedChanged += (_, _) =>
            { if (!_loading) SaveSettings(s => s with { ZoneAfterUnmaximize = _zoneBackBox.Checked }); };
        _resizeNeighboursBox.CheckedChanged += (_, _) =>
            { if (!_loading) SaveSettings(s => s with { ResizeNeighbours = _resizeNeighboursBox.Checked }); };
        _saveMovesBox.CheckedChanged += (_, _) =>
        {
            // Guarded like the others so the code setting this box from the update combo does not
            // save twice.
            if (_loading) return;
            // Through WithSaveWindowMoves, so switching moves off takes automatic updates with it.
            SaveSettings(s => s.WithSaveWindowMoves(_saveMovesBox.Checked));
            // The combo may have been switched off with this, by SaveSettings above
            _loading = true;
            // Settings are read back after the save because WithSaveWindowMoves may have changed
            // the update fields too, and the combo must show what was stored.
            var now = _service.Settings.Load();
            // Index 0 is Off and index i stands for IntervalChoices[i - 1]; if the stored interval
            // isn't among the choices, IndexOf gives -1 and Math.Max makes it 0, so the combo
            // shows the first interval at index 1.
            _autoUpdateEvery.SelectedIndex = now.AutoUpdateLayout
                ? 1 + Math.Max(0, Array.IndexOf(LayoutAutoUpdate.IntervalChoices, LayoutAutoUpdate.Interval(now.AutoUpdateMinutes)))
                : 0;
            _loading = false;
            // Refreshing after the flag is cleared lets the layout list show the new moves
            // setting.
            RefreshLayouts();
        };
        _shiftSnapBox.CheckedChanged += (_, _) =>
            { if (!_loading) SaveSettings(s => s with { SnapWhileDragging = _shiftSnapBox.Checked }); };
        _minimizedBackBox.CheckedChanged += (_, _) =>
            { if (!_loading) SaveSettings(s => s with { MinimizedBackToSpot = _minimizedBackBox.Checked }); };
        _iconsBox.CheckedChanged += (_, _) =>
            { if (!_loading) SaveSettings(s => s with { DesktopIcons = _iconsBox.Checked }); };
        // Item 0 is Off; the items after it follow IntervalChoices in order, which the handlers
        // rely on when turning an index into minutes.
        _autoUpdateEvery.Items.Add(L.T("Off"));
        foreach (int minutes in LayoutAutoUpdate.IntervalChoices) _autoUpdateEvery.Items.Add(minutes switch
        {
            0 => L.T("As soon as windows stop moving"),
            60 => L.T("Every hour"),
            _ => L.T("Every {0} minutes", minutes)
        });
        // The combo is made as wide as its widest text, plus room for the drop-down's scrollbar
        // and 16 pixels, so no choice is cut off.
        _autoUpdateEvery.Width = _autoUpdateEvery.Items.Cast<string>()
            .Max(c => TextRenderer.MeasureText(c, Font).Width) + SystemInformation.VerticalScrollBarWidth + 16;
        // The moves choice goes together with Save window moves. Committed on choosing.
        _autoUpdateEvery.SelectionChangeCommitted += (_, _) =>
        {
            if (_loading || _autoUpdateEvery.SelectedIndex < 0) return;
            // Any index above 0 is an interval; index 3, for example, saves IntervalChoices[2].
            var on = _autoUpdateEvery.SelectedIndex > 0;
            // Turning moves on first and then setting the minutes keeps the chosen interval even
            // if WithSaveWindowMoves sets minutes of its own.
            SaveSettings(s => on
                ? s.WithSaveWindowMoves(true) with { AutoUpdateMinutes = LayoutAutoUpdate.IntervalChoices[_autoUpdateEvery.SelectedIndex - 1] }
                : s.WithSaveWindowMoves(false));
            _loading = true;
            // The checkbox is set under _loading so its own handler doesn't save again and reset
            // the combo it was changed from.
            _saveMovesBox.Checked = on;
            _loading = false;
            RefreshLayouts();
        };

        var setUpTriggers = NewButton(L.T("Set up..."));
        setUpTriggers.AccessibleName = TriggersTab;
        // BeginInvoke queues ShowTriggers on the form's message loop, so it runs after this click
        // event has returned.
        setUpTriggers.Click += (_, _) => BeginInvoke(ShowTriggers);
        var monitorRow = new SettingRow(L.T("When monitors change"), L.T("Docking, undocking, a monitor waking up"), _monitorChoice, inCard: true);
        // The monitor row is kept in a field so other code can reach it after the page is built.
        _monitorGroup = monitorRow;
        _automaticPage.Controls.Add(Card.Rows("", monitorRow,
            new SettingRow(L.T("Remember my windows"), L.T("They go back to how they just were."), _rememberBox,
                L.T("When monitors change, your windows go back to how they just were, not how a layout was saved. Stays on this PC."), _windowTips),
            new SettingRow(L.T("Start with Windows"), L.T("Restores your default layout when you sign in."), _startupBox,
                _startupBox.Text, _windowTips),
            new SettingRow(L.T("Wait after sign-in"), L.T("For apps or PCs that take a while to be ready."), delayRow),
            new SettingRow(L.T("Put apps in their spot"), L.T("An app you open goes to its saved spot, once."), _placeOpenedBox,
                L.T("When you open an app that's part of the layout on screen, it goes to its saved spot, once. Move it afterwards and it stays where you put it."), _windowTips),
            new SettingRow(SideNav.Display(TriggersTab), L.T("Starting an app can switch to the layout you choose for it."), setUpTriggers),
            new SettingRow(L.T("Keep layouts up to date"), L.T("Saves the windows you move into the current layout."), _autoUpdateEvery,
                L.T("When you move or resize windows, the layout and its screenshot update as often as you choose here, and when you switch layouts. Choosing it then brings back how you last had it. Off: a layout stays as you saved it until you update it."), _windowTips)));

        var openFolder = new LinkLabel { Text = L.T("Open the folder where layouts are saved"), AutoSize = true };
        openFolder.LinkClicked += (_, _) =>
        {
            // The folder is created first, so opening it through the shell works even before any
            // layout has been saved.
            Directory.CreateDirectory(_service.Layouts.LayoutsDirectory);
            var open = new ProcessStartInfo(_service.Layouts.LayoutsDirectory) { UseShellExecute = true };
            // With UseShellExecute, Process.Start can return null; otherwise the returned Process
            // is disposed at once, since nothing waits on it.
            Process.Start(open)?.Dispose();
        };
        var openLog = new LinkLabel { Text = L.T("Open the log (what LayoutKeeper did and why)"), AutoSize = true };
        openLog.LinkClicked += (_, _) => TrayApplicationContext.OpenLog();

        _updatesBox.CheckedChanged += (_, _) =>
        {
            if (!_loading) SaveSettings(s => s with { CheckForUpdates = _updatesBox.Checked });
        };
        // The handler awaits the check, so an exception in it surfaces on the UI thread rather
        // than being lost.
        _checkNowButton.Click += async (_, _) => await CheckForUpdatesAsync();
        var checkRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        // Left anchoring keeps the button and the checkbox on the same line inside the row.
        _checkNowButton.Anchor = _updatesBox.Anchor = AnchorStyles.Left;
        _checkNowButton.Margin = new Padding(0, 0, 12, 0);
        checkRow.Controls.AddRange(new Control[] { _checkNowButton, _updatesBox });

        // The two links at the bottom, on their own row, spaced down well clear of the resize corner.
        var links = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Margin = new Padding(0, 2, 0, 27) };
        links.Controls.AddRange(new Control[] { openFolder, openLog });
        // Each link gets the same margin, replacing whatever margin it had before.
        foreach (Control link in links.Controls) link.Margin = new Padding(3, 3, 3, 6);

        var openStartup = NewButton(L.T("Open..."));
        openStartup.AccessibleName = "Start Up Apps...";
        openStartup.Click += (_, _) => BeginInvoke(ShowStartupApps);
        var openIgnored = NewButton(L.T("Open..."));
        openIgnored.AccessibleName = "Ignored Apps...";
        openIgnored.Click += (_, _) => BeginInvoke(ShowIgnoredApps);
        var startupApps = new List<Control>();
        // The startup apps row is added only where Windows has Store apps; otherwise the card
        // holds the Ignored Apps row alone.
        if (WindowsVersion.HasStoreApps)
            startupApps.Add(new SettingRow(SideNav.Display(StartupTab),
                L.T("Which apps Windows starts when you sign in."), openStartup,
                L.T("Choose which apps Windows starts when you sign in. One you switch off stays installed, and you can still open it."),
                _windowTips, inCard: true));
        // As in the other cards, only the card's first row passes inCard true, so the Ignored Apps
        // row does only when the startup row was left out.
        startupApps.Add(new SettingRow(SideNav.Display(IgnoredTab),
            L.T("Apps LayoutKeeper leaves alone."), openIgnored,
            L.T("Apps LayoutKeeper leaves alone: it never saves, moves, reopens or closes them in any layout."), _windowTips, inCard: startupApps.Count == 0));

        // The note is chosen once, when the tab is built, from whether the desktop arranges icons
        // by itself right then.
        var iconsNote = DesktopIcons.IsAutoArranged()
            ? L.T("Windows arranges your icons itself right now. To keep them where you put them, right-click the desktop and turn off View > Auto arrange icons.")
            : L.T("Your desktop icons come back to where they were with your windows, after a dock, an undock or a restart. Free, even after the trial.");
        _updateRow = new SettingRow(L.T("Updates"), L.T("Checks for a new version once a day."), checkRow, _updatesBox.Text, _windowTips, inCard: true);
        // Hiding the row alone would leave its card in place; the card itself is hidden once it
        // exists.
        _updateRow.Visible = UpdateFlow.Supported;
        var content = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Dock = DockStyle.Fill,
            Padding = new Padding(10)
        };
        // AutoScroll is set again inside ScrollUpAndDown; this line only turns it on early.
        content.AutoScroll = true;
        _syncBox = new SyncSettingsBox(_service, _sync);
        // The passcode box is given a function rather than a list, so it reads Users each time it
        // needs them.
        _passcodeBox = new PasscodeBox(() => Users);
        content.Controls.AddRange(new Control[]
        {
            Card.Rows("", BuildSwitcherRow()),
            Card.Rows(L.T("When I choose a layout"),
                new SettingRow(L.T("Close other windows"), L.T("Windows that aren't in the layout close."), _closeOthersBox, _closeOthersBox.Text, _windowTips, inCard: true),
                new SettingRow(L.T("If a document is open"), L.T("In a window that closes."), _documentChoice),
                new SettingRow(L.T("Minimized windows"), L.T("When a layout is restored."), _minimizedChoice)),
            Card.Rows(L.T("Saved layouts"),
                new SettingRow(L.T("Save window moves"), L.T("Moving or resizing a window saves it to the layout on screen."), _saveMovesBox,
                    L.T("When a window of the layout on screen stops moving or resizing, the layout takes its new place about 2 seconds later, and its picture is taken again. Locked screens never change."), _windowTips, inCard: true),
                new SettingRow(L.T("Desktop icons"), L.T("Put back with your windows. Free, even after the trial."), _iconsBox, iconsNote, _windowTips),
                new SettingRow(L.T("Layout pictures"), L.T("A screenshot of each layout beside its tile."), _screenshotsBox, _screenshotsBox.Text, _windowTips),
                new SettingRow(L.T("Back to its zone"), L.T("Un-maximizing a window puts it back in its zone."), _zoneBackBox,
                    L.T("Screen Wizard: when a window in a zone is un-maximized (the Restore button, or a double-click on its title bar), it goes back to its zone, not to where it was before. A window you move by hand stays where you put it."), _windowTips),
                new SettingRow(L.T("Resize neighbours"), L.T("Resizing a window in a zone resizes the windows beside it."), _resizeNeighboursBox,
                    LiveZoneTips.Resize, _windowTips),
                new SettingRow(L.T("Hold Shift to snap"), L.T("Drag a window with Shift held to drop it into a spot."), _shiftSnapBox, _shiftSnapBox.Text, _windowTips),
                new SettingRow(L.T("Restored to its spot"), L.T("A minimized window comes back to its spot."), _minimizedBackBox, _minimizedBackBox.Text, _windowTips)),
            _syncBox,
            Card.Rows(L.T("Apps"), startupApps.ToArray()),
            _passcodeBox,
            Card.Rows("", _updateRow),
            links
        });
        // This must follow AddRange: only then does the row sit inside its card, two parents up,
        // which is hidden along with it.
        _updateRow.Parent.Parent.Visible = UpdateFlow.Supported;
        ScrollUpAndDown(content);
        return content;
    }

    /// <summary>Scrolls up and down only: the horizontal bar is switched off, and the scrollbars
    /// are made dark once the panel has its handle.</summary>
    private static void ScrollUpAndDown(FlowLayoutPanel panel)
    {
        // AutoScroll is off while the horizontal bar is given a zero maximum and hidden, then
        // turned back on so the vertical bar still appears.
        panel.AutoScroll = false;
        panel.HorizontalScroll.Maximum = 0;
        panel.HorizontalScroll.Visible = false;
        panel.AutoScroll = true;
        // Darkening the scrollbars needs a window handle, so it waits for HandleCreated, and it
        // runs again if the handle is recreated.
        panel.HandleCreated += (_, _) => WindowChrome.DarkScrollbars(panel.Handle);
    }

    private Control BuildAutomaticTab()
    {
        // The Automatic page is filled while the General tab is built; this only gives it the same
        // scrolling and returns it.
        ScrollUpAndDown(_automaticPage);
        return _automaticPage;
    }

    /// <summary>A small centred box for the minutes or the seconds of the sign-in delay.</summary>
    private static TextBox NewDelayBox(string name) => new()
    {
        Width = 40,
        MaxLength = 3,
        TextAlign = HorizontalAlignment.Center,
        AccessibleName = name,
        Margin = new Padding(6, 3, 3, 3)
    };

    /// <summary>Puts the saved delay back in the boxes, in Time mode only.</summary>
    private void ShowSavedDelay()
    {
        // Nothing changes when no delay is saved (Automatic) or the Time radio is off; 135
        // seconds, for example, show as 2 and 15.
        if (_service.Settings.Load().SignInDelaySeconds is not int seconds || !_delayTimeRadio.Checked) return;
        // The flag keeps the TextChanged handlers from saving the numbers as they are put back.
        _loading = true;
        _delayMinutes.Text = (seconds / 60).ToString();
        _delaySeconds.Text = (seconds % 60).ToString();
        _loading = false;
    }

    /// <summary>Saves the mode, and in Time also the number. Both boxes emptied put the default
    /// of 30 seconds back in them. The delay is kept between 1 second and 2 hours.</summary>
    private void SignInDelayChanged()
    {
        if (_loading) return;
        // Both boxes follow the Time radio, so in Automatic they can't be typed in.
        _delayMinutes.Enabled = _delaySeconds.Enabled = _delayTimeRadio.Checked;
        // A null delay is what Automatic saves.
        int? delay = null;
        if (_delayTimeRadio.Checked)
        {
            if (_delayMinutes.Text.Length == 0 && _delaySeconds.Text.Length == 0)
            {
                _loading = true;
                // Filled under _loading so these writes don't re-enter this method through
                // TextChanged.
                _delayMinutes.Text = "0"; _delaySeconds.Text = "30";
                _loading = false;
            }
            // A failed parse leaves 0, so an empty minutes box counts as 0 minutes.
            int.TryParse(_delayMinutes.Text, out var minutes);
            int.TryParse(_delaySeconds.Text, out var secondsSame);
            // Examples: 2 and 15 give 135; 0 and 0 give 0, saved as 1; the largest, 999 and 999,
            // give 60939, saved as 7200.
            delay = Math.Clamp(minutes * 60 + secondsSame, 1, 7200);
        }
        // Only SignInDelaySeconds changes; LoadSettings is not called, so the boxes keep what was
        // typed until focus leaves them.
        _service.Settings.Save(_service.Settings.Load() with { SignInDelaySeconds = delay });
    }

    private async Task CheckForUpdatesAsync()
    {
        var row = _updateRow;
        // A null row means the General tab hasn't been built, so there is nowhere to show the
        // result.
        if (row is null) return;
        // The button is disabled for the length of the check so a second click can't start
        // another.
        _checkNowButton.Enabled = false;
        row.Hint.Text = L.T("Checking...");
        var result = await _updates.CheckAsync(false);
        _checkNowButton.Enabled = true;
        // An error message wins over everything; otherwise the hint names the new version, or the
        // current one with three parts such as 2.4.1.
        row.Hint.Text = result.Error ??
            (result.Update is { } update ? L.T("Version {0} is available.", update.Version) : L.T("You have the latest version ({0}).", UpdateFlow.Current.ToString(3)));
        // Installing starts only after the hint is shown and the button is enabled again.
        if (result.Update is not null) await _updates.InstallAsync(this);
    }

    private void SaveSettings(Func<AppSettings, AppSettings> change)
    {
        // The change gets the freshly loaded settings and returns a new record, so fields it
        // doesn't touch keep their stored values.
        _service.Settings.Save(change(_service.Settings.Load()));
        // Reloading afterwards keeps every control in step, including fields the change altered
        // beyond its own.
        LoadSettings();
    }

    private Control BuildLicenseTab()
    {
        // The status line uses the form's font family at 1.4 times its size, in bold.
        _licenseStatus.Font = new Font(Font.FontFamily, Font.Size * 1.4f, FontStyle.Bold);

        _keyRow.Controls.AddRange(new Control[] { _keyBox, _activateButton });
        _activateButton.Click += async (_, _) => await ActivateAsync();
        // Enter in the key box activates, like the button.
        _keyBox.KeyDown += async (_, e) =>
        {
            // SuppressKeyPress stops the Enter key from also reaching the box as a key press.
            if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; await ActivateAsync(); }
        };
        _deactivateButton.Click += async (_, _) => await DeactivateAsync();
        _buyLink.LinkClicked += async (_, _) => await BuyAsync();
        _findKeyLink.LinkClicked += (_, _) =>
        {
            var open = new ProcessStartInfo("https://polar.sh/example-seller/portal") { UseShellExecute = true };
            Process.Start(open)?.Dispose();
        };

        var panel = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Dock = DockStyle.Fill,
            Padding = new Padding(10)
        };
        // Controls are stacked top to bottom in this order; the panel has no scrolling of its own.
        panel.Controls.AddRange(new Control[]
        {
            _licenseStatus, _licenseDetail, _keyRow, _findKeyLink, _licenseMessage,
            _deactivateButton, _licenseHint, _buyLink
        });
        return panel;
    }
}
