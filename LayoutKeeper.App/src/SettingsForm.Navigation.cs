using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using LayoutKeeper.Core;
using LayoutKeeper.Core.Licensing;
using LayoutKeeper.Core.Sync;

namespace LayoutKeeper.App;

// The main settings window. One page per file; the nav, the title row and the layout switcher
// stay with it.
internal sealed partial class SettingsForm
{
    private Control BuildBrandRow()
    {
        var menu = new ContextMenuStrip();
        Theme.StyleMenu(menu);
        bool menuClosing = false;
        // A caption that starts each group of the menu.
        void Section(string title) => menu.Items.Add(new ToolStripLabel(title));
        Section(SideNav.Display("Layouts"));
        menu.Items.Add(L.T("Import layout..."), null, (_, _) => ImportLayouts());
        var undo = menu.Items.Add(L.T("Undo layout switch"), null, (_, _) =>
        {
            UndoSwitch!();
            RefreshAllLayouts();
        });
        // The folder name doubles as the label; the handler restores that folder, so a stale label
        // can never name a snapshot it no longer describes.
        var lastSession = menu.Items.Add("", null, (_, _) =>
        {
            PutBackLastSession!();
            RefreshAllLayouts();
        });
        Section(L.T("Screens"));
        menu.Items.Add(L.T("Identify Screens"), null, (_, _) => IdentifyScreens.Show());
        menu.Items.Add(L.T("Arrange in Windows..."), null, (_, _) => LayoutBuilderPage.ArrangeInWindows());
        menu.Items.Add(SideNav.Display(RemoteTab), null, (_, _) => SelectTab(RemoteTab));
        Section("LayoutKeeper");
        // Flagged as a submenu on purpose: a bare arrow is the .NET convention for one, and a
        // sub-window that would otherwise open looks broken.
        var language = new ToolStripMenuItem(L.T("Language"));
        Theme.StyleMenu(language.DropDown);
        language.DropDownOpening += (_, _) => FillLanguageMenu(language.DropDown);
        // Keeps the submenu expandable while it's still being filled.
        language.DropDownItems.Add("");
        menu.Items.Add(language);
        menu.Items.Add(L.T("Users..."), null, (_, _) => SelectTab(UsersTab));
        menu.Items.Add(L.T("License Info..."), null, (_, _) => ShowLicenseInfo());
        Section(L.T("Help"));
        menu.Items.Add(L.T("Help"), null, (_, _) =>
        {
            // The .NET runtime only hands URLs to the shell with UseShellExecute on.
            var info = new ProcessStartInfo("https://product.example/help") { UseShellExecute = true };
            // Only the process handle is released; the browser keeps running. Start may return
            // null when the shell hands the URL to a process that is already running.
            Process.Start(info)?.Dispose();
        });
        menu.Items.Add(L.T("Tour: save your first layout"), null, (_, _) => StartScreenTour());
        menu.Items.Add(L.T("Tour: look around"), null, (_, _) => StartScreenTour());
        menu.Items.Add(ReportProblemForm.MenuText, null, (_, _) => ReportProblem!(this));
        var review = menu.Items.Add(L.T("Leave a Review..."), null, (_, _) => LeaveReview());
        menu.Items.Add(L.T("About LayoutKeeper"), null, (_, _) => ShowAbout());
        // A menuClosing set while the click is handled cancels this reopening, so the click that
        // closed the menu can't open it again.
        menu.Opening += (_, e) => e.Cancel = menuClosing;
        // What the menu offers follows what can be done right now.
        menu.Opening += (_, _) =>
        {
            undo.Enabled = CanUndoSwitch!();
            lastSession.Text = LastSessionLabel!() ?? "";
            lastSession.Visible = lastSession.Text.Length > 0;
            review.Visible = ReviewLicense() is not null;
        };
        // Closed by a click on the hamburger itself: that click must not open it again.
        menu.Closed += (_, _) => menuClosing = _hamburger!.ClientRectangle.Contains(_hamburger.PointToClient(Cursor.Position));

        var hamburger = new Button { Size = new Size(30, 30), FlatStyle = FlatStyle.Flat, ForeColor = Theme.Text, AccessibleName = "Menu", Anchor = AnchorStyles.Left, Margin = new Padding(4, 0, 0, 0), Cursor = Cursors.Hand };
        hamburger.Paint += (_, e) => DrawLines(e.Graphics, hamburger.ClientRectangle, Theme.Text);
        _hamburger = hamburger;
        hamburger.FlatAppearance.BorderSize = 0;
        hamburger.FlatAppearance.MouseOverBackColor = Theme.Panel;
        // The close toggles it, so a click on the open window's own hamburger shuts it rather than
        // reopening: the pull-down has already gone before the button sees the click.
        hamburger.Click += (_, _) => ToggleMenu();
        var name = new Label { Text = "LayoutKeeper\u2122", Font = new Font(Font.FontFamily, Font.Size, FontStyle.Bold), AutoSize = true, Anchor = AnchorStyles.Left, Margin = Padding.Empty };
        var row = new TableLayoutPanel { Dock = DockStyle.Left, Width = 168, Height = 30, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty };
        row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        row.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        row.Controls.Add(hamburger, 0, 0);
        row.Controls.Add(name, 1, 0);
        MoveWindowFrom(row);
        MoveWindowFrom(name);
        _brandName = name;
        return row;

        void ToggleMenu()
        {
            if (menuClosing) { menuClosing = false; return; }
            menu.Show(hamburger, new Point(0, hamburger.Height));
        }
    }

