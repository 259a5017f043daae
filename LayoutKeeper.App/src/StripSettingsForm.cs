/*
 * Builds a scrollable settings window for the strip from labelled checkboxes, drop-downs, buttons
 * and notes. Each control's callback copies the controller's current settings with one value
 * changed and passes the copy to ApplySettings. Build raises _loading while it creates controls,
 * so their change handlers do nothing until it finishes. The key entry and license buttons are
 * built only when the host's licensing is KeyLicensing. ShowBeside sizes and places the window
 * next to a strip button, then shows and activates it.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;
using LayoutKeeper.Core;
using LayoutKeeper.Core.Licensing;
using LayoutKeeper.Core.Strip;

namespace LayoutKeeper.App;

/// <summary>The strip's own settings.</summary>
internal sealed class StripSettingsForm : Form
{
    private readonly StripController _strips;
    private readonly IStripHost _host;
    private readonly string _screenKey;
    private readonly FlowLayoutPanel _page;
    /// <summary>
    /// Content width in pixels. Note and Row read it to cap their width, so the constructor sets it
    /// before Build runs.
    /// </summary>
    private readonly int _width;

    /// <summary>
    /// The license fields stay null until Build creates them, and _keyBox stays null unless
    /// licensing is KeyLicensing; the license methods return early while they are null.
    /// </summary>
    private Label? _licenseState;
    private TextBox? _keyBox;
    private Label? _licenseMessage;
    /// <summary>
    /// True only while Build runs, so change handlers don't apply settings during setup.
    /// </summary>
    private bool _loading;

    public StripSettingsForm(StripController strips, IStripHost host, string screenKey, int deviceDpi)
    {
        _strips = strips;
        _host = host;
        _screenKey = screenKey;
        Text = L.T("LayoutKeeper™: Settings");
        Icon = AppIcon.Window;
        AutoScaleMode = AutoScaleMode.None;
        StartPosition = FormStartPosition.Manual;
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = MinimizeBox = false;
        // In the taskbar, so Alt+Tab finds it.
        ShowInTaskbar = true;
        BackColor = StripForm.Back;
        ForeColor = StripForm.Ink;

        _width = Scale(560, deviceDpi);
        // The font is set before Build because Heading derives its larger bold font from it.
        Font = new Font(AppFonts.Body?.FontFamily ?? DefaultFont.FontFamily, Scale(13, deviceDpi), GraphicsUnit.Pixel);

        _page = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            Padding = new Padding(Scale(18, deviceDpi), Scale(12, deviceDpi), Scale(18, deviceDpi), Scale(18, deviceDpi)),
            BackColor = StripForm.Back,
        };
        Controls.Add(_page);
        Build(deviceDpi);
    }

    /// <summary>
    /// Converts a size at 96 DPI to pixels, rounding to the nearest pixel: 560 at 144 DPI gives
    /// 840, and 13 at 120 DPI gives 16.25, which rounds to 16.
    /// </summary>
    private static int Scale(int logical, int dpi) => (int)Math.Round(logical * dpi / 96.0);
    /// <summary>
    /// Scales by the form's own DeviceDpi, not by the value passed to the constructor.
    /// </summary>
    private int S(int logical) => Scale(logical, this.DeviceDpi);

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        WindowChrome.DarkTitleBar(Handle);
    }

    /// <summary>Opens beside the strip's button, within the screen's working area.</summary>
    public void ShowBeside(StripForm strip, Rectangle button)
    {
        Rectangle workingPixels = Screen.FromHandle(strip.Handle).WorkingArea;
        Rect working = new(workingPixels.Left, workingPixels.Top, workingPixels.Right, workingPixels.Bottom);
        // The height is capped at the working area minus a margin. At 96 DPI with a 700-pixel
        // working area, this gives min(760, 676) = 676.
        int height = Math.Min(S(760), working.Height - S(24));
        Rect stripBounds = new(strip.Left, strip.Top, strip.Right, strip.Bottom);
        // The button rectangle is in the strip's client coordinates, so it is converted to screen
        // coordinates before being compared with the strip and screen bounds.
        Rectangle buttonPixels = strip.RectangleToScreen(button);
        Rect buttonScreen = new(buttonPixels.Left, buttonPixels.Top, buttonPixels.Right, buttonPixels.Bottom);
        Rect rect = StripLayout.Beside(strip.Edge, stripBounds, buttonScreen, _width, height, working);
        Bounds = new Rectangle(rect.Left, rect.Top, rect.Width, rect.Height);
        Show();
        Activate();
    }

    // ------------------------------------------------------------ sections

    private void Heading(string text) => _page.Controls.Add(new Label
    {
        Text = text, AutoSize = true,
        Font = new Font(Font.FontFamily, Font.Size * 1.25f, FontStyle.Bold, GraphicsUnit.Pixel),
        ForeColor = Theme.Highlight,
        Margin = new Padding(0, S(18), 0, S(6)),
    });

    private Label Note(string text) => new()
    {
        Text = text,
        AutoSize = true,
        MaximumSize = new Size(_width - S(70), 0),
        ForeColor = StripForm.SoftInk,
        Margin = new Padding(S(2), 0, 0, S(6)),
    };

    private CheckBox Check(string text, bool value, Action<bool> changed)
    {
        CheckBox box = new()
        {
            Text = text, AutoSize = true, Checked = value,
            ForeColor = StripForm.Ink, Margin = new Padding(0, S(3), 0, S(3)),
            AccessibleName = text,
        };
        // Changes made while _loading is set are ignored; after Build the new state is passed on.
        box.CheckedChanged += (_, _) => { if (!_loading) changed(box.Checked); };
        _page.Controls.Add(box);
        return box;
    }

    private ComboBox Choice(string label, IReadOnlyList<string> items, int selected, Action<int> changed)
    {
        FlowLayoutPanel row = new()
        {
            AutoSize = true, WrapContents = false,
            Margin = new Padding(0, S(3), 0, S(3)),
        };
        row.Controls.Add(new Label
        {
            Text = label, AutoSize = true, ForeColor = StripForm.Ink,
            Margin = new Padding(0, S(5), S(10), 0),
        });
        ComboBox combo = new()
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            FlatStyle = FlatStyle.Flat, BackColor = StripForm.Raised, ForeColor = StripForm.Ink,
            Width = S(170), AccessibleName = label,
        };
        combo.Items.AddRange(items.ToArray());
        // The clamp turns an index of -1 (a value not in the list) into the first item. items must
        // not be empty, because Math.Clamp throws when the maximum is below the minimum.
        combo.SelectedIndex = Math.Clamp(selected, 0, items.Count - 1);
        // The handler is attached after the first selection is set, so setting it doesn't fire the
        // callback.
        combo.SelectedIndexChanged += (_, _) => { if (!_loading) changed(combo.SelectedIndex); };
        row.Controls.Add(combo);
        _page.Controls.Add(row);
        return combo;
    }

    private Button Button(string text, Action click, Control? into = null)
    {
        Button button = new()
        {
            Text = text, AutoSize = true,
            FlatStyle = FlatStyle.Flat, BackColor = StripForm.Raised, ForeColor = StripForm.Ink,
            Margin = new Padding(0, S(3), S(8), S(3)), Padding = new Padding(S(6), S(2), S(6), S(2)),
            AccessibleName = text,
        };
        button.FlatAppearance.BorderColor = StripForm.Hover;
        button.Click += (_, _) => click();
        (into ?? _page).Controls.Add(button);
        return button;
    }

    private FlowLayoutPanel Row()
    {
        FlowLayoutPanel row = new()
        {
            AutoSize = true, WrapContents = true, MaximumSize = new Size(_width - S(60), 0),
            Margin = new Padding(0, S(2), 0, S(2)),
        };
        _page.Controls.Add(row);
        return row;
    }

    private void Build(int dpi)
    {
        _loading = true;
        StripSettings settings = _strips.CurrentSettings;

        Heading(L.T("The strip"));
        Check(
            L.T("Same on every screen"),
            settings.SameOnEveryScreen,
            on =>
            {
                // Each callback reads CurrentSettings again instead of the captured settings, so
                // changes made earlier in the same session are kept. Turning this on copies this
                // screen's settings into All. Turning it off starts from an empty case-insensitive
                // per-screen map.
                _strips.ApplySettings(on
                    ? _strips.CurrentSettings with { SameOnEveryScreen = true, All = _strips.CurrentSettings.For(_screenKey) }
                    : _strips.CurrentSettings with { SameOnEveryScreen = false, Screens = new Dictionary<string, StripScreen>(StringComparer.OrdinalIgnoreCase) });
            });
        Check(
            L.T("Docked strip keeps its space (maximized windows stop at it)"),
            settings.KeepSpace,
            on => _strips.ApplySettings(_strips.CurrentSettings with { KeepSpace = on }));
        Check(
            L.T("Big preview when the mouse rests on a window"),
            settings.HoverPreview,
            on => _strips.ApplySettings(_strips.CurrentSettings with { HoverPreview = on }));
        // The combo's item order must match this array, because the selected index picks the
        // HoverSize directly.
        HoverSize[] sizes = [HoverSize.Small, HoverSize.Medium, HoverSize.Large];
        Choice(L.T("Preview size"), new[] { L.T("Small"), L.T("Medium"), L.T("Large") },
            Array.IndexOf(sizes, settings.HoverSize),
            i => _strips.ApplySettings(_strips.CurrentSettings with { HoverSize = sizes[i] }));
        Check(
            L.T("Show a grid as one tile"),
            settings.HideBoxed,
            on => _strips.ApplySettings(_strips.CurrentSettings with { HideBoxed = on }));
        _page.Controls.Add(Note(L.T("Windows in a grid show once, together, in the grid's tile instead of each with a tile of its own.")));
        Check(
            L.T("Suggest grids on the strip"),
            settings.SuggestGrids,
            on => _strips.ApplySettings(_strips.CurrentSettings with { SuggestGrids = on }));
        _page.Controls.Add(Note(L.T("Beside the windows, grids that suit how many windows the screen has: click one to fill it with them.")));

        Heading(L.T("Startup"));
        bool startsWithWindows;
        try
        {
            // If reading the startup registration fails in any way, the box shows unchecked.
            startsWithWindows = StartupRegistration.IsEnabled;
        }
        catch (Exception)
        {
            startsWithWindows = false;
        }
        Check(
            L.T("Start LayoutKeeper™ when I sign in to Windows"),
            startsWithWindows,
            on =>
            {
                try
                {
                    // Only access, security and I/O failures are caught and logged. Any other
                    // exception propagates out of the checkbox handler.
                    StartupRegistration.SetEnabled(on);
                    AppLog.Info("Strip: start with Windows " + (on ? "on" : "off") + " (Settings)");
                }
                catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
                {
                    AppLog.Error("Strip: couldn't change start with Windows", ex);
                }
            });

        // ------------------------------------------------------------ license

        Heading(L.T("License"));
        _licenseState = Note("");
        _page.Controls.Add(_licenseState);
        if (_host.Licensing is KeyLicensing)
        {
            FlowLayoutPanel keyRow = Row();
            _keyBox = new TextBox
            {
                Width = S(300), BackColor = StripForm.Raised, ForeColor = StripForm.Ink,
                BorderStyle = BorderStyle.FixedSingle, AccessibleName = L.T("License key"),
            };
            keyRow.Controls.Add(_keyBox);
            // Reading _keyBox.Handle creates the text box's window handle now, so the cue banner
            // can be set before the form is shown.
            WindowChrome.SetCueBanner(_keyBox.Handle, L.T("License key (LK-...)"));
            // The task is discarded, so the click returns at once and ActivateAsync updates the
            // labels when it finishes.
            Button(L.T("Activate"), () => _ = ActivateAsync(), keyRow);
            FlowLayoutPanel linkRow = Row();
            Button(L.T("Remove from this PC"), () => _ = DeactivateAsync(), linkRow);
            Button(L.T("Buy"), () => Open("https://vendor.example/#pricing"), linkRow);
            Button(L.T("Where's my license key?"), () => Open("https://polar.sh/example-store/portal"), linkRow);
        }
        _licenseMessage = Note("");
        _page.Controls.Add(_licenseMessage);
        // Runs after _licenseState exists, so the first status text is filled in.
        RefreshLicense();

        Heading(L.T("About"));
        // Keeps only the text before any '+' in the product version.
        _page.Controls.Add(Note("LayoutKeeper™ " + Application.ProductVersion.Split('+')[0]));
        FlowLayoutPanel aboutRow = Row();
        Button(L.T("Open log"), () => Open(Path.Combine(AppPaths.DataDirectory, "log.txt")), aboutRow);
        Button(L.T("Website"), () => Open("https://vendor.example"), aboutRow);

        _loading = false;
    }

    private void RefreshLicense()
    {
        if (_licenseState is null)
        {
            return;
        }
        LicenseStatus status = _host.Licensing.Status;
        // Adds " · " and the activated key after the status when key licensing has one.
        _licenseState.Text = status.Describe() + (_host.Licensing is KeyLicensing key && key.ActivatedKey is { } k ? " · " + k : "");
    }

    private async Task ActivateAsync()
    {
        if (_host.Licensing is not KeyLicensing keys || _keyBox is null || _licenseMessage is null)
        {
            return;
        }
        _licenseMessage.Text = L.T("Checking the license key...");
        // A null result means success; any other string is the error shown to the user.
        string? error = await keys.ActivateAsync(_keyBox.Text, CancellationToken.None);
        _licenseMessage.Text = error ?? L.T("Activated on this PC.");
        // Errors are drawn in the highlight colour, and success goes back to the soft note colour.
        _licenseMessage.ForeColor = error is null ? StripForm.SoftInk : Theme.Highlight;
        if (error is null)
        {
            _keyBox.Clear();
        }
        RefreshLicense();
    }

    private async Task DeactivateAsync()
    {
        if (_host.Licensing is not KeyLicensing keys || _licenseMessage is null)
        {
            return;
        }
        // Nothing is removed unless the user answers Yes.
        if (ThemedMessage.Show(this,
                L.T("Remove the license from this PC? You can then activate it on another PC. Restoring layouts here will need a license again."),
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }
        string? error = await keys.DeactivateAsync(CancellationToken.None);
        _licenseMessage.Text = error ?? L.T("The license was removed from this PC.");
        RefreshLicense();
    }

    private static void Open(string target)
    {
        try
        {
            // Shell execution lets a web address or the log file open in its default handler.
            ProcessStartInfo info = new(target) { UseShellExecute = true };
            // Start can return null when no new process is started; otherwise only the Process
            // object is disposed, and the opened program keeps running.
            Process.Start(info)?.Dispose();
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            AppLog.Error("Strip: couldn't open " + target, ex);
        }
    }
}
