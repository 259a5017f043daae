using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Win32;
using LayoutKeeper.Core;

namespace LayoutKeeper.App;

internal sealed partial class ScreenWizardForm : Form, ILiveWizard
{
    /// <summary>Closes a window of the plan. One that isn't open only leaves the layout. An open one
    /// is asked to close, and leaves the layout once it's gone.</summary>
    internal async void CloseWindow(WizardWindow w)
    {
        if (w.Handle == IntPtr.Zero)
        {
            // Not open: it only leaves the layout.
            Remember();
            ScreenWizard.Remove(_plan, w);
            Status(L.T("{0} is out of the layout", DisplayName(w)), false);
            ShowPlan(moveNow: false, changed: true);
            return;
        }
        // This check comes before anything is sent to the window, so a window that may not be
        // closed is left untouched.
        if (!TrayApplicationContext.AllowedToClose(w.Window))
        {
            ThemedMessage.Show(this,
                L.T("This test copy of LayoutKeeper only closes test windows."),
                L.T("Screen Wizard"),
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        var file = Path.GetFileName(w.Window.ProcessPath);
        var handle = w.Handle;
        switch (WindowCloser.TryClose(handle))
        {
            // Closed here means the window was already gone before it was asked, so it is handled
            // at once with no wait.
            case CloseOneResult.Gone:
                AppLog.Info($"Screen Wizard: {file} had already closed");
                WindowClosed(handle);
                return;
            case CloseOneResult.Denied:
                ThemedMessage.Show(this,
                    L.T("{0} can't be closed from here: it runs as administrator.", AppName(w.Window)),
                    L.T("Screen Wizard"),
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            case CloseOneResult.Failed:
                ThemedMessage.Show(this,
                    L.T("{0} didn't close. Close it with its own X.", AppName(w.Window)),
                    L.T("Screen Wizard"),
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
        }
        // Any other result means the close was asked for, and the window is watched below.
        AppLog.Info($"Screen Wizard: closing {file}");
        // Waits up to 15 x 100 ms, about 1.5 s, and stops early as soon as the window is gone.
        for (var i = 0; i < 15 && WindowCloser.IsOpen(handle); i++)
            await Task.Delay(100);
        // The form may have closed during the wait, and nothing should touch it then.
        if (IsDisposed)
            return;
        if (!WindowCloser.IsOpen(handle))
        {
            WindowClosed(handle);
            return;
        }
        // Still open: it may be asking to save. It is brought forward so the user can answer there.
        WindowCloser.BringForward(handle);
        Status(L.T("{0} is asking to save. Finish there.", AppName(w.Window)), true);
    }

    /// <summary>Hands every window of the plan that has closed to <see cref="WindowClosed"/>.</summary>
    private void CheckClosed()
    {
        // Nothing is checked while a move is underway, since handles may be briefly changing then.
        if (IsDisposed || _moving)
            return;
        foreach (var handle in _plan.Windows
            .Select(w => w.Handle)
            .Where(h => h != IntPtr.Zero && !WindowCloser.IsOpen(h) && !WindowEnumerator.Exists(h))
            .ToList())
            WindowClosed(handle);
    }

    /// <summary>A window is closed: on a locked screen it stays in the layout without its handle;
    /// anywhere else it leaves the layout.</summary>
    private void WindowClosed(nint handle)
    {
        // A handle already dealt with, for example by CheckClosed and CloseWindow both, finds no
        // window and does nothing.
        var w = _plan.Windows.FirstOrDefault(x => x.Handle == handle);
        if (w is null)
            return;
        var file = Path.GetFileName(w.Window.ProcessPath);
        // A window whose screen isn't in the plan counts as unlocked and leaves the layout.
        if (_plan.ScreenOf(w.Monitor)?.Locked == true)
        {
            // A locked screen keeps its windows: only the handle is forgotten.
            w.Handle = IntPtr.Zero;
            AppLog.Info($"Screen Wizard: {file} closed; kept, as its screen is locked");
        }
        else
        {
            ScreenWizard.Remove(_plan, w);
            AppLog.Info($"Screen Wizard: {file} closed; out of the layout");
        }
        Status(L.T("{0} closed", DisplayName(w)), false);
        ShowPlan(moveNow: false, changed: true);
    }

    private void BuildWaiting()
    {
        _waiting.SuspendLayout();
        // The controls are copied first because disposing a control removes it from the collection
        // being read.
        foreach (Control c in _waiting.Controls.Cast<Control>().ToList())
            c.Dispose();
        var waiting = WizardEdits.WaitingWindows(_plan);
        if (waiting.Count == 0)
            _waiting.Controls.Add(new Label
            {
                Text = L.T("Nothing waiting. Every window has a spot."), AutoSize = true,
                ForeColor = Theme.SoftText, Margin = new Padding(0, 2, 0, 0)
            });
        foreach (var w in waiting)
            _waiting.Controls.Add(new WaitingChip(this, w)
            {
                Margin = new Padding(0, 0, this.LogicalToDeviceUnits(8), this.LogicalToDeviceUnits(4))
            });
        if (waiting.Count > 0)
            _waiting.Controls.Add(new Label
            {
                Text = L.T("Drop it on an empty spot, or on a window to make room"), AutoSize = true,
                ForeColor = Theme.SoftText, Margin = new Padding(4, 8, 0, 0)
            });
        _waiting.ResumeLayout(true);
    }

    /// <summary>The app waiting to be given a spot, if any: the next click puts it there.</summary>
    internal WizardWindow? Armed => _armed;

    /// <summary>Arms an app to be put in its place with the next click, or takes it back.</summary>
    internal void Arm(WizardWindow w)
    {
        // Arming the armed app again disarms it, and arming a different one replaces the first.
        _armed = ReferenceEquals(_armed, w) ? null : w;
        if (_armed is not null)
            Status(L.T("Now click a spot or a window for {0}", DisplayName(w)), false);
        ShowPlan(moveNow: false, changed: false);
    }

    internal void AddApp(WizardScreen screen, int? zone)
    {
        AskToReopen();
        WindowSnapshot app;
        using (var picker = new AddProgramForm([], L.T("Choose a program to add")))
        {
            if (picker.ShowDialog(this) != DialogResult.OK || (picker.ChosenPath is null && picker.ChosenAppId is null))
                return;
            // This first snapshot only supplies the name and browser support for the options
            // dialog. explorer.exe stands in when only an app id was chosen.
            var chosen = ScreenWizard.NewApp(picker.ChosenPath ?? "explorer.exe", picker.ChosenAppId,
                screen.Monitor, null, null);
            using var options = new AddAppOptions(AppName(chosen), BrowserPages.Supports(chosen));
            if (options.ShowDialog(this) != DialogResult.OK)
                return;
            // The final snapshot is rebuilt with the options chosen, keeping the chosen path and
            // app id.
            app = ScreenWizard.NewApp(chosen.ProcessPath, chosen.AppUserModelId,
                screen.Monitor, options.OpenWith, options.Pages);
        }
        AddWindow(screen, zone, app);
    }

    /// <summary>The first time an app is added while reopening apps is off for the layout, asks
    /// whether to turn it on, and remembers a yes on the plan.</summary>
    private void AskToReopen()
    {
        // The plan's own setting wins; when it is unset, the layout's setting is used.
        if (_plan.RelaunchMissingApps ?? _plan.Source.RelaunchMissingApps)
            return;
        if (_askedRelaunch)
            return;
        // The question is asked at most once per wizard, whatever the answer.
        _askedRelaunch = true;
        var answer = ThemedMessage.Show(this,
                L.T("Reopening apps is off for this layout, so an app that isn't open won't start with it. Turn it on?"),
                L.T("Screen Wizard"), MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        // A no leaves the setting as it was.
        if (answer == DialogResult.Yes)
            _plan.RelaunchMissingApps = true;
    }

    private void AddFileOrFolder(WizardScreen screen, int? zone, bool folder)
    {
        AskToReopen();
        string? path = null, openWith = null;
        if (path is null)
        {
            if (folder)
            {
                using var dialog = new FolderBrowserDialog
                    { Description = L.T("Choose a folder to open in its spot") };
                if (dialog.ShowDialog(this) != DialogResult.OK)
                    return;
                path = dialog.SelectedPath;
            }
            else
            {
                using var dialog = new OpenFileDialog
                {
                    Title = L.T("Choose a file to open in its spot"),
                    Filter = L.T("All files") + "|*.*"
                };
                if (dialog.ShowDialog(this) != DialogResult.OK)
                    return;
                path = dialog.FileName;
            }
        }

        WindowSnapshot inner;
        if (folder)
            inner = ScreenWizard.NewFolder(path, screen.Monitor);
        else if (openWith is { Length: > 0 })
            inner = ScreenWizard.NewFile(path, openWith, null, screen.Monitor);
        else
        {
            // Neither value set means Windows has no default app, and then only Open with and
            // Cancel are offered.
            var (app, appId) = DocumentDetector.DefaultAppFor(path);
            var file = Path.GetFileName(path);
            var appName = app is null && appId is null
                ? null
                : AppName(ScreenWizard.NewApp(app ?? "explorer.exe", appId, screen.Monitor, null, null));
            var answer = ThemedMessage.Choose(this,
                appName is null
                    ? L.T("Windows has no app set for {0}. Choose one to open it with?", file)
                    : L.T("Open {0} with {1}?", file, appName),
                L.T("Screen Wizard"), MessageBoxIcon.Question,
                [
                    ..appName is null ? [] : new (string, DialogResult)[] { (L.T("Open"), DialogResult.Yes) },
                    (L.T("Open with..."), DialogResult.No),
                    (L.T("Cancel"), DialogResult.Cancel)
                ]);
            if (answer == DialogResult.Cancel)
                return;
            // Open with replaces the default app with the one picked here.
            if (answer == DialogResult.No)
                using (var picker = new AddProgramForm([], L.T("Choose the app to open it with")))
                {
                    if (picker.ShowDialog(this) != DialogResult.OK || picker.ChosenPath is null && picker.ChosenAppId is null)
                        return;
                    (app, appId) = (picker.ChosenPath, picker.ChosenAppId);
                }
            inner = ScreenWizard.NewFile(path, app, appId, screen.Monitor);
        }
        AddWindow(screen, zone, inner);
    }

    /// <summary>Adds an app to the screen, in the spot given or, without one, where there's room,
    /// else waiting. While the plan is on screen the app is started and its window looked for.</summary>
    private async void AddWindow(WizardScreen screen, int? zone, WindowSnapshot app)
    {
        Remember();
        var added = ScreenWizard.AddApp(_plan, screen, app, zone);
        if (added.Zone is null)
        {
            // No spot given: a split is made for it where there's room, or it waits.
            var (_, spot, split) = WizardEdits.PlaceForNew(_plan, screen, added);
            // With a split the app gets the new spot; without one it waits.
            if (split is not null)
                WizardEdits.ApplySplit(_plan, screen, spot, split, added, ScreenWizard.InZone(_plan, screen, spot));
            else
                WizardEdits.Wait(added, true);
        }
        AppLog.Info($"Screen Wizard: added {Path.GetFileName(app.ProcessPath)} to {ScreenName(screen)}" +
                    (added.Zone is { } shown ? $", spot {shown + 1}" : added.Waiting ? ", waiting" : ""));
        Status(added.Zone is { } placed
            ? L.T("{0} added to {1}", DisplayName(added), SpotName(screen, placed))
            : screen.Snap
                ? L.T("{0} added; no spot free, so it waits", DisplayName(added))
                : L.T("{0} added; {1} has Snap off, so it waits: drag it where you want it",
                    DisplayName(added), ScreenName(screen)), false);
        if (!_plan.OnScreen)
        {
            // The plan isn't on screen: the app is only added, not started.
            ShowPlan(moveNow: false, changed: true);
            return;
        }
        // The app is marked as starting before the plan is drawn, so it shows as starting at once.
        _starting.Add(added);
        ShowPlan(moveNow: false, changed: true);
        // Handles open before the start are noted so that only windows that appear afterwards can
        // be taken as the app's.
        var before = WindowEnumerator.GetOpenWindows().Select(o => o.Handle).ToHashSet();
        // Starting runs off the UI thread so the form stays responsive while the app starts.
        var opened = await Task.Run(() => AppLauncher.StartOne(added.Window));
        // The form may have closed while the app started.
        if (IsDisposed)
            return;
        opened ??= FindLaunched(added, before);
        if (opened is null)
        {
            // An app that opens its window later is looked for again, for a minute.
            AppLog.Info($"Screen Wizard: {Path.GetFileName(app.ProcessPath)} showed no window yet; still looking");
            // Looking again for up to 60 s, the windows open before the start are still excluded.
            _lookingFor[added] = (before, DateTime.UtcNow.AddSeconds(60));
            return;
        }
        Launched(added, opened);
    }

    /// <summary>The window that opened for an added app: a new window of the same app that the
    /// plan doesn't use yet, or else, for a folder, the File Explorer window showing it.</summary>
    private OpenWindow? FindLaunched(WizardWindow added, HashSet<nint> before)
    {
        var open = WindowEnumerator.GetOpenWindows();
        // Handles held by other plan windows are excluded, so two added apps never claim the same
        // window.
        var used = _plan.Windows.Where(w => !ReferenceEquals(w, added) && w.Handle != IntPtr.Zero)
            .Select(w => w.Handle).ToHashSet();
        var found = open.FirstOrDefault(o =>
            !before.Contains(o.Handle) && !used.Contains(o.Handle) && WindowMatcher.SameApp(added.Window, o.Snapshot));
        if (found is not null)
            return found;
        // File Explorer often shows a folder in a window or tab that was already open. It is found
        // by the folder it shows rather than by being new.
        if (!ExplorerFolders.IsExplorerWindow(added.Window))
            return null;
        if (added.Window.OpenWith is not { Length: > 0 } path)
            return null;
        var wanted = ExplorerFolders.Normalize(path);
        try
        {
            foreach (var (handle, tabs) in ExplorerFolders.GetByWindow())
            {
                // Paths are compared after Normalize and case-insensitively, because Windows paths
                // ignore case.
                if (used.Contains(handle)
                    || !tabs.Any(t => string.Equals(
                        ExplorerFolders.Normalize(t.Path), wanted, StringComparison.OrdinalIgnoreCase)))
                    continue;
                // A File Explorer window must also be among the open windows to be returned.
                if (open.FirstOrDefault(o => o.Handle == handle) is { } window)
                    return window;
            }
        }
        catch (Exception ex) when (ex is COMException or InvalidCastException or UnauthorizedAccessException)
        {
            // File Explorer refusing the question only means no window is found this time.
            AppLog.Info($"Screen Wizard: couldn't ask File Explorer for its folders: {ex.GetType().Name}");
        }
        return null;
    }

    /// <summary>Looks again for the windows of apps that were started, giving up on each after its
    /// minute. Each window found is handed to <see cref="Launched"/>.</summary>
    private void LookForLaunched()
    {
        // A copy is looped over, because entries are removed while looping.
        foreach (var (added, (before, until)) in _lookingFor.ToList())
        {
            // An app taken out of the plan in the meantime stops being looked for.
            if (!_plan.Windows.Contains(added))
            {
                _lookingFor.Remove(added);
                _starting.Remove(added);
                continue;
            }
            if (FindLaunched(added, before) is { } opened)
            {
                _lookingFor.Remove(added);
                AppLog.Info($"Screen Wizard: {Path.GetFileName(added.Window.ProcessPath)}'s window showed up");
                Launched(added, opened);
            }
            else if (DateTime.UtcNow > until)
            {
                _lookingFor.Remove(added);
                _starting.Remove(added);
                AppLog.Info($"Screen Wizard: {Path.GetFileName(added.Window.ProcessPath)} showed no window in a minute");
                Status(L.T("{0} didn't open a window. It stays in the layout and opens with it.", DisplayName(added)), true);
                ShowPlan(moveNow: false, changed: false);
            }
        }
    }

    /// <summary>A window opened for an added app: it is remembered as launched and, while the app is
    /// still in the plan, tied to it there.</summary>
    private void Launched(WizardWindow added, OpenWindow opened)
    {
        _starting.Remove(added);
        // The handle is noted as launched even when the app has left the plan meanwhile.
        _launched.Add(opened.Handle);
        if (_plan.Windows.Contains(added))
        {
            // The app takes on what the opened window tells of itself.
            var into = opened.Snapshot;
            added.Handle = opened.Handle;
            added.Window = added.Window with
            {
                Title = into.Title, ClassName = into.ClassName, ProcessPath = into.ProcessPath,
                AppUserModelId = into.AppUserModelId ?? added.Window.AppUserModelId
            };
            // Elevation is noted for each window found, so later handling can tell it runs as
            // administrator.
            if (WindowEnumerator.IsElevated(opened.Handle))
                _elevated.Add(opened.Handle);
        }
        // A picture is taken anew, since the window now has a live capture.
        ShowPlan(moveNow: true, changed: true);
    }

    /// <summary>Whether a window is an app that was started and whose window hasn't been found yet.</summary>
    internal bool IsStarting(WizardWindow w) => _starting.Contains(w);

    /// <summary>The picture of a window: its capture while it's open, or else what it showed in the
    /// layout's picture, cut once and kept.</summary>
    internal Bitmap? PictureFor(WizardWindow w)
    {
        if (w.Minimized)
            return null;
        if (RemoteDesktop.IsRemote(w.Window))
            return null;
        // An open window only ever shows its live capture, which is null until one exists.
        if (w.Handle != IntPtr.Zero)
            return _shots.GetValueOrDefault(w.Handle);
        // An added app has no place in the layout's picture.
        if (w.Added || _layoutPicture is null)
            return null;
        // Each cut is made once per window and kept, including a null result.
        return _cuts.TryGetValue(w, out var cut) ? cut : _cuts[w] = CutFromPicture(w);
    }

    /// <summary>What a window showed in the layout's picture: null when there is nothing to cut from,
    /// or the picture's shape doesn't match the layout's monitors.</summary>
    private Bitmap? CutFromPicture(WizardWindow w)
    {
        var monitors = _plan.Source.Monitors;
        if (_layoutPicture is null || monitors.Count == 0
                                   || _plan.ScreenOf(w.Monitor)?.Monitor is not { } monitor)
            return null;
        // The desktop's box is taken over all the layout's monitors, so negative left or top
        // values from monitors placed left of or above the main one are allowed for.
        var left = monitors.Min(m => m.Bounds.Left);
        var top = monitors.Min(m => m.Bounds.Top);
        var width = monitors.Max(m => m.Bounds.Right) - left;
        var height = monitors.Max(m => m.Bounds.Bottom) - top;
        // The picture is only trusted when its width-to-height ratio is within 0.05 of the
        // monitors' combined box. For example, monitors spanning 3840 x 1080 give 3.56, so a 1920
        // x 540 picture passes and one of 1920 x 1080 (1.78) gives no cut.
        if (width <= 0 || height <= 0 || Math.Abs((float)_layoutPicture.Width / _layoutPicture.Height - (float)width / height) > 0.05f)
            return null;
        // A maximized window fills its work area; any other's normal bounds are offset by the work area.
        var scale = (float)_layoutPicture.Width / width;
        // A taskbar on the left or top moves the work area. For example, a work area starting at
        // 48 while the bounds start at 0 gives dx = 48, which shifts the normal bounds right by
        // 48.
        var dx = monitor.WorkArea.Left - monitor.Bounds.Left;
        var dy = monitor.WorkArea.Top - monitor.Bounds.Top;
        var r = w.Window.State == LayoutKeeper.Core.WindowState.Maximized
            ? monitor.WorkArea
            : w.Window.NormalBounds;
        var place = w.Window.State == LayoutKeeper.Core.WindowState.Maximized ? r
            : new Rect(r.Left + dx, r.Top + dy, r.Right + dx, r.Bottom + dy);
        // The cut is clipped to the picture, so a window partly off the desktop yields only its
        // visible part.
        var source = RectangleF.Intersect(
            new RectangleF((place.Left - left) * scale, (place.Top - top) * scale, place.Width * scale, place.Height * scale),
            new RectangleF(0, 0, _layoutPicture.Width, _layoutPicture.Height));
        // A sliver under 4 px on either side is not worth showing, and it also avoids making a
        // zero-sized bitmap.
        if (source.Width < 4 || source.Height < 4)
            return null;
        var cut = new Bitmap((int)source.Width, (int)source.Height);
        using var graphics = Graphics.FromImage(cut);
        graphics.DrawImage(_layoutPicture,
            new RectangleF(0, 0, cut.Width, cut.Height), source, GraphicsUnit.Pixel);
        return cut;
    }
}
