using LayoutKeeper.Core;

namespace LayoutKeeper.App;

internal sealed partial class ScreenWizardForm : Form, ILiveWizard
{
    /// <summary>The screens' layout, drawn to scale.</summary>
    private sealed partial class WizardCanvas : Control
    {
        /// <summary>A screen as drawn on the canvas, with its scale and column.</summary>
        private sealed record Drawn(WizardScreen Screen, RectangleF Rect,
            float Scale, RectangleF Column);

        /// <summary>What a point on the canvas lands on: its own padlock, or a window.</summary>
        private sealed partial record Hit(Drawn? Screen, int? Zone, WizardWindow? Window,
            bool Lock, bool Close, bool Restore, bool Unlock = false, bool Open = false);

        /// <summary>
        /// The Windows wallpaper, scaled down to a thumbnail, or null when none
        /// can be read: a solid desktop colour, a file that no longer decodes,
        /// or no access at all. Read once for the process, so a wallpaper
        /// change mid-session shows after a relaunch.
        /// </summary>
        private static readonly Lazy<Bitmap?> Wallpaper = new(() =>
        {
            // Each failure path gives null, so callers treat a missing wallpaper the same as a
            // solid colour and never see an exception from the first read.
            try
            {
                using Microsoft.Win32.RegistryKey? key = Microsoft.Win32.Registry.CurrentUser
                    .OpenSubKey(@"Control Panel\Desktop");
                string? path = key?.GetValue("WallPaper") as string;
                if (path is null || path.Length == 0 || !File.Exists(path))
                    return null;
                using Image image = Image.FromFile(path);
                // The ratio caps the width at 640 and never enlarges: a 1920x1080 file gives 1/3
                // and a 640x360 thumbnail, while a 500-wide file keeps ratio 1. Max(1, ...) keeps
                // a zero width from dividing by zero.
                double ratio = Math.Min(1.0, 640.0 / Math.Max(1, image.Width));
                // Each side is held to at least one pixel, so a very tall, thin image cannot round
                // a side down to zero, which Bitmap rejects.
                var small = new Bitmap(Math.Max(1, (int)(image.Width * ratio)),
                    Math.Max(1, (int)(image.Height * ratio)));
                using Graphics g = Graphics.FromImage(small);
                g.InterpolationMode =
                    System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                // The source image is disposed when the lambda returns; the scaled copy is the
                // only thing kept, so the file is not held open.
                g.DrawImage(image, 0, 0, small.Width, small.Height);
                return small;
            }
            catch (Exception ex) when (ex is IOException or OutOfMemoryException
                or UnauthorizedAccessException or ArgumentException
                or System.Security.SecurityException)
            {
                // The registry or the file is out of reach, or the file no
                // longer decodes; a flat colour has to do.
                return null;
            }
        });

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Focus is taken before any hit test, so keyboard input goes to the canvas even when
            // the click lands on nothing.
            base.OnMouseDown(e);
            Focus();
            // Any hover highlight is cleared on every press, whatever the click turns out to be.
            _form.HoverOver(null, this, Rectangle.Empty);
            // The press point is kept for the mouse-up, which compares against it to tell a click
            // from a drag.
            _down = e.Location;
            _pressed = null;
            Hit hit = HitAt(e.Location);
            Drawn? drawn = hit.Screen;
            if (drawn is null)
                return;
            // Any button selects the screen; only the left button goes on to lock, move or resize.
            _form.Select(drawn.Screen);
            if (e.Button != MouseButtons.Left)
                return;
            // The padlock is checked before the strip test, so locking works from the strip as
            // well as the main canvas.
            if (hit.Lock)
            {
                _form.ToggleLock(drawn.Screen);
                return;
            }
            // The strip only selects screens: nothing on it is moved or
            // resized.
            if (_isStrip)
                return;
            if (hit.Unlock)
            {
                _form.ToggleLock(drawn.Screen);
                return;
            }
            // A clash banner asks once and answers for the whole screen; its
            // choices sit over the first window, so they are answered before
            // the window looks at the click.
            Banner? banner = BannerOf(drawn);
            if (banner is not null)
            {
                if (banner.Box.Contains(e.Location))
                {
                    // Banner actions are posted with BeginInvoke so they run after this handler
                    // returns and do not re-enter mouse handling mid-event.
                    if (banner.Change.Contains(e.Location))
                        _form.BeginInvoke(() => _form.ChangeLayout(drawn.Screen));
                    else if (banner.Keep.Contains(e.Location))
                        _form.BeginInvoke(() => _form.KeepAsIs(drawn.Screen));
                    // A click anywhere inside the banner box is consumed, even outside both
                    // choices, so it never reaches the window beneath.
                    return;
                }
            }
            // A snap marker's close button drops that area from its zones.
            // It sits over the first window, so it is answered before the
            // window gets the click.
            (Drawn Drawn, int Zone, RectangleF Button)? spot = SpotXAt(e.Location);
            if (spot is not null)
            {
                (Drawn Drawn, int Zone, RectangleF _) = spot.Value;
                // The screen and zone are copied into locals so the posted callback uses these
                // values rather than the tuple.
                WizardScreen screenOf = Drawn.Screen;
                int zone = Zone;
                _form.BeginInvoke(() => _form.RemoveSpotFromCanvas(screenOf, zone));
                return;
            }
            // A close, restore or open button is answered on the mouse-up.
            if (hit.Close || hit.Restore || hit.Open)
                return;
            // A locked screen holds its layout: nothing on it moves.
            if (drawn.Screen.Locked
                && drawn.Rect.Contains(e.Location))
            {
                _form.Status(L.T("{0} is locked. Unlock to change it.", _form.ScreenName(drawn.Screen)), true);
                return;
            }
            // An administrator window cannot be moved by this process, though
            // it still shows on its screen.
            if (hit.Window is not null && !_form.CanMove(hit.Window))
            {
                _form.Status(L.T("{0} runs as administrator, so LayoutKeeper can't move it.", _form.DisplayName(hit.Window)), true);
                return;
            }
            // Edges and corners are the resize targets and beat a divider
            // that also lands there; a plain move grab comes after dividers.
            (Drawn Drawn, WizardWindow Window, Edges Edges, bool IsGrid, RectangleF Original)? grab =
                GrabAt(e.Location);
            // A resize grab wins over a divider; a move grab is set aside until dividers are
            // checked.
            if (grab is not null && grab.Value.Edges != Edges.Move)
            {
                StartGrab(grab.Value, e.Location);
                return;
            }
            (Drawn Drawn, Divider Divider)? divider = DividerAt(e.Location);
            if (divider is not null)
            {
                // One undo step per drag, recorded before the first move.
                _form.Remember();
                _dragging = divider;
                // Capture keeps mouse-moves and the mouse-up arriving while the pointer leaves the
                // canvas during the drag.
                Capture = true;
                return;
            }
            if (grab is not null)
            {
                StartGrab(grab.Value, e.Location);
                return;
            }
            // Nothing else claimed the press, so the window is remembered; the mouse-up clears it
            // again.
            _pressed = hit.Window;
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // A divider drag ends here and never falls through to click handling.
            if (_dragging is { } divided)
            {
                _dragging = null;
                Capture = false;
                // The mouse-up fixes where a slow drag stopped; a fast drag sent
                // no moves before it, so it is applied here.
                MoveDivider(divided, e.Location, true);
                return;
            }
            if (_grab is { } grabbed)
            {
                _grab = null;
                Capture = false;
                // A grab that never started falls through, so a press without movement is still
                // treated as a click.
                if (grabbed.Started)
                {
                    // A started grab is committed at the mouse-up point, like
                    // a divider drag.
                    grabbed.Started = true;
                    // MoveGrab is called with the grab briefly restored to the field, then the
                    // field is cleared again.
                    _grab = grabbed;
                    MoveGrab(grabbed, e.Location, true);
                    _grab = null;
                    Invalidate();
                    return;
                }
            }
            // A release away from where the mouse went down is a drag and
            // not a click.
            int moved = Math.Abs(e.X - _down.X);
            // Either axis past the system drag size counts as a drag, so a release off the press
            // point runs no click action.
            bool dragged = moved > SystemInformation.DragSize.Width
                || Math.Abs(e.Y - _down.Y) > SystemInformation.DragSize.Height;
            _pressed = null;
            if (dragged)
                return;
            Hit release = HitAt(e.Location);
            Drawn? drawn = release.Screen;
            if (drawn is null)
                return;
            if (_isStrip)
            {
                // A window armed for a move goes to the clicked screen.
                if (_form.Armed is { } toScreen && e.Button == MouseButtons.Left
                    && !release.Lock)
                {
                    _form.BeginInvoke(() => _form.DropOnStrip(toScreen, drawn.Screen));
                }
                return;
            }
            if (e.Button == MouseButtons.Right)
            {
                if (release.Window is { } menuFor)
                {
                    // A right click on a window shows its menu at the pointer.
                    _form.MenuFor(menuFor).Show(this, e.Location);
                    return;
                }
                // An empty zone of a snapping, unlocked screen opens its menu
                // at once.
                if (release.Zone is { } empty && drawn.Screen.Snap
                    && !drawn.Screen.Locked)
                    _form.EmptySpotMenu(drawn.Screen, empty).Show(this, e.Location);
                return;
            }
            if (e.Button != MouseButtons.Left)
                return;
            if (release.Close && release.Window is { } closing)
            {
                _form.BeginInvoke(() => _form.CloseWindow(closing));
                return;
            }
            // The restore button puts a filled zone back to its snapped size.
            if (release.Restore && release.Window is { } restoring)
            {
                _form.BeginInvoke(() => _form.RestoreWindow(restoring));
                return;
            }
            if (release.Open && release.Window is { } opening)
            {
                // The open button starts the saved window's app.
                _form.BeginInvoke(() => _form.OpenSaved(opening));
                return;
            }
            // While a window is armed, a click on a drop point places it
            // there; elsewhere the click keeps its ordinary meaning.
            if (_form.Armed is { } held
                && DropPointAt(e.Location, held) is { } place)
            {
                _form.BeginInvoke(() => _form.DropAt(held, place));
                return;
            }
            if (release.Window is null && release.Zone is { } zone
                && drawn.Screen.Snap && !drawn.Screen.Locked)
            {
                // The empty zone's menu waits out the double-click time, so
                // a double click can snap the screen instead.
                Point at = e.Location;
                // A newer single click replaces any pending one, so at most one delayed menu is
                // waiting.
                _pendingClick?.Dispose();
                // The delay is the OS double-click time: a DoubleClick event
                // arrives first when the pair is recognised.
                _pendingClick = new() { Interval = SystemInformation.DoubleClickTime };
                _pendingClick.Tick += (_, _) =>
                {
                    // The timer disposes itself on its first tick, so the menu opens once and does
                    // not repeat.
                    _pendingClick?.Dispose();
                    _pendingClick = null;
                    _form.EmptySpotMenu(drawn.Screen, zone).Show(this, at);
                };
                _pendingClick.Start();
            }
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            if (e.Button != MouseButtons.Left || _isStrip)
                return;
            // The menu the first click was waiting to open is cancelled.
            _pendingClick?.Dispose();
            _pendingClick = null;
            Hit hit = HitAt(e.Location);
            Drawn? drawn = hit.Screen;
            // Double clicks on buttons or the padlock do nothing, so they never name a window or
            // snap the screen.
            if (hit.Lock || hit.Close || hit.Restore || hit.Unlock || drawn is null)
                return;
            if (hit.Window is { } window)
                _form.BeginInvoke(() => _form.NameWindow(window));
            else if (drawn.Rect.Contains(e.Location))
                // A double click on an empty area snaps the screen in place,
                // no menu.
                _form.BeginInvoke(() => _form.SnapInPlace(drawn.Screen));
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_dragging is { } divided)
            {
                if (e.Button == MouseButtons.Left)
                    MoveDivider(divided, e.Location, false);
                return;
            }
            if (_grab is { } grabbed)
            {
                if (e.Button == MouseButtons.Left)
                    MoveGrab(grabbed, e.Location, false);
                return;
            }
            // An edge or corner shows its resize cursor, then a divider its
            // split cursor, then a move grab its own.
            if (!_isStrip)
            {
                (Drawn Drawn, WizardWindow Window, Edges Edges, bool IsGrid,
                    RectangleF Original)? grab = GrabAt(e.Location);
                (Drawn Drawn, Divider Divider)? divider = DividerAt(e.Location);
                // The cursor order matches the mouse-down order: resize edge, then divider, then
                // move grab.
                Cursor = grab is { Edges: not Edges.Move } g ? CursorFor(g.Edges)
                    : divider is { } dv ? (dv.Divider.Vertical
                        ? Cursors.VSplit : Cursors.HSplit)
                    : grab is { } moveGrab ? CursorFor(moveGrab.Edges) : Cursors.Default;
            }
            else
                Cursor = HitAt(e.Location).Screen is not null ? Cursors.Hand : Cursors.Default;
            // The hit test runs on every move, drag or not, so tooltips and hover stay current.
            Hit hit = HitAt(e.Location);
            ShowTip(hit);
            // Repaint so the padlock follows the cursor.
            Invalidate();
            // Tell the form which window's tile is under the cursor.
            if (!_isStrip && hit.Window is { } over && !hit.Close && !hit.Restore
                && hit.Screen is { } overScreen)
            {
                (WizardWindow Window, RectangleF Rect, bool Grid) target =
                    Tiles(overScreen).FirstOrDefault(t => t.Window == over);
                // A zero-width rect means the window has no tile on this screen, so the hover is
                // cleared instead.
                if (target.Rect.Width > 0)
                {
                    _form.HoverOver(over, this, Rectangle.Round(target.Rect));
                    return;
                }
            }
            _form.HoverOver(null, this, Rectangle.Empty);
        }

        private void ShowTip(Hit hit)
        {
            string? text = null;
            if (hit.Screen is { } drawn)
            {
                text = hit.Lock
                    ? drawn.Screen.Locked
                        ? L.T("Locked: stays as saved. Click to unlock.")
                        : L.T("Lock this screen: nothing on it changes.")
                    : _isStrip
                        ? _form.ScreenName(drawn.Screen)
                            + "\n" + L.T("Click to show it below. Drop a window here to move it to this screen.")
                    : hit.Close && hit.Window is { } closing ? L.T("Close {0}", _form.DisplayName(closing))
                    : hit.Restore ? L.T("Restore")
                    : hit.Window is not null ? null
                    : hit.Zone is { } emptyZone
                        ? L.T("Empty zone {0}", emptyZone + 1) + "\n" + L.T("Click to add an app, a file or a folder")
                    : null;
            }
            // The tooltip is reset only when the text changes, so it is not re-shown and does not
            // flicker on each move.
            if (text == _tipText)
                return;
            _tipText = text;
            _tip.SetToolTip(this, text);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            // The tip text is reset as well, so the same tip shows again when the cursor comes
            // back.
            _tipText = null;
            _tip.SetToolTip(this, null);
            _form.HoverOver(null, this, Rectangle.Empty);
            // The lock faces back to open once the cursor leaves it.
            Invalidate();
        }

        protected override void OnMouseCaptureChanged(EventArgs e)
        {
            base.OnMouseCaptureChanged(e);
            // The grab ended because capture moved away midway (focus change,
            // a modal, alt-tab): move to where the cursor is so the window is
            // never stranded where the last mouse-move landed; a whole-grid
            // move is dropped instead.
            if (Capture || _grab is not { } stranded)
                return;
            _grab = null;
            // A grab that never started has nothing to commit, and a whole-grid move is dropped
            // rather than placed.
            if (stranded.Started && !(stranded.Edges == Edges.Move && stranded.Grid is not null))
                MoveGrab(stranded, PointToClient(Cursor.Position), true);
            _form.ClearStripHot();
            _dropAt = null;
            Invalidate();
        }

        protected override void OnDragEnter(DragEventArgs e)
        {
            base.OnDragEnter(e);
            // Only data in the wizard's own drag format is accepted; anything else shows no drop
            // effect.
            e.Effect = e.Data?.GetDataPresent(ScreenWizardForm.DragFormat) == true
                ? DragDropEffects.Move : DragDropEffects.None;
        }

        protected override void OnDragOver(DragEventArgs e)
        {
            base.OnDragOver(e);
            // Only a wizard window can be dropped here.
            WizardWindow? window = e.Data?.GetData(ScreenWizardForm.DragFormat) as WizardWindow;
            if (window is null)
            {
                e.Effect = DragDropEffects.None;
                return;
            }
            Point at = PointToClient(new Point(e.X, e.Y));
            DropPoint? point = DropPointAt(at, window);
            // A drop point counts only where the window can move to its screen.
            e.Effect = point is not null && ScreenWizard.CanMove(Plan, window, point.Screen)
                ? DragDropEffects.Move : DragDropEffects.None;
            if (_isStrip)
            {
                // On the strip the screen under the cursor lights instead.
                HotAt(new Point(e.X, e.Y), true);
                return;
            }
            // The canvas repaints only when the drop point under the cursor changes, not on every
            // drag-over.
            if (point != _dropAt)
            {
                _dropAt = point;
                Invalidate();
            }
        }

        protected override void OnDragLeave(EventArgs e)
        {
            base.OnDragLeave(e);
            _dropAt = null;
            ClearHot();
            Invalidate();
        }

        protected override void OnDragDrop(DragEventArgs e)
        {
            base.OnDragDrop(e);
            // The drop highlight is cleared before the data is read, so it goes away even if the
            // drop is rejected.
            _dropAt = null;
            ClearHot();
            Invalidate();
            object? data = e.Data?.GetData(ScreenWizardForm.DragFormat);
            if (data is not WizardWindow window)
                return;
            Point at = PointToClient(new Point(e.X, e.Y));
            DropPoint? point = DropPointAt(at, window);
            // The drop point is worked out again from the drop position; a drop that lands on no
            // point does nothing.
            if (point is null)
                return;
            if (_isStrip)
                _form.BeginInvoke(() => _form.DropOnStrip(window, point.Screen));
            else
                _form.BeginInvoke(() => _form.DropAt(window, point));
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _icon.Dispose();
                _tip.Dispose();
                _pendingClick?.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