    /// <summary>The three lines of a hamburger button, centred in <paramref name="bounds"/>.</summary>
    private static void DrawLines(Graphics g, Rectangle bounds, Color color)
    {
        using var pen = new Pen(color, 2);
        int x = bounds.Left + bounds.Width / 2, y = bounds.Top + bounds.Height / 2;
        for (int dy = -6; dy <= 6; dy += 6) g.DrawLine(pen, x - 8, y + dy, x + 8, y + dy);
    }

    // The license a review is written under. A license that hasn't been issued yet has no key,
    // so there's no ID to write the review under.
    private (string LicenseKey, string InstanceId, string CustomerName)? ReviewLicense()
    {
        // Only a licensed KeyLicensing with a key gets a review; any other license, or a key that
        // is null, returns null.
        if (_licensing.Status.Kind != LicenseKind.Licensed || _licensing is not KeyLicensing { LicenseKey: { } key } licensing)
            return null;
        return (key, licensing.InstanceId, licensing.CustomerName);
    }

    // One review per license. ReviewedLicense holds that license's ID, so a new license asks again.
    private void LeaveReview()
    {
        if (ReviewLicense() is not (var key, var instanceId, var customerName))
            return;
        var licenseId = Review.LicenseId(key);
        // The saved settings are compared against the license ID from the key, so a second review
        // is refused only for that same license.
        if (_service.Settings.Load().ReviewedLicense == licenseId)
        {
            ThemedMessage.Show(this, L.T("You've already left a review with this license. Thank you!"), L.T("Leave a Review"));
            return;
        }
        using var form = new ReviewForm(key, instanceId, customerName);
        form.ShowDialog(this);
        // The review counts only once the form reports Done, so a dialog that was closed or
        // cancelled asks again next time.
        if (form.Done)
            _service.Settings.Save(_service.Settings.Load() with { ReviewedLicense = licenseId });
    }

    // Reached from the menu, which has no tab for it: it pops up the License page under its own
    // title, rather than selecting anything.
    private void ShowLicenseInfo() =>
        ShowPagePopup(LicenseTab, L.T("License Info"), new Size(680, 320), resizable: false);

    private void ShowStartupApps() =>
        ShowPagePopup(StartupTab, L.T("Start Up Apps"), new Size(820, 520), resizable: true);

    private void ShowIgnoredApps()
    {
        RefreshIgnored();
        ShowPagePopup(IgnoredTab, L.T("Ignored Apps"), new Size(820, 520), resizable: true);
    }

