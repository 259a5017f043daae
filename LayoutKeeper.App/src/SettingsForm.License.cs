/*
 * Drives the license part of the settings form and holds assorted click handlers and layout
 * helpers for it. RefreshLicense reads the licensing status and sets the status text, detail text
 * and which key, deactivate and buy controls are shown. Activation and deactivation run only when
 * key-based licensing is in use, show progress or errors through ShowLicenseMessage, and end by
 * calling RefreshLicense so the page matches the new state. The screen-bounds helpers measure
 * controls in screen coordinates.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using LayoutKeeper.Core;
using LayoutKeeper.Core.Licensing;
using static LayoutKeeper.Core.ScreenWizard;

namespace LayoutKeeper.App;

sealed partial class SettingsForm : Form
{
    /// <summary>Re-read the license and show it.</summary>
    public void RefreshLicense()
    {
        // The Kind read here also picks the buy link's visibility below, so every control is set
        // from a single status read.
        var licence = _licensing.Status;
        _licenseStatus.Text = licence.Describe();
        // Licensed users get the seat information on a second line when key licensing reports it;
        // unknown kinds fall back to the status's own detail or an empty string.
        _licenseDetail.Text = licence.Kind switch
        {
            LicenseKind.Trial => L.T("Everything works during the trial. Afterwards, saving layouts and Settings keep working, but restoring layouts (menu, hotkeys, monitor changes) needs a license."),
            LicenseKind.TrialEnded => L.T("Saving layouts still works. Restoring layouts (menu, hotkeys, monitor changes) needs a license."),
            LicenseKind.Licensed => (_licensing as KeyLicensing)?.ActivationsInUse is { } seats
                ? L.T("Thank you for buying LayoutKeeper!") + "\n" + seats
                : L.T("Thank you for buying LayoutKeeper!"),
            _ => licence.Detail ?? "",
        };
        // Activation is judged by a stored key, not by Kind, so the key entry row and deactivate
        // button track the key itself.
        bool activated = (_licensing as KeyLicensing)?.ActivatedKey is not null;
        _keyRow.Visible = _findKeyLink.Visible = !activated;
        _deactivateButton.Visible = activated;
        _licenseHint.Visible = true;
        // The buy link stays visible for trial, ended-trial and any other non-licensed kind.
        _buyLink.Visible = licence.Kind != LicenseKind.Licensed;
    }

    async Task ActivateAsync()
    {
        // Other licensing providers have no key to activate, so the click does nothing for them.
        if (_licensing is not KeyLicensing keys) return;
        // The button is disabled while the check is awaited so a second click cannot send another
        // activation.
        _activateButton.Enabled = false;
        ShowLicenseMessage(L.T("Checking the license key..."), false);
        // A null result means success; any other string is the message shown to the user.
        string? problem = await keys.ActivateAsync(_keyBox.Text);
        _activateButton.Enabled = true;
        if (problem is null)
        {
            // The key is cleared only on success, so a mistyped key stays in the box to be
            // corrected.
            _keyBox.Clear();
            ShowLicenseMessage(L.T("Activated on this PC."), false);
        }
        else
        {
            ShowLicenseMessage(problem, true);
        }
        // Runs after both outcomes so status text and row visibility reflect the result.
        RefreshLicense();
    }

    async Task DeactivateAsync()
    {
        if (_licensing is not KeyLicensing keys) return;
        // Answering No leaves the license untouched.
        if (!Confirm(L.T("Remove the license from this PC? You can then activate it " +
                         "on another PC. Restoring layouts here will need a license again.")))
            return;
        _deactivateButton.Enabled = false;
        string? problem = await keys.DeactivateAsync();
        _deactivateButton.Enabled = true;
        // A null problem means success and shows the plain removal message; otherwise the problem
        // text is shown in the error colour.
        ShowLicenseMessage(problem ?? L.T("The license was removed from this PC."),
            problem is not null);
        RefreshLicense();
    }

    async Task BuyAsync()
    {
        await Task.CompletedTask; // keeps the click handler async without doing any work of its own
        // UseShellExecute lets the shell open the address in the default browser; the returned
        // process, which may be null, is disposed at once.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
            "https://shop.example/#pricing") { UseShellExecute = true })?.Dispose();
    }

    void ShowLicenseMessage(string text, bool error)
    {
        _licenseMessage.Text = text;
        // Errors use a red tone; other messages use the normal system text colour.
        _licenseMessage.ForeColor = error ? Color.Firebrick : SystemColors.ControlText;
    }

    static Button NewButton(string text) => new ThemedButton(text);

    /// <summary>
    /// Dialogs are owned by the open page popup when there is one, so they appear above it, and by
    /// the form otherwise.
    /// </summary>
    bool Confirm(string question) =>
        ThemedMessage.Show(_pagePopup ?? (IWin32Window)this, question, "LayoutKeeper", MessageBoxButtons.YesNo,
            MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) == DialogResult.Yes;
    void ShowError(string message) =>
        ThemedMessage.Show(_pagePopup ?? (IWin32Window)this, message, "LayoutKeeper", MessageBoxButtons.OK,
            MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);

    static readonly AutoRestoreMode[] MonitorModes =
    [
        AutoRestoreMode.Off,
        AutoRestoreMode.Ask,
        AutoRestoreMode.Auto,
    ];

    static readonly CloseDocumentsMode[] DocumentModes =
    [
        CloseDocumentsMode.Off,
        CloseDocumentsMode.Ask,
        CloseDocumentsMode.SaveOver,
    ];

    static readonly MinimizedWindowsMode[] MinimizedModes =
    [
        MinimizedWindowsMode.SavedSize,
        MinimizedWindowsMode.LeaveMinimized,
    ];

    static readonly TimeSpan StrayClickTime = TimeSpan.FromSeconds(20);

    void UserMenuClicked(object? sender, EventArgs e) => ShowUserMenu();
    /// <summary>
    /// BeginInvoke defers the wizard until the click finishes; the active layout is preferred, then
    /// the default, and with neither the wizard opens empty.
    /// </summary>
    void EditScreensClicked(object? sender, EventArgs e) => BeginInvoke(() =>
    {
        var layout = _service.ActiveLayout ?? _service.DefaultLayout;
        OpenScreenWizard(layout is null ? null : _service.Layouts.Load(layout));
    });
    void RefreshAllLayouts() => RefreshLayouts(null);
    void UnhookSync(object? sender, EventArgs e) => _sync.Changed -= SyncChanged;
    void SaveLayoutClicked(object? sender, EventArgs e) => BeginInvoke(SaveNewLayout);
    void BuildLayoutClicked(object? sender, EventArgs e) => BeginInvoke(() => SelectTab(BuilderTab));
    void NewScreenWizardClicked(object? sender, EventArgs e) => BeginInvoke(() => OpenScreenWizard(null));
    void ImportClicked(object? sender, EventArgs e) => BeginInvoke(ImportLayouts);
    /// <summary>
    /// Pointing _activeLayout at the default first makes OverwriteSelected act on the default
    /// layout.
    /// </summary>
    void OverwriteDefaultClicked(object? sender, EventArgs e) { _activeLayout = _service.DefaultLayout; OverwriteSelected(); }
    void MinimizeClicked(object? sender, EventArgs e) => WindowState = FormWindowState.Minimized;
    void MaximizeClicked(object? sender, EventArgs e) => ToggleMaximized();
    void CloseClicked(object? sender, EventArgs e) => Close();
    void LockButtonClicked(object? sender, EventArgs e) => LockClicked();
    void LayoutActionsResized(object? sender, EventArgs e) => AlignLayoutActions();
    void NavHandleCreated(object? sender, EventArgs e) => WindowChrome.DarkScrollbars(_nav.Handle);
    void NavResized(object? sender, EventArgs e) => FitNav();
    int TileHeight(Layout layout) => TileRowHeight(layout);

    /// <summary>
    /// Returns null for hidden controls or ones without a window handle; otherwise the nearest
    /// auto-scrolling ancestor scrolls the control into view first, so the measured rectangle is
    /// where it actually appears.
    /// </summary>
    internal static Rectangle? ScreenBounds(Control? control)
    {
        if (control is not { Visible: true, IsHandleCreated: true }) return null;
        for (var parent = control.Parent; parent is not null; parent = parent.Parent)
        {
            if (parent is ScrollableControl { AutoScroll: true } scroller)
            {
                scroller.ScrollControlIntoView(control);
                break;
            }
        }
        return control.RectangleToScreen(control.ClientRectangle);
    }

    /// <summary>
    /// Nulls are skipped and null is returned if none remain; e.g. (10,10,5,5) and (20,0,5,5) union
    /// to (10,0,15,15).
    /// </summary>
    internal static Rectangle? UnionBounds(IEnumerable<Rectangle?> parts) => parts.OfType<Rectangle>().Aggregate<Rectangle, Rectangle?>(null, (all, r) => all is { } known ? Rectangle.Union(known, r) : r);
    sealed record LayoutDrag(string Name);
}
