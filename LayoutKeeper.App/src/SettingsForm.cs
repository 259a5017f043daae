/*
 * A borderless, self-drawn settings window for LayoutKeeper, organized into pages. The constructor
 * builds every control, the side nav, the pages and the header, then loads the saved settings, the
 * license state and the layouts, and opens the Layouts page. LoadSettings copies stored settings
 * into the controls while _loading is set, so the controls' handlers don't write back. WndProc and
 * the resize overrides replace the missing Windows frame: they handle maximizing, edge resizing
 * and putting back the last normal size. FittingSize and FitToLayouts size the window to its
 * content until the user resizes it by hand, and ShowLocked and the user menu reflect the lock and
 * the signed-in user.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using LayoutKeeper.Core;
using LayoutKeeper.Core.Licensing;

namespace LayoutKeeper.App;

/// <summary>
/// The window you open from the system tray — LayoutKeeper's control panel.
///
/// <see cref="CanUndoSwitch"/> and <see cref="UndoSwitch"/> drive the Undo switch button, and
/// <see cref="LastSessionLabel"/> and <see cref="PutBackLastSession"/> produce and trigger the
/// "put back what you had open" row.
///
/// Writes settings as you go — there's no save/cancel.
/// </summary>
sealed partial class SettingsForm : Form
{
    /// <summary>
    /// Page names. _currentPage is compared against them, and FittingSize looks the current one up
    /// in _sections. The public ones can be named from outside this class.
    /// </summary>
    public const string LicenseTab = "License";
    public const string StartupTab = "Startup apps";
    private const string BuilderTab = "Build a Layout";
    private const string RemoteTab = "Remote Desktop";
    private const string TriggersTab = "App Triggers";
    private const string AutomaticTab = "Automatic";
    private const string YourPcsTab = "Your PCs";
    public const string IgnoredTab = "Ignored apps";
    private const string UsersTab = "Users";

    private readonly LayoutService _service;
    private readonly ILicensing _licensing;
    private readonly UpdateFlow _updates;
    /// <summary>
    /// Callback that receives a layout. It is stored here for use elsewhere in the form.
    /// </summary>
    private readonly Action<Layout> _restore;
    private readonly Func<IReadOnlyList<string>> _reloadHotkeys;
    private readonly SyncRunner _sync;
    private YourPcsPage? _yourPcs;
    private SyncSettingsBox? _syncBox;
    private PasscodeBox? _passcodeBox;
    private readonly FlowLayoutPanel _nav;
    private readonly Panel _sectionHost;
    /// <summary>
    /// Maps a page name to the control that shows it. FittingSize reads the current page's
    /// preferred width from this map.
    /// </summary>
    private readonly Dictionary<string, Control> _sections;
    private readonly FlowLayoutPanel _windowButtons;
    private readonly TableLayoutPanel _header;
    private readonly Label _sectionTitle;
    /// <summary>
    /// Logical pixels. Every use goes through LogicalToDeviceUnits, so the real gap grows with DPI.
    /// </summary>
    private const int Gap = 16;
    private const int NavRightMargin = 12;
    private readonly FlowLayoutPanel _tiles;
    private readonly Label _noLayouts;
    private readonly ContextMenuStrip _gearMenu;
    private readonly Panel _dropLine;
    private readonly ThemedButton _newLayoutButton;
    private readonly ThemedButton _updateButton;
    private readonly FlowLayoutPanel _layoutActions;
    private string? _activeLayout;
    private readonly ListView _startupList;
    private readonly StartupApps _startupApps;
    private readonly ListView _ignoredList;
    private readonly ToggleSwitch _startupBox;
    private readonly ThemedRadio _delayAutomaticRadio;
    private readonly ThemedRadio _delayTimeRadio;
    private readonly TextBox _delayMinutes;
    private readonly TextBox _delaySeconds;
    private readonly ToggleSwitch _screenshotsBox;
    private readonly ThemedCombo _minimizedChoice;
    private readonly LayoutBuilderPage _builder;
    private readonly ToggleSwitch _rememberBox;
    private readonly ThemedCombo _autoUpdateEvery;
    private readonly ToggleSwitch _placeOpenedBox;
    private readonly ToggleSwitch _iconsBox;
    private readonly ToggleSwitch _zoneBackBox;
    private readonly ToggleSwitch _resizeNeighboursBox;
    private readonly ToggleSwitch _shiftSnapBox;
    private readonly ToggleSwitch _saveMovesBox;
    private readonly ToggleSwitch _minimizedBackBox;
    private readonly ToggleSwitch _closeOthersBox;
    private readonly ThemedCombo _documentChoice;
    private readonly ThemedCombo _monitorChoice;
    private readonly ToggleSwitch _updatesBox;
    private readonly Button _checkNowButton;
    private SettingRow? _updateRow;
    private readonly Label _licenseStatus;
    private readonly Label _licenseDetail;
    private readonly TextBox _keyBox;
    private readonly Button _activateButton;
    private readonly FlowLayoutPanel _keyRow;
    private readonly LinkLabel _findKeyLink;
    private readonly Label _licenseMessage;
    private readonly Button _deactivateButton;
    private readonly LinkLabel _buyLink;
    private readonly Label _licenseHint;
    /// <summary>
    /// True only while LoadSettings is assigning control values. The settings' change handlers
    /// check it so they don't save values that were only just loaded.
    /// </summary>
    private bool _loading;
    private const int WindowWidth = 1180;
    private const int WindowHeight = 760;
    private bool _loadingInstalled;
    private Form? _pagePopup;
    /// <summary>
    /// FittingSize uses this and _currentPage to decide whether the window must be wide enough for
    /// a page other than Layouts.
    /// </summary>
    private bool _onLayoutsPage = true;
    private string? _currentPage;
    private Control? _delayOptions;
    private bool _switchingStartup;
    /// <summary>
    /// Glyph strings passed to the lock button's SetGlyph. ShowLocked switches between the two.
    /// </summary>
    private const string LockedGlyph = "\uE72E";
    private const string UnlockedGlyph = "\uE785";
    private readonly WindowButton _lockButton;
    private readonly Label _lockedLabel;
    /// <summary>
    /// The controls disabled while LayoutKeeper is locked. The array is filled at the end of the
    /// constructor, once all of them exist.
    /// </summary>
    private Control[] _lockedParts;
    /// <summary>
    /// Set only by ShowLocked. LockClicked and ShowUserMenu branch on it.
    /// </summary>
    private bool _locked;
    private Control? _hamburger;
    private Control? _switcherRow;
    private Control? _monitorGroup;
    private ScreenTour? _tour;
    private readonly Button _userButton;

    /// <summary>
    /// Builds a drop-down list wide enough for its longest choice. The width is the widest text in
    /// the default font, plus a scroll bar width and 16 for the arrow. For example, 120 px of text
    /// with a 17 px scroll bar gives 153.
    /// </summary>
    private static ThemedCombo NewChoice(string name, params string[] choices)
    {
        var combo = new ThemedCombo { DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = name };
        combo.Items.AddRange(choices);
        // With no choices the default width is kept. _autoUpdateEvery and _remoteAwayMinutes are
        // built this way, empty.
        if (choices.Length != 0)
            combo.Width = choices.Max(c => TextRenderer.MeasureText(c, Control.DefaultFont).Width)
                + SystemInformation.VerticalScrollBarWidth + 16;
        return combo;
    }

    public SettingsForm(LayoutService service, ILicensing licensing, UpdateFlow updates, Action<Layout> restore,
        Func<IReadOnlyList<string>> reloadHotkeys, SyncRunner sync)
    {
        _service = service;
        _licensing = licensing;
        _updates = updates;
        _restore = restore;
        _reloadHotkeys = reloadHotkeys;
        _sync = sync;

        // Layout stays suspended while dozens of controls are added. It resumes at the end without
        // an immediate layout pass.
        SuspendLayout();
        Text = "LayoutKeeper";
        Icon = AppIcon.Window;
        // Automatic scaling is off. All sizes are scaled by hand with LogicalToDeviceUnits
        // instead.
        AutoScaleMode = AutoScaleMode.None;
        StartPosition = FormStartPosition.CenterScreen;
        _windowTips = new ToolTip();
        _sections = new Dictionary<string, Control>();

        // The layouts page: the tiles, and the line that shows where a dragged tile drops.
        _tiles = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(0, this.LogicalToDeviceUnits(13), 0, 0) };
        _noLayouts = new Label { Text = L.T("No layouts yet. Click + New Layout to save the windows you have open now."), AutoSize = true, ForeColor = Theme.SoftText, Margin = new Padding(3, 10, 3, 3) };
        _gearMenu = new ContextMenuStrip();
        Theme.StyleMenu(_gearMenu);
        _dropLine = new Panel { BackColor = Theme.Accent, Visible = false };

        // What the layouts page offers in the top row.
        _newLayoutButton = new ThemedButton(L.T("+ New Layout"), primary: true);
        _newLayoutButton.Click += SaveLayoutClicked;
        _updateButton = new ThemedButton(L.T("Update with Open Windows"));
        _updateButton.Click += OverwriteDefaultClicked;
        var wizardButton = new ThemedButton(L.T("Screen Wizard"));
        wizardButton.Click += EditScreensClicked;
        var moreButton = new ThemedButton(L.T("More") + "  ▾");
        var moreMenu = new ContextMenuStrip();
        Theme.StyleMenu(moreMenu);
        moreMenu.Items.Add(SideNav.Display(BuilderTab) + "...", null, BuildLayoutClicked);
        moreMenu.Items.Add(L.T("New layout with the Screen Wizard..."), null, NewScreenWizardClicked);
        moreMenu.Items.Add(L.T("Import layout..."), null, ImportClicked);
        moreButton.Click += (_, _) => moreMenu.Show(moreButton, new Point(0, moreButton.Height));
        _layoutActions = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Anchor = AnchorStyles.Left, Margin = new Padding(0, 6, 0, 6) };
        _layoutActions.Controls.AddRange(new Control[] { _newLayoutButton, _updateButton, wizardButton, moreButton });
        // Each action gets 16 logical pixels of space on its right and none elsewhere, so the
        // row's spacing is even.
        foreach (Control action in _layoutActions.Controls) action.Margin = new Padding(0, 0, this.LogicalToDeviceUnits(16), 0);
        _layoutActions.Resize += LayoutActionsResized;

        // The lists of the popup pages.
        _startupList = NewList();
        _ignoredList = NewList();
        _startupApps = new StartupApps();
        // Four columns, with the panel colour as its background.
        _triggerRows = new TableLayoutPanel { AutoSize = true, ColumnCount = 4, BackColor = Theme.Panel };

        // The settings, each filled by LoadSettings and saved by its handler.
        _startupBox = new ToggleSwitch { Text = L.T("LayoutKeeper starts when you sign in to Windows and puts your default layout back.") };
        _delayAutomaticRadio = new ThemedRadio { Text = L.T("Automatic"), AutoSize = true };
        _delayTimeRadio = new ThemedRadio { Text = L.T("Wait"), AutoSize = true, Anchor = AnchorStyles.Left };
        _delayMinutes = NewDelayBox(L.T("Minutes"));
        _delaySeconds = NewDelayBox(L.T("Seconds"));
        _screenshotsBox = new ToggleSwitch { Text = L.T("Each layout's tile shows a screenshot of its windows, taken when it's saved or on screen.") };
        // The item order must match MinimizedModes. LoadSettings uses the setting's index in that
        // array as SelectedIndex.
        _minimizedChoice = NewChoice(L.T("Minimized windows"), L.T("Restore them"), L.T("Leave them minimized"));
        _rememberBox = new ToggleSwitch();
        // Created with no items. LoadSettings only selects an entry once Items.Count is above
        // zero.
        _autoUpdateEvery = NewChoice(L.T("Keep layouts up to date"));
        _placeOpenedBox = new ToggleSwitch();
        _iconsBox = new ToggleSwitch();
        _zoneBackBox = new ToggleSwitch();
        _resizeNeighboursBox = new ToggleSwitch();
        _shiftSnapBox = new ToggleSwitch { Text = L.T("Hold Shift while you drag a window, and the spots of the screen show; let go over one to put the window there.") };
        _saveMovesBox = new ToggleSwitch();
        _minimizedBackBox = new ToggleSwitch { Text = L.T("A window you minimize comes back to its spot in the layout, not wherever it was moved to.") };
        _closeOthersBox = new ToggleSwitch { Text = L.T("When you choose a layout, windows that aren't part of it are closed.") };
        // The item order must match DocumentModes, because the selected index comes from
        // Array.IndexOf on that array.
        _documentChoice = NewChoice(L.T("If a document is open"), L.T("Leave the window open"), L.T("Ask me"), L.T("Save it and close"));
        // The item order must match MonitorModes, for the same index mapping in LoadSettings.
        _monitorChoice = NewChoice(L.T("When monitors change"), L.T("Do nothing"), L.T("Ask first"), L.T("Put my windows back"));
        _updatesBox = new ToggleSwitch { Text = L.T("LayoutKeeper checks once a day whether a new version is out, and tells you.") };
        _checkNowButton = new ThemedButton(L.T("Check now"));
        _remoteAwayBox = new ThemedCheck(L.T("Disconnect my remote desktops when I'm away")) { AutoSize = true };
        // Starts empty. LoadSettings selects the index of the saved minutes in
        // RemotePrivacy.AwayChoices.
        _remoteAwayMinutes = NewChoice(L.T("Away after"));
        _coverBox = new HotkeyBox { AccessibleName = L.T("Privacy cover") };
        _switcherBox = new HotkeyBox { AccessibleName = L.T("LK Hotkey") };
        // A maximum width with zero height lets the auto-sized label wrap at 620 logical pixels
        // instead of growing wider.
        _switcherProblem = new Label { AutoSize = true, MaximumSize = new Size(this.LogicalToDeviceUnits(620), 0), ForeColor = Theme.Danger, Visible = false };
        _automaticPage = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(10) };

        // The license page.
        _licenseStatus = new Label { AutoSize = true, Margin = new Padding(3, 3, 3, 6) };
        _licenseDetail = new Label { AutoSize = true, MaximumSize = new Size(this.LogicalToDeviceUnits(620), 0), Margin = new Padding(3, 0, 3, 10) };
        _keyBox = new TextBox { Width = this.LogicalToDeviceUnits(320), AccessibleName = L.T("License key") };
        _activateButton = new ThemedButton(L.T("Activate"), primary: true);
        _keyRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        _findKeyLink = new LinkLabel { Text = L.T("Where do I find my license key?"), AutoSize = true };
        _licenseMessage = new Label { AutoSize = true, MaximumSize = new Size(this.LogicalToDeviceUnits(620), 0) };
        _deactivateButton = new ThemedButton(L.T("Remove from this PC"));
        _buyLink = new LinkLabel { Text = L.T("Buy a license"), AutoSize = true };
        _licenseHint = new Label { Text = L.T("One license key works on your own PCs."), AutoSize = true, ForeColor = Theme.SoftText, Margin = new Padding(3, 10, 3, 3) };

        // The top row: the brand and its menu over the nav, then the page's name, the layout
        // actions, the user, and the window's own buttons.
        _sectionTitle = new Label { AutoSize = true, Anchor = AnchorStyles.Left, Font = new Font(Font.FontFamily, Font.Size * 1.4f, FontStyle.Bold), Margin = new Padding(0, 0, this.LogicalToDeviceUnits(Gap), 0) };
        _userButton = new ThemedButton("", secondary: true) { Anchor = AnchorStyles.Left, Visible = false };
        _userButton.Click += UserMenuClicked;
        _lockedLabel = new Label { AutoSize = true, Anchor = AnchorStyles.Left, ForeColor = Theme.Highlight, Visible = false };
        _lockButton = new WindowButton(UnlockedGlyph, L.T("Lock LayoutKeeper"));
        _lockButton.Click += LockButtonClicked;
        _windowTips.SetToolTip(_lockButton, L.T("Lock LayoutKeeper"));
        var minimizeButton = new WindowButton(MinimizeGlyph, "Minimize");
        minimizeButton.Click += MinimizeClicked;
        _maximizeButton = new WindowButton(MaximizeGlyph, "Maximize");
        _maximizeButton.Click += MaximizeClicked;
        var closeButton = new WindowButton(CloseGlyph, "Close");
        closeButton.Click += CloseClicked;
        _windowButtons = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Anchor = AnchorStyles.Top | AnchorStyles.Right, Margin = Padding.Empty };
        _windowButtons.Controls.AddRange(new Control[] { _lockButton, minimizeButton, _maximizeButton, closeButton });
        foreach (Control button in _windowButtons.Controls) button.Margin = Padding.Empty;
        // The six columns are: title, layout actions, a percent filler, the locked label, the user
        // button and the window buttons. Only the filler takes leftover width, which pushes the
        // last three to the right edge.
        _header = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 6, RowCount = 1, Padding = new Padding(this.LogicalToDeviceUnits(Gap), 0, 0, 0) };
        foreach (var width in new[] { SizeType.AutoSize, SizeType.AutoSize, SizeType.Percent, SizeType.AutoSize, SizeType.AutoSize, SizeType.AutoSize })
            _header.ColumnStyles.Add(new ColumnStyle(width, 100));
        _header.Controls.Add(_sectionTitle, 0, 0);
        _header.Controls.Add(_layoutActions, 1, 0);
        _header.Controls.Add(_lockedLabel, 3, 0);
        _header.Controls.Add(_userButton, 4, 0);
        _header.Controls.Add(_windowButtons, 5, 0);
        // Pressing on the header or the title behaves like a title bar, through MoveWindowFrom.
        MoveWindowFrom(_header);
        MoveWindowFrom(_sectionTitle);

        // The nav is 200 logical pixels wide, with top and bottom padding of 16 and 12.
        // FittingSize repeats these numbers when it works out navBelow.
        _nav = new FlowLayoutPanel
        {
            Dock = DockStyle.Left, Width = this.LogicalToDeviceUnits(200), FlowDirection = FlowDirection.TopDown, WrapContents = false,
            AutoScroll = true, Padding = new Padding(0, this.LogicalToDeviceUnits(16), 0, this.LogicalToDeviceUnits(12)),
        };
        _nav.HandleCreated += NavHandleCreated;
        _nav.Resize += NavResized;
        // The left padding is NavRightMargin and the right and bottom padding is Gap, both scaled.
        _sectionHost = new Panel { Dock = DockStyle.Fill, Padding = new Padding(this.LogicalToDeviceUnits(NavRightMargin), 0, this.LogicalToDeviceUnits(Gap), this.LogicalToDeviceUnits(Gap)) };

        // Every page, in the nav's order; the last five have no nav entry and open from the menu or
        // from a row of another page.
        _builder = new LayoutBuilderPage(_service, LayoutBuilt);
        _yourPcs = new YourPcsPage(_service, _sync, RefreshAllLayouts, ShowSyncSettings);
        var general = BuildGeneralTab();
        // Pages added with AddSection take a glyph; those added with AddPage don't. The order of
        // the calls is the order the nav shows.
        AddSection("Layouts", "\uE80A", BuildLayoutsTab());
        AddSection(AutomaticTab, "\uE945", BuildAutomaticTab());
        AddSection("Settings", "\uE713", general);
        AddSection(BuilderTab, "\uE8A9", _builder);
        AddSection(YourPcsTab, "\uE977", _yourPcs);
        AddPage(RemoteTab, BuildRemoteTab());
        AddPage(LicenseTab, BuildLicenseTab());
        AddPage(StartupTab, BuildStartupTab());
        AddPage(IgnoredTab, BuildIgnoredTab());
        AddPage(TriggersTab, BuildTriggersTab());
        // Each nav entry fills the nav minus 20 px, with 10 px margins on both sides. At 96 DPI a
        // 200 px nav gives 180 px entries.
        foreach (var entry in _nav.Controls.OfType<SideNavButton>())
        {
            entry.Width = _nav.Width - this.LogicalToDeviceUnits(20);
            entry.Margin = new Padding(this.LogicalToDeviceUnits(10), 0, this.LogicalToDeviceUnits(10), this.LogicalToDeviceUnits(4));
        }

        _brandRow = BuildBrandRow();
        // Given the nav's width so the brand sits directly above it.
        _brandRow.Width = _nav.Width;
        _topRow = new Panel { Dock = DockStyle.Top, Height = this.LogicalToDeviceUnits(50) };
        _topRow.Controls.Add(_header);
        _topRow.Controls.Add(_brandRow);
        // The row grows when the layout actions stack, and never gets lower than 50.
        _header.SizeChanged += (_, _) => _topRow.Height = Math.Max(this.LogicalToDeviceUnits(50), _header.Height);
        MoveWindowFrom(_topRow);

        // Sized once the window's buttons exist, since a resize updates them.
        Size = new Size(this.LogicalToDeviceUnits(WindowWidth), this.LogicalToDeviceUnits(WindowHeight));
        // FittingSize never returns less than this minimum of 560 by 420 logical pixels.
        MinimumSize = new Size(this.LogicalToDeviceUnits(560), this.LogicalToDeviceUnits(420));
        // Docking is laid out from the last control added back to the first. So the top row spans
        // the full width, the nav takes the left side below it, and the host fills the rest.
        Controls.Add(_sectionHost);
        Controls.Add(_nav);
        Controls.Add(_topRow);
        // Relies on _hamburger having been assigned by this point; the null-forgiving operator
        // asserts it.
        _lockedParts = [_nav, _sectionHost, _layoutActions, _hamburger!];
        Theme.ApplyWindow(this);
        ResumeLayout(performLayout: false);

        // Sync change notifications are subscribed only after all the controls exist. FormClosed
        // runs UnhookSync.
        _sync.Changed += SyncChanged;
        FormClosed += UnhookSync;
        // Settings load first, then the license and the layouts, and only then is the Layouts page
        // selected.
        LoadSettings();
        RefreshLicense();
        RefreshLayouts();
        ShowYourPcsEntry();
        SelectTab("Layouts");

        // Shared setup for the two checkbox lists: detail view, full-row selection, fixed headers
        // and no border.
        static ListView NewList() => new()
        {
            View = View.Details, CheckBoxes = true, FullRowSelect = true, Dock = DockStyle.Fill,
            HeaderStyle = ColumnHeaderStyle.Nonclickable, BorderStyle = BorderStyle.None,
        };
    }

    /// <summary>Puts every saved setting into the control that shows it. The controls' own
    /// handlers don't save meanwhile.</summary>
    public void LoadSettings()
    {
        // Can be called from outside, so a closed form is left alone.
        if (IsDisposed) return;
        var settings = _service.Settings.Load();
        _loading = true;
        try
        {
            // If reading the startup registration fails with an access, security or IO error, the
            // switch keeps whatever value it had.
            try { _startupBox.Checked = StartupRegistration.IsEnabled; }
            catch (Exception e) when (e is UnauthorizedAccessException or System.Security.SecurityException or IOException) { }
            // The delay options only make sense when LayoutKeeper starts at sign-in, so they
            // follow the switch.
            if (_delayOptions is not null) _delayOptions.Enabled = _startupBox.Checked;
            // A null delay means Automatic. Any number means Wait, and only then are the minute
            // and second boxes enabled.
            _delayTimeRadio.Checked = settings.SignInDelaySeconds is not null;
            _delayAutomaticRadio.Checked = settings.SignInDelaySeconds is null;
            _delayMinutes.Enabled = _delaySeconds.Enabled = _delayTimeRadio.Checked;
            // The stored total is split into minutes and seconds, so 95 shows as 1 and 35. With no
            // delay stored, the boxes show 0 and 30.
            _delayMinutes.Text = settings.SignInDelaySeconds is int delay ? (delay / 60).ToString() : "0";
            _delaySeconds.Text = settings.SignInDelaySeconds is int delaySeconds ? (delaySeconds % 60).ToString() : "30";
            // If the stored value is not in the array, IndexOf returns -1, which leaves the list
            // with nothing selected.
            _monitorChoice.SelectedIndex = Array.IndexOf(MonitorModes, settings.AutoRestore);
            // A nullable flag; null counts as off.
            _closeOthersBox.Checked = settings.CloseOtherWindows == true;
            _documentChoice.SelectedIndex = Array.IndexOf(DocumentModes, settings.CloseDocuments);
            _minimizedChoice.SelectedIndex = Array.IndexOf(MinimizedModes, settings.MinimizedWindows);
            _screenshotsBox.Checked = settings.ShowScreenshots;
            _rememberBox.Checked = settings.RememberWindows;
            _placeOpenedBox.Checked = settings.PlaceOpenedApps;
            _zoneBackBox.Checked = settings.ZoneAfterUnmaximize;
            _resizeNeighboursBox.Checked = settings.ResizeNeighbours;
            _saveMovesBox.Checked = settings.SaveWindowMoves == true;
            _shiftSnapBox.Checked = settings.SnapWhileDragging;
            _minimizedBackBox.Checked = settings.MinimizedBackToSpot;
            _iconsBox.Checked = settings.DesktopIcons;
            // Entry 0 means off. Entry i + 1 stands for the interval at position i in
            // IntervalChoices. Math.Max turns a -1 into 0, so an interval missing from the list
            // shows as the first one. For example, position 2 selects entry 3.
            if (_autoUpdateEvery.Items.Count > 0)
                _autoUpdateEvery.SelectedIndex = settings.AutoUpdateLayout
                    ? 1 + Math.Max(0, Array.IndexOf(LayoutAutoUpdate.IntervalChoices, LayoutAutoUpdate.Interval(settings.AutoUpdateMinutes)))
                    : 0;
            _updatesBox.Checked = settings.CheckForUpdates;
            _remoteAwayBox.Checked = settings.DisconnectRemoteWhenAway;
            _remoteAwayMinutes.SelectedIndex = Array.IndexOf(RemotePrivacy.AwayChoices, settings.RemoteAwayMinutes);
            // A missing hotkey is parsed as an empty string, and a string that fails to parse
            // leaves the box empty.
            _coverBox.Value = Hotkey.TryParse(settings.PrivacyCoverHotkey ?? "", out var cover) ? cover : null;
            // Only a hotkey in effect that also parses is shown. Otherwise the box is cleared.
            _switcherBox.Value = LayoutSwitcher.HotkeyInEffect(settings) is { } switcher && Hotkey.TryParse(switcher, out var key) ? key : null;
            _switcherProblem.Text = LayoutSwitcher.Problem(settings, _service.Layouts.LoadAll()) ?? "";
            // The warning appears only when Problem returned text.
            _switcherProblem.Visible = _switcherProblem.Text.Length > 0;
            // The sync box may not exist yet, hence the null-conditional call.
            _syncBox?.Reload();
        }
        finally
        {
            // Reset in finally so an exception while loading can't leave every handler silenced.
            _loading = false;
        }
    }

    /// <summary>
    /// Hidden from designer serialization. These members are init-only with a private getter, so
    /// the creator supplies the callbacks and only this form reads them. Code that calls them with
    /// ! expects them to be set.
    /// </summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Func<bool>? CanUndoSwitch { private get; init; }
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Action? UndoSwitch { private get; init; }
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Func<string>? LastSessionLabel { private get; init; }
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Action? PutBackLastSession { private get; init; }
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Action? ShowFirstRun { private get; init; }
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public UserStore? Users { private get; init; }
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Action<IWin32Window>? ReportProblem { private get; init; }
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Action<IWin32Window>? ShowUsers { private get; init; }
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Func<IWin32Window, UserProfile, bool>? SwitchToUser { private get; init; }
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Action? LockNow { private get; init; }
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Func<bool>? Unlock { private get; init; }

    /// <summary>
    /// When locked, this only asks to unlock, and Unlock's result is ignored. Locking needs the
    /// current user to have a passcode. Without one, the user is asked to set one, and cancelling
    /// the question or the dialog stops before LockNow.
    /// </summary>
    private void LockClicked()
    {
        if (_locked) { Unlock!(); return; }
        if (!Users!.Current.HasPasscode)
        {
            if (ThemedMessage.Choose(this,
                    L.T("Locking needs a passcode, so only you can unlock it. Set one now?"),
                    L.T("Lock LayoutKeeper"), MessageBoxIcon.Information, [
                    (L.T("Set passcode..."), DialogResult.OK), (L.T("Cancel"), DialogResult.Cancel)]) != DialogResult.OK)
                return;
            if (!NewPasscodeDialog.Run(this, Users, Users.Current)) return;
            // After a new passcode is set, the passcode box reloads so the settings show it.
            _passcodeBox?.Reload();
        }
        LockNow!();
    }

    /// <summary>
    /// Applies a lock state made elsewhere. It disables the locked parts, swaps the lock glyph, its
    /// lit state and tooltip, shows or hides the label, then refits the top row because the label's
    /// width changed.
    /// </summary>
    public void ShowLocked(bool locked)
    {
        if (IsDisposed) return;
        _locked = locked;
        foreach (var control in _lockedParts) control.Enabled = !locked;
        _lockButton.SetGlyph(locked ? LockedGlyph : UnlockedGlyph, locked ? L.T("Unlock LayoutKeeper") : L.T("Lock LayoutKeeper"));
        _lockButton.Lit = locked;
        _windowTips.SetToolTip(_lockButton, locked ? L.T("Unlock LayoutKeeper") : L.T("Lock LayoutKeeper"));
        _lockedLabel.Text = L.T("Locked");
        // A bold font is made only the first time. Later calls see Font.Bold and reuse it.
        if (!_lockedLabel.Font.Bold) _lockedLabel.Font = new Font(Font, FontStyle.Bold);
        _lockedLabel.Visible = locked;
        FitTopRow();
    }

    /// <summary>
    /// Width in logical pixels of the strip along each edge that counts as a resize handle.
    /// </summary>
    private const int ResizeBorder = 5;
    private const string MinimizeGlyph = "\uE921";
    private const string MaximizeGlyph = "\uE922";
    private const string RestoreGlyph = "\uE923";
    private const string CloseGlyph = "\uE8BB";
    /// <summary>
    /// The Win32 messages WM_NCCALCSIZE and WM_NCHITTEST, and the HT codes returned for each edge
    /// and corner.
    /// </summary>
    private const int WmNcCalcSize = 0x83;
    private const int WmNcHitTest = 0x84, HtLeft = 10, HtRight = 11, HtTop = 12,
        HtTopLeft = 13, HtTopRight = 14, HtBottom = 15, HtBottomLeft = 16, HtBottomRight = 17;
    private readonly WindowButton _maximizeButton;
    private const int PicturePad = 10, PictureIcons = 38;
    /// <summary>
    /// The narrowest width, in logical pixels, that FittingSize allows for any page other than
    /// Layouts.
    /// </summary>
    private const int OtherPagesWidth = 900;

    /// <summary>
    /// Maximized, it fills the screen it is on rather than the whole window system's: Windows
    /// measures that zone from whichever screen it thinks the window is on, and that screen is
    /// another when a maximized window straddles the edge between two — so it comes up taller than
    /// the screen, mostly out of reach, and there is no settled state once it does.
    /// </summary>
    protected override void WndProc(ref Message m)
    {
        // A non-zero WParam means LParam points to the structure that holds the proposed window
        // rectangle.
        if (m.Msg == WmNcCalcSize && m.WParam != IntPtr.Zero)
        {
            if (WindowState == FormWindowState.Maximized) WindowChrome.KeepMaximizedOnMonitor(Handle, m.LParam);
            // Swallowing it makes the client area the whole window: no title bar, and the border
            // that would otherwise be drawn back in is gone too.
            m.Result = IntPtr.Zero;
            return;
        }

        // The default handling runs first, so a hit test result of 1 (HTCLIENT) means the point is
        // in the client area and may be turned into an edge.
        base.WndProc(ref m);

        // Without a border there is nothing to grab to resize, so resizing is granted at the four
        // edges ourselves. The corners have to be checked first: they overlap two edges, and the
        // ones a window passes on would grab instead.
        if (m.Msg == WmNcHitTest && (int)m.Result == 1 && WindowState == FormWindowState.Normal)
        {
            // The screen point is packed as two signed 16-bit values. Casting to short keeps
            // negative coordinates on monitors left of or above the primary one: x = -100 arrives
            // as 0xFF9C and comes back as -100.
            long lparam = (long)m.LParam;
            var point = PointToClient(new Point((short)(lparam & 0xffff), (short)((lparam >> 16) & 0xffff)));
            int border = this.LogicalToDeviceUnits(ResizeBorder);
            bool left = point.X < border, right = point.X >= ClientSize.Width - border,
                 top = point.Y < border, bottom = point.Y >= ClientSize.Height - border;
            // With a border of 5, the point (2, 2) is both top and left, so it becomes HtTopLeft
            // (13) rather than HtTop.
            int hit = top ? (left ? HtTopLeft : right ? HtTopRight : HtTop)
                : bottom ? (left ? HtBottomLeft : right ? HtBottomRight : HtBottom)
                : left ? HtLeft : right ? HtRight : 0;
            // Points away from every edge keep the client result, so the controls still receive
            // their clicks.
            if (hit != 0) m.Result = (IntPtr)hit;
        }
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);

        // The top strip reads as part of the window this way rather than as a Windows title bar.
        WindowChrome.UseDarkTitleBar(Handle);
        // And not as a Windows 11 window: squared corners, and none of Windows' white border.
        WindowChrome.RoundCorners(Handle, false);
        WindowChrome.RefreshFrame(Handle);
    }

    protected override void OnLoad(EventArgs e)
    {
        // Before it is first drawn, rather than after: the resize that fitting it has done would
        // be a visible jump if the form had already been laid out at one size and then not.
        Size = FittingSize(Screen.FromPoint(Cursor.Position).WorkingArea);
        base.OnLoad(e);
    }

    // When someone has resized it, that size is theirs: it is not refitted to what is shown afterwards.
    private bool _userResized;
    /// <summary>
    /// Compared in OnResizeEnd to tell a real resize from a plain move.
    /// </summary>
    private Size _sizeBeforeResize;
    /// <summary>
    /// The last size seen in the normal state. OnResize puts it back after the window is maximized
    /// or minimized.
    /// </summary>
    private Size _normalSize;
    private bool _leftNormal;
    /// <summary>
    /// True while the posted size restore is pending, so the sizes passed through meanwhile are not
    /// recorded as the normal size.
    /// </summary>
    private bool _puttingSizeBack;

    protected override void OnResizeBegin(EventArgs e)
    {
        _sizeBeforeResize = Size;
        base.OnResizeBegin(e);
    }

    protected override void OnResizeEnd(EventArgs e)
    {
        base.OnResizeEnd(e);
        // Moving the window also raises ResizeBegin and ResizeEnd, so only a size that actually
        // changed marks it as resized by the user.
        if (Size != _sizeBeforeResize) _userResized = true;
    }

    private readonly ToolTip _windowTips;
    private Label? _brandName;
    private bool _compact;
    private int _navFullWidth;
    private const int CompactBelow = 780;
    private (int, int, int, int) _actionsSwitchedFor;
    private Panel? _topRow;
    private Control? _brandRow;
    private int _baseMinimumWidth;
    private const int TileWidth = 176;
    private const int BuilderHeight = 680;
    private const int ShownLayouts = 4;
    private const int TileGap = 10;
    private List<string>? _shownOrder;
    private Point _reorderedAtMouse;
    private DateTime _reorderedAt;
    private bool _wizardOpen;
    private readonly ThemedCheck _remoteAwayBox;
    private readonly ThemedCombo _remoteAwayMinutes;
    private readonly HotkeyBox _coverBox;
    private readonly TableLayoutPanel _triggerRows;
    private readonly HotkeyBox _switcherBox;
    private readonly Label _switcherProblem;
    private readonly FlowLayoutPanel _automaticPage;

    /// <summary>
    /// How big the window wants to be for what it is showing now, limited to nine tenths of the
    /// screen it is on.
    /// </summary>
    private Size FittingSize(Rectangle room)
    {
        // The default layout comes first, so the first four tiles measured below are the ones
        // shown at the top.
        var layouts = _service.LoadAllDefaultFirst();

        // The widest preview any layout needs at its tile height minus 26 px. This is 0 when there
        // are no layouts.
        int previews = layouts.Select(l => (int)Math.Ceiling(LayoutPreview.WidthFor(l, TileHeight(l) - 6 - 20))).DefaultIfEmpty(0).Max();
        // With a 200 px preview the list column is 296, and homeWidth below becomes 381 + 296 + 12
        // + 4 = 693.
        int listColumnWidth = 20 + previews + 76;

        int homeWidth = 381 + listColumnWidth + NavRightMargin + 4;
        // The top padding (13), up to four tiles each with a 10 px gap, and 12 below them. Four
        // tiles 120 px high give 13 + 520 + 12 = 545.
        int fourTiles = 13 + layouts.Take(4).Sum(l => TileHeight(l) + 10) + 12;
        // The nav's padding plus 44 logical pixels for each entry InMenu accepts.
        int navBelow = 16 + _nav.Controls.OfType<SideNavButton>().Count(InMenu) * 44 + 12;
        // The top row's device height converted back to logical pixels: 100 px at 192 DPI is 50.
        // Before the row exists, 50 is assumed.
        int topRow = _topRow is null ? 50 : (int)Math.Ceiling(_topRow.Height * 96.0 / this.DeviceDpi);
        // The height is whichever is taller, the tiles or the nav, plus the top row and 10.
        int homeHeight = 10 + topRow + Math.Max(fourTiles, navBelow);

        if (!_onLayoutsPage)
        {
            // The builder page asks for 1190. Other pages take 204 plus their preferred width in
            // logical pixels and a scroll bar. A page missing from _sections adds nothing, leaving
            // 204.
            int pageWidth = _currentPage == BuilderTab ? 1190
                : 204 + (_sections.GetValueOrDefault(_currentPage!) is { } section
                    ? (int)Math.Ceiling(section.PreferredSize.Width * 96.0 / this.DeviceDpi) + SystemInformation.VerticalScrollBarWidth
                    : 0);

            // Any page other than Layouts is at least 900 wide, and never narrower than the
            // Layouts width.
            homeWidth = Math.Max(homeWidth, Math.Max(pageWidth, OtherPagesWidth));
            if (_currentPage == BuilderTab) homeHeight = Math.Max(homeHeight, BuilderHeight);
        }

        var wanted = new Size(this.LogicalToDeviceUnits(homeWidth), this.LogicalToDeviceUnits(homeHeight));
        // A height that will be clamped means the content scrolls, so room is made for a vertical
        // scroll bar.
        if (wanted.Height > room.Height * 9 / 10) wanted.Width += SystemInformation.VerticalScrollBarWidth;

        // Clamped between the minimum size and nine tenths of the working area. On a 1920 by 1040
        // area the most is 1728 by 936.
        return new Size(Math.Max(MinimumSize.Width, Math.Min(wanted.Width, room.Width * 9 / 10)),
                        Math.Max(MinimumSize.Height, Math.Min(wanted.Height, room.Height * 9 / 10)));
    }

    /// <summary>
    /// Fits the window around what is in it now, keeping it where it is but pulled back onto the
    /// screen if the new size would spill off it. Left alone once someone has resized it, and
    /// while it is maximized or minimized.
    /// </summary>
    private void FitToLayouts()
    {
        // Fitting stops for good once the user has resized the window, and skips non-normal states
        // and a form with no handle.
        if (!IsHandleCreated || _userResized || WindowState != FormWindowState.Normal) return;

        var room = Screen.FromControl(this).WorkingArea;
        Size wanted = FittingSize(room);

        // An equal size skips setting Bounds, which would otherwise raise another resize.
        if (wanted == Size) return;

        // The left edge stays put unless the new width would pass the area's right edge. With Left
        // 1500, width 800 and an area 1920 wide, x becomes 1120, and never less than the area's
        // left edge.
        int x = Math.Max(room.Left, Math.Min(Left, room.Right - wanted.Width));
        int y = Math.Max(room.Top, Math.Min(Top, room.Bottom - wanted.Height));
        Bounds = new Rectangle(x, y, wanted.Width, wanted.Height);
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // The maximize glyph follows every state change, so restoring from Windows' own gestures
        // also updates it.
        FitCompact();
        bool maximized = WindowState == FormWindowState.Maximized;
        _maximizeButton.SetGlyph(maximized ? RestoreGlyph : MaximizeGlyph, maximized ? "Restore" : "Maximize");

        if (WindowState != FormWindowState.Normal)
        {
            // Remembers that the window left the normal state, so the next normal-state resize is
            // treated as coming back.
            _leftNormal = true;
            return;
        }

        // Coming back from maximized or minimized puts back the size it had before.
        if (_leftNormal)
        {
            _leftNormal = false;
            _puttingSizeBack = true;
            // Posted, so Size is set after this resize handling returns rather than inside
            // OnResize, which it would raise again.
            BeginInvoke(() =>
            {
                // Skipped if the window has left the normal state again, or if no normal size was
                // ever recorded.
                if (WindowState == FormWindowState.Normal && _normalSize != Size.Empty) Size = _normalSize;
                _puttingSizeBack = false;
            });
            return;
        }

        // Only sizes seen in the normal state outside a restore are kept.
        if (!_puttingSizeBack) _normalSize = Size;
    }

    /// <summary>
    /// Raised once the chosen language is saved and in use.
    /// </summary>
    public event Action? LanguageChanged;

    /// <summary>
    /// The one to follow Windows, then every language the app is written in, each in its own alphabet.
    /// </summary>
    private void FillLanguageMenu(ToolStripDropDown menu)
    {
        // The menu is rebuilt on each call. The saved code decides which item is checked, and null
        // stands for following Windows.
        string? chosen = _service.Settings.Load().Language;
        menu.Items.Clear();
        AddLanguageItem(menu, chosen, L.T("Windows language"), null);
        menu.Items.Add(new ToolStripSeparator());
        foreach (var language in L.Languages) AddLanguageItem(menu, chosen, language.NativeName, language.Code);
    }

    private void AddLanguageItem(ToolStripDropDown menu, string? chosen, string text, string? code)
    {
        // Exactly one item is checked when the saved code matches. A null code checks the Windows
        // language item.
        var item = new ToolStripMenuItem(text) { Checked = chosen == code };
        // Posted, so the menu has closed before the window is rebuilt in the new language.
        item.Click += (_, _) => BeginInvoke(() => ChooseLanguage(code));
        menu.Items.Add(item);
    }

    private void ChooseLanguage(string? code)
    {
        // Saved before L.Use and before the event, so anything that reloads settings on
        // LanguageChanged sees the new choice.
        _service.Settings.Save(_service.Settings.Load() with { Language = code });
        L.Use(code);
        AppLog.Info("Language: " + L.Current + (code is null ? " (from Windows)" : ""));
        LanguageChanged?.Invoke();
    }

    private void ToggleMaximized()
    {
        WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
    }

    // The bar at the top of the window stands in for the Windows title bar, which this borderless
    // window does not have: grab it and the window moves, double-click it and it maximizes.
    private void MoveWindowFrom(Control control)
    {
        control.MouseDown += (_, e) =>
        {
            if (e.Button != MouseButtons.Left) return;
            if (e.Clicks == 2)
            {
                ToggleMaximized();
                return;
            }
            WindowChrome.BeginMove(Handle);
        };
    }

    protected override void OnShown(EventArgs e)
    {
        // Tile rows and the user button are fitted only once the form is on screen.
        base.OnShown(e);
        FitTileRows();
        ShowWhoIsIn();
    }

    private void ShowWhoIsIn()
    {
        // The user button is shown only when there are several users. Users must have been
        // supplied.
        _userButton.Visible = Users!.HasSeveral;
        _userButton.Text = L.T("User: {0}", Users.Current.Name) + "  ▾";
        _userButton.AccessibleName = "User";
        // The button's width changes the header, so the top row is refitted and the layout actions
        // realigned after it.
        FitTopRow();
        AlignLayoutActions();
    }

    private void ShowUserMenu()
    {
        // A fresh menu is built from the users file on each click, so the list and the check mark
        // reflect what is saved now.
        var menu = new ContextMenuStrip();
        Theme.StyleMenu(menu);
        var usersFile = Users!.Load();
        foreach (var user in usersFile.Users)
        {
            // Ampersands are doubled so a name isn't read as a mnemonic. Users with a passcode get
            // a lock mark.
            var item = new ToolStripMenuItem(user.Name.Replace("&", "&&") + (user.HasPasscode ? "  🔒" : ""))
            {
                Checked = user.Id == usersFile.Current
            };
            // Posted, so the menu has closed before the switch or unlock runs. Picking another
            // user switches to them. Picking the current one only unlocks, and only when locked.
            item.Click += (_, _) => BeginInvoke(() =>
            {
                if (user.Id != usersFile.Current)
                {
                    SwitchToUser!(this, user);
                    return;
                }
                if (_locked) Unlock!();
            });
            menu.Items.Add(item);
        }
        // The Users entry is offered only while unlocked.
        if (!_locked)
        {
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(L.T("Users..."), null, (_, _) => BeginInvoke(OpenUsers));
        }
        menu.Show(_userButton, new Point(0, _userButton.Height));
    }

    private void OpenUsers()
    {
        ShowUsers!(this);
        // The users dialog can leave the form disposed, so the button is refreshed only if it
        // still exists.
        if (!IsDisposed) ShowWhoIsIn();
    }

    protected void OnDpiChanged(EventArgs e)
    {
        // The layouts are refreshed after the current message, once the new DPI has taken effect.
        BeginInvoke(() => RefreshLayouts(null));
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Escape closes the window. Returning true stops the key from reaching the focused
        // control.
        if (keyData == Keys.Escape) { Close(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }
}