    // The same pattern as every other popup here: the page that lives in the window is moved into a
    // modal dialog of its own and put back where it was, so the list exists exactly once and the
    // tools keep working on it.
    private void ShowPagePopup(string section, string title, Size size, bool resizable)
    {
        // Only one page popup at a time: a second request brings the open one forward rather than
        // taking the page out of a dialog that still holds it.
        if (_pagePopup is { } open) { open.Activate(); return; }
        // A name with no page does nothing, so SelectTab forwarding an unknown section shows no
        // empty dialog.
        var page = _sections.GetValueOrDefault(section);
        if (page is null) return;
        var originalParent = page.Parent;
        using var dialog = new Form
        {
            AutoScaleMode = AutoScaleMode.None,
            Text = title,
            Icon = AppIcon.Window,
            FormBorderStyle = resizable ? FormBorderStyle.Sizable : FormBorderStyle.FixedDialog,
            MaximizeBox = resizable,
            MinimizeBox = false,
            ShowInTaskbar = false,
            StartPosition = FormStartPosition.CenterParent,
            ClientSize = new Size(this.LogicalToDeviceUnits(size.Width), this.LogicalToDeviceUnits(size.Height)),
            Padding = new Padding(this.LogicalToDeviceUnits(8))
        };
        if (resizable) dialog.MinimumSize = new Size(this.LogicalToDeviceUnits(560), this.LogicalToDeviceUnits(360));
        Theme.ApplyWindow(dialog);
        var wasVisible = page.Visible;
        _loading = true;
        dialog.Controls.Add(page);
        page.Visible = true;
        // A popup has to pick up what it paints from the start; the page set its visibility by hand
        // while it was shown one at a time, so its own flag rows lost theirs moving between parents.
        dialog.Shown += (_, _) => _loading = false;
        _pagePopup = dialog;
        try { dialog.ShowDialog(this); }
        finally
        {
            _pagePopup = null;
            // Set again before the page moves back, so anything its visibility change raises while
            // it changes parents is treated as loading and not as a user edit.
            _loading = true;
            // The page goes back to the parent it had before, and it keeps the Visible flag it had
            // there, so a hidden page stays hidden behind the page on show.
            originalParent?.Controls.Add(page);
            page.Visible = wasVisible;
            _loading = false;
        }
    }

    private void ShowAbout()
    {
        using var icon = AppIcon.Image(256);
        ThemedMessage.ShowWithPicture(this, $"LayoutKeeper\u2122 {UpdateFlow.Current.ToString(3)}\n\n"
            + "Copyright \u00a9 2026 Jordan Vale\n"
            + "https://product.example", L.T("About LayoutKeeper"), icon);
    }

    private void AddPage(string name, Control page)
    {
        page.Dock = DockStyle.Fill;
        page.Visible = false;
        _sectionHost.Controls.Add(page);
        _sections[name] = page;
    }

    // Compares device pixels against a logical breakpoint: the settings live at device resolution.
    private void FitCompact()
    {
        if (_brandRow is null || IsDisposed) return;
        // Example: with CompactBelow at 700 and the window at 150%, the nav collapses below 1050
        // device pixels.
        var compact = ClientSize.Width < this.LogicalToDeviceUnits(CompactBelow);
        if (compact == _compact) return;
        // The full nav width is read once, before the first switch to compact, so going back to
        // full width returns to the width the nav was built with.
        if (_navFullWidth == 0) _navFullWidth = _nav.Width;
        _compact = compact;
        var width = compact ? this.LogicalToDeviceUnits(56) : _navFullWidth;
        SuspendLayout();
        _nav.Width = width;
        _brandRow.Width = width;
        if (_brandName is not null) _brandName.Visible = !compact;
        foreach (var item in _nav.Controls.OfType<SideNavButton>())
        {
            item.Compact = compact;
            // The buttons are inset 6 logical pixels a side when compact and 10 otherwise, which
            // is why the width loses 12 or 20.
            item.Width = width - this.LogicalToDeviceUnits(compact ? 12 : 20);
            item.Margin = new Padding(this.LogicalToDeviceUnits(compact ? 6 : 10), item.Margin.Top, this.LogicalToDeviceUnits(compact ? 6 : 10), item.Margin.Bottom);
            // Tooltips only in compact mode, where the button labels are hidden.
            _windowTips.SetToolTip(item, compact ? item.Text : null);
        }
        ResumeLayout(performLayout: true);
        FitTopRow();
    }

    // Spreads the free height of the nav over the gaps below its buttons, between 2 and 6 logical
    // pixels each.
    private void FitNav()
    {
        var items = _nav.Controls.OfType<SideNavButton>().Where(InMenu).ToList();
        if (items.Count == 0) return;
        var free = _nav.ClientSize.Height - _nav.Padding.Vertical - items.Sum(b => b.Height);
        // Example at 100% scale: 200 free pixels over 10 buttons gives 20, which is held to 6; a
        // negative free height goes up to 2.
        var gap = Math.Max(this.LogicalToDeviceUnits(2), Math.Min(this.LogicalToDeviceUnits(6), free / items.Count));
        // Only margins that differ are set again, so a repeat call with the same gap doesn't start
        // another layout pass.
        foreach (var item in items.Where(b => b.Margin.Bottom != gap))
            item.Margin = new Padding(item.Margin.Left, item.Margin.Top, item.Margin.Right, gap);
    }

    private void AddSection(string name, string glyph, Control page)
    {
        AddPage(name, page);
        var button = new SideNavButton(name, glyph);
        button.CheckedChanged += (_, _) => { if (button.Checked) ShowPage(name); };
        _nav.Controls.Add(button);
    }

    private void ShowPage(string name)
    {
        if (_sections.GetValueOrDefault(name) is not { } page) return;
        // While syncing is off, go to the Sync box in Settings, which is where syncing is set up.
        // Deferred, because this runs in the handler of the button that was clicked.
        if (name == YourPcsTab && _sync.Mode == SyncMode.Off)
        {
            // ShowSyncSettings checks another button, so running it inside this CheckedChanged
            // would change the selection while it's still being handled.
            BeginInvoke(ShowSyncSettings);
            return;
        }
        foreach (var candidate in _sections.Values)
            candidate.Visible = candidate == page;
        _sectionTitle.Text = SideNav.Display(name);
        _layoutActions.Visible = name == "Layouts";
        _onLayoutsPage = name == "Layouts";
        _currentPage = name;
        AlignLayoutActions();
        FitToLayouts();
        if (name == BuilderTab) _builder.Showing();
        if (name == YourPcsTab) _yourPcs?.LoadAsync();
        // Sync settings live in this tab.
        if (name == "Settings") _syncBox?.Reload();
    }

    // Dimmed while syncing is off, with a tip that says where to turn it on.
    private void ShowYourPcsEntry()
    {
        if (IsDisposed || _nav.Controls[YourPcsTab] is not SideNavButton entry) return;
        var enabled = _sync.Mode != SyncMode.Off;
        entry.Dim = !enabled;
        _windowTips.SetToolTip(entry, enabled ? "" : L.T("Turn on Sync layouts between my PCs in Settings to see your other PCs here."));
        // A dimmed entry can't stay the page on show; the window goes to Settings, where syncing
        // gets turned on.
        if (!enabled && entry.Checked) SelectTab("Settings");
    }

    private static bool InMenu(SideNavButton entry) => true;

    // ObserveChanges fires on a pool thread; everything that reads the syncer has to land on
    // the form's own thread, and has to wait until there is one.
    private void SyncChanged()
    {
        // With no handle yet BeginInvoke has no thread to post to, so the change is dropped here
        // and the entry is set when the window next builds it.
        if (IsHandleCreated && !IsDisposed) BeginInvoke(ShowYourPcsEntry);
    }

    private void ShowTriggers()
    {
        RefreshTriggers();
        ShowPagePopup(TriggersTab, SideNav.Display(TriggersTab), new Size(820, 520), resizable: true);
    }

    // The brand row, the title, the actions, the user button and the window buttons share the top
    // row, so the window can't be any narrower than all of them together.
    private void FitTopRow()
    {
        if (_brandRow is null || IsDisposed) return;
        // The first call records the designed minimum width, so the floor can only go up from it
        // and a wide header never lowers the minimum below it.
        if (_baseMinimumWidth == 0)
            _baseMinimumWidth = MinimumSize.Width;
        var section = _sectionTitle.Visible ? _sectionTitle.PreferredSize.Width + _sectionTitle.Margin.Horizontal : 0;
        var actions = _layoutActions.Visible
            ? _layoutActions.Controls.Cast<Control>().Where(c => c.Visible).Select(c => c.Width).DefaultIfEmpty().Max() + _layoutActions.Margin.Horizontal
            : 0;
        var user = _userButton.Visible ? _userButton.PreferredSize.Width + _userButton.Margin.Horizontal : 0;
        var needed = _brandRow.Width + _header.Padding.Horizontal + section + actions + user + _windowButtons.PreferredSize.Width + this.LogicalToDeviceUnits(8);
        var floor = Math.Max(_baseMinimumWidth, needed);
        if (MinimumSize.Width != floor)
            MinimumSize = new Size(floor, MinimumSize.Height);
    }

    // The page's own name shows everywhere but on Layouts; the actions sit in one row when they fit
    // beside the title and the user button, and stack when they don't.
    private void AlignLayoutActions()
    {
        if (_header.Parent is null) return;
        _sectionTitle.Visible = !_onLayoutsPage;
        FitTopRow();
        var textWidth = _sectionTitle.Visible ? _sectionTitle.PreferredSize.Width + _sectionTitle.Margin.Horizontal : 0;
        var userWidth = _userButton.Visible ? _userButton.PreferredSize.Width + _userButton.Margin.Horizontal : 0;
        var available = _header.ClientSize.Width - _header.Padding.Horizontal - textWidth - userWidth - _layoutActions.Margin.Horizontal;
        var actions = _layoutActions.Controls.Cast<Control>().Where(c => c.Visible).ToList();
        // The actual gap, not a per-button guess: the row has to switch before a wrapped
        // button draws outside the panel that reports it, which has no scroll to show it.
        var gap = this.LogicalToDeviceUnits(16);
        // Example at 100% scale: three visible actions 120, 140 and 100 wide need 360 + 16 * 2 =
        // 392 pixels; with less room available the actions stack top-down.
        var inline = actions.Sum(c => c.Width) + gap * Math.Max(0, actions.Count - 1);
        var stacked = inline <= available ? FlowDirection.LeftToRight : FlowDirection.TopDown;
        var state = (_header.ClientSize.Width, textWidth, userWidth, inline);
        // Remembering the state it last switched for stops a flip back and forth on the same
        // widths, where each new flow direction would change the sizes that chose it.
        if (_layoutActions.FlowDirection != stacked && state != _actionsSwitchedFor)
        {
            _actionsSwitchedFor = state;
            _layoutActions.FlowDirection = stacked;
            // FlowDirection doesn't invalidate, and the buttons keep their old positions until
            // a layout runs; without it the first action in reading order sits under the label.
            if (IsHandleCreated)
                BeginInvoke(() =>
                {
                    _header.PerformLayout();
                    _header.Parent?.PerformLayout();
                    _header.Parent?.Parent?.PerformLayout();
                });
        }
    }

    // Walks through the window one step at a time, pointing at the tiles, the hotkey, the
    // Automatic page and the menu.
    public void StartScreenTour()
    {
        // Only one tour at a time; a call while a tour runs does nothing.
        if (_tour is not null || IsDisposed) return;
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
        var firstRow = _tiles.Controls.OfType<Panel>().FirstOrDefault();
        // Falls back to the displayed key when the settings yield no hotkey in effect, so the step
        // text always names a key.
        var hotkey = LayoutSwitcher.HotkeyInEffect(new SettingsStore().Load()) ?? LayoutSwitcher.DefaultHotkey;
        List<TourStep> steps =
        [
            new("Layouts", () => firstRow is { IsDisposed: false } r && !r.IsDisposed ? r.RectangleToScreen(r.ClientRectangle) : null,
                L.T("Your layouts"),
                L.T("Each tile is a layout. Click one to switch to it. Drag tiles to put them in order: the one on top is your default.")),
            new("Layouts", () => firstRow is { IsDisposed: false } r && !r.IsDisposed
                ? r.RectangleToScreen(r.Controls[1].Bounds) : null,
                L.T("A picture of each layout"), L.T("Rest the mouse on a screen to see the apps and windows on it. The arrows in the corner take a new picture.")),
            new("Layouts", () => firstRow is { IsDisposed: false } r && !r.IsDisposed
                ? r.RectangleToScreen(((LayoutTile)r.Controls[0]).Gear.Bounds) : null,
                L.T("The gear"), L.T("Everything for one layout: rename it, give it a hotkey, choose which apps and files reopen, export it or delete it.")),
            new("Layouts", () => (_userButton.Visible ? (Control)_userButton : _layoutActions) is { IsDisposed: false } control
                ? control.RectangleToScreen(control.ClientRectangle) : null,
                L.T("Save and update"), L.T("+ New Layout saves the windows you have open now as a new layout. Update with Open Windows saves them into your default layout.")),
            new("Settings", () => ScreenBounds(_switcherRow), L.T("One key for every layout"), L.T("Press {0} anywhere to see all your layouts and pick one, without opening this window. You can change the key here.", hotkey)),
            new(AutomaticTab, () => ScreenBounds(_monitorGroup),
                L.T("When monitors change"), L.T("Choose whether LayoutKeeper puts your windows back by itself when a monitor is plugged in or out, asks first, or does nothing.")),
            new("Layouts", () => _hamburger is { IsDisposed: false } control
                ? control.RectangleToScreen(control.ClientRectangle) : null,
                L.T("More in this menu"), L.T("Automatic is everything LayoutKeeper does by itself: monitor changes, signing in, App Triggers. Settings has the rest, with Start Up Apps and Ignored Apps.")),
            new("Layouts", () => _hamburger is { IsDisposed: false } control
                ? control.RectangleToScreen(control.ClientRectangle) : null,
                L.T("The menu"), L.T("Identify Screens, Remote Desktop and the language; Users, for several people on one PC; Report a problem, if something goes wrong; and both tours, to see this again."))
        ];
        // The tour asks for a section per step; null means Layouts.
        _tour = new ScreenTour(this, steps, section => { if (!IsDisposed && !Disposing) SelectTab(section ?? "Layouts"); });
        // Not while this form is closing, or it answers a close that is already gone.
        _tour.Closed += () => { _tour = null; if (!IsDisposed && !Disposing) SelectTab("Layouts"); };
        _tour.Start();
    }

    public void SelectTab(string name)
    {
        // These four pages have no nav entry and open as popups. They are posted so the modal loop
        // doesn't start inside the caller's handler.
        if (name == LicenseTab) { BeginInvoke(ShowLicenseInfo); return; }
        if (name == StartupTab) { BeginInvoke(ShowStartupApps); return; }
        if (name == IgnoredTab) { BeginInvoke(ShowIgnoredApps); return; }
        if (name == TriggersTab) { BeginInvoke(ShowTriggers); return; }
        if (name == UsersTab) { BeginInvoke(OpenUsers); return; }
        if (_nav.Controls[name] is SideNavButton button && InMenu(button))
        {
            // Checking the button shows the page through its CheckedChanged handler.
            button.Checked = true;
            return;
        }
        // Pages that aren't in the nav, such as Users and Remote Desktop, are shown from the menu
        // with no nav button checked.
        foreach (var box in _nav.Controls.OfType<SideNavButton>())
            box.Checked = false;
        ShowPage(name);
    }

    // Settings now has a Sync box instead of a page of its own.
    private void ShowSyncSettings()
    {
        SelectTab("Settings");
        var page = _syncBox?.Parent;
        if (page is ScrollableControl scroll)
            BeginInvoke(() => scroll.ScrollControlIntoView(_syncBox!));
    }

    private Control BuildLayoutsTab()
    {
        _tiles.Resize += (_, _) => FitTileRows();
        _tiles.AutoScroll = false;
        // Resetting the horizontal range only takes effect with AutoScroll off; AutoScroll is
        // turned back on afterwards so the tiles still scroll vertically with no horizontal bar.
        _tiles.HorizontalScroll.Maximum = 0;
        _tiles.HorizontalScroll.Visible = false;
        _tiles.AutoScroll = true;
        _tiles.HandleCreated += (_, _) => WindowChrome.DarkScrollbars(_tiles.Handle);
        AcceptDrops(_tiles);
        var board = new Panel();
        board.Controls.Add(_tiles);
        board.Controls.Add(_dropLine);
        AcceptDrops(_dropLine);
        return board;
    }
}
