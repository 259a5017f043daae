using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using LayoutKeeper.Core;

namespace LayoutKeeper.App;

/// <summary>The graphical editor: one column per monitor, a gallery of tiles on a tinted zone
/// grid, and a strip of windows that are not open.</summary>
internal sealed partial class ScreenWizardForm : Form, ILiveWizard
{
    /// <summary>An overlay of its own — accent blues — so the same window reads consistently
    /// on both themes instead of borrowing whatever accent the user picked.</summary>
    private static readonly Color Selected = Color.FromArgb(0, 120, 212);
    private static readonly int[] GapChoices = { 0, 8, 16 };

    /// <summary>Takes a picture of each open window off the UI thread: a cross-process
    /// PrintWindow can stall, and a tile waits for its picture anyway. The result lands in
    /// <see cref="_shots"/> and the editor repaints.</summary>
    private async void TakeShots()
    {
        // Only one batch of pictures is taken at a time. A call made while one is running returns
        // at once. The finally block clears the flag even when a step throws, so later calls are
        // not locked out.
        if (_shooting || IsDisposed)
            return;
        _shooting = true;
        try
        {
            // The handle is captured up front: the plan lives on the UI thread, and while this
            // runs the user can still edit it.
            var handles = _plan.Windows
                .Where(w => w.Handle != IntPtr.Zero && !w.Minimized && !RemoteDesktop.IsRemote(w.Window))
                .Select(w => w.Handle)
                .ToList();
            // Shoot runs on the thread pool, one window after another, and the whole list is built
            // there. Only after the await does anything touch _shots or the controls, back on the
            // UI thread.
            var shots = await Task.Run(() => handles.Select(h => (h, Shoot(h))).ToList());
            // The form closed while the pictures were being taken. Nothing will take ownership of
            // these bitmaps, so they are disposed here.
            if (IsDisposed)
            {
                foreach (var (_, shot) in shots)
                    shot?.Dispose();
                return;
            }
            foreach (var (handle, shot) in shots)
            {
                // A failed picture leaves the one already held for that window in place, rather
                // than removing it.
                if (shot == null)
                    continue;
                // _shots owns its bitmaps: a replaced picture is disposed before the new one takes
                // its key.
                if (_shots.Remove(handle, out var old))
                    old.Dispose();
                _shots[handle] = shot;
            }
            _canvas.Invalidate();
            _strip.Invalidate();
        }
        finally
        {
            _shooting = false;
        }
    }

    /// <summary>Grabs a window's frame, clipped to the part of it that is actually visible and
    /// scaled down to thumbnail size, so a tile costs bytes rather than a full window's
    /// worth.</summary>
    internal static Bitmap? Shoot(IntPtr window)
    {
        // A null bounds or one larger than 10000 on either side fails the pattern, so no frame
        // bitmap is made for it.
        if (WindowPictures.Bounds(window) is not { Width: <= 10000, Height: <= 10000 } bounds)
            return null;
        try
        {
            using var frame = new Bitmap(bounds.Width, bounds.Height);
            using (var g = Graphics.FromImage(frame))
            {
                // The HDC is released before the result is checked. The Graphics must not be used
                // or disposed while its HDC is out.
                var hdc = g.GetHdc();
                var printed = WindowPictures.Print(window, hdc);
                g.ReleaseHdc(hdc);
                if (!printed)
                    return null;
            }
            var whole = new Rectangle(0, 0, frame.Width, frame.Height);
            // The visible part is taken in the frame's own coordinates and clipped to the frame.
            // An empty or missing part falls back to the whole frame.
            var part = WindowPictures.VisiblePart(window) is { Width: > 0, Height: > 0 } visible
                ? Rectangle.Intersect(new Rectangle(visible.Left, visible.Top, visible.Width, visible.Height), whole)
                : whole;
            // A sliver under 2 pixels on either side gives no useful picture.
            if (part.Width < 2 || part.Height < 2)
                return null;
            // Only width is capped, at 480, and pictures are never scaled up. For example, a
            // 1920×1080 part scales by 0.25 to a 480×270 thumbnail, while a 400×300 part stays as
            // it is.
            var scale = Math.Min(1d, 480d / part.Width);
            // Math.Max keeps each side at least 1 pixel: a very narrow, scaled part could round to
            // 0, which Bitmap rejects.
            var thumb = new Bitmap(Math.Max(1, (int)(part.Width * scale)), Math.Max(1, (int)(part.Height * scale)));
            using (var g = Graphics.FromImage(thumb))
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(frame, new Rectangle(0, 0, thumb.Width, thumb.Height), part, GraphicsUnit.Pixel);
            }
            return thumb;
        }
        catch (Exception e) when (e is ArgumentException or ExternalException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>Shows a window's picture over its tile once the pointer has rested. A different
    /// window re-arms it; leaving the tile takes it down.</summary>
    internal void HoverOver(WizardWindow? w, Control at, Rectangle tile)
    {
        // Moving within the same tile keeps the timer running rather than restarting the wait.
        if (w == _hovered)
            return;
        _hovered = w;
        _hoverTimer.Stop();
        // Any preview already up belongs to the previous window, so it comes down before the timer
        // is re-armed.
        _preview?.HidePreview();
        if (w == null)
            return;
        _hoverSpot = (at, tile);
        _hoverTimer.Start();
    }

    /// <summary>Puts the picture up beside the tile: the live window when it is open, else the
    /// picture held for it; either way its app name and title next to it.</summary>
    private void ShowPreview()
    {
        _hoverTimer.Stop();
        var w = _hovered;
        // The timer fired after a wait. In that time the window may have left the plan, or the
        // form may have closed or been hidden.
        if (w == null || !_plan.Windows.Contains(w) || IsDisposed || !Visible)
            return;
        var (over, tile) = _hoverSpot;
        if (over.IsDisposed)
            return;
        _preview ??= new WindowPreviewPopup(Font);
        // The live window is shown only when it is open, not minimized, not remote, and its handle
        // still exists. Otherwise a zero handle makes the popup fall back to the held picture.
        var handle = w.Handle != IntPtr.Zero && !w.Minimized && !RemoteDesktop.IsRemote(w.Window) && WindowEnumerator.Exists(w.Handle)
            ? w.Handle
            : 0;
        var name = w.Window.Label is { } label ? $"{label} · {AppName(w.Window)}" : AppName(w.Window);
        // A remote window whose title is itself a remote-session title shows no title.
        var shown = RemoteDesktop.IsRemote(w.Window) && RemoteDesktop.IsRemoteTitle(w.Window.Title)
            ? "" : w.Window.Title;
        _preview.ShowFor(this, over.RectangleToScreen(tile), handle, PictureFor(w),
            MonitorPreview.Icon(w.Window, this.LogicalToDeviceUnits(32)), name, shown, null);
    }

    private sealed partial class WizardCanvas : Control
    {
        private readonly ScreenWizardForm _form;
        private readonly bool _isStrip;
        private readonly Font _icon = SideNav.IconFont(10);
        private readonly ToolTip _tip = new() { ShowAlways = true, InitialDelay = 400 };
        private readonly Dictionary<WizardScreen, ToggleSwitch> _snaps = new();
        private string? _tipText;
        private WizardWindow? _pressed;
        private Point _down;
        private DropPoint? _dropAt;
        private bool _placing;
        private WizardScreen? _hot;
        private (Drawn Screen, Divider Divider)? _dragging;
        private Grab? _grab;
        private System.Windows.Forms.Timer? _pendingClick;

        private readonly Label _marker = new() { AutoSize = false, Size = new Size(1, 1), Location = new Point(0, 0), TabStop = false };

        public WizardCanvas(ScreenWizardForm form, bool strip)
        {
            _form = form;
            _isStrip = strip;
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
            MinimumSize = strip ? new Size(200, 80) : new Size(300, 220);
            _marker.BackColor = _marker.ForeColor = Theme.Background;
            Controls.Add(_marker);
        }

        private WizardPlan Plan => _form._plan;
        private int HeaderHeight => _isStrip ? 0 : this.LogicalToDeviceUnits(54);
        private int CaptionHeight => _isStrip ? this.LogicalToDeviceUnits(36) : 0;

        /// <summary>The drawn screens, whatever has to be drawn.</summary>
        private List<Drawn> Screens()
        {
            var pad = this.LogicalToDeviceUnits(_isStrip ? 4 : 2);
            IReadOnlyList<WizardScreen> shown = _isStrip
                ? Plan.Screens
                : new[] { _form.SelectedScreen! };
            var monitors = shown.Select(s => s.Monitor).ToList();
            // A layout with no windows is built only so that LayoutPreview places the monitors in
            // the available area.
            var cells = LayoutPreview.Compute(new Layout("", DateTimeOffset.Now, monitors, Array.Empty<WindowSnapshot>()),
                Width - pad * 2, Height - pad * 2 - HeaderHeight - CaptionHeight);
            // A gap between the screens, in the strip only.
            var gap = this.LogicalToDeviceUnits(_isStrip ? 12 : 0);
            return cells.Select(c =>
            {
                var screen = shown.First(s => s.Monitor == c.Monitor);
                // Half the gap is taken from each side of the cell. Width and height never drop
                // below 10 pixels.
                var box = new RectangleF((float)c.Rect.X + pad + gap / 2f, (float)c.Rect.Y + pad + HeaderHeight,
                    Math.Max(10f, (float)c.Rect.Width - gap), Math.Max(10f, (float)c.Rect.Height - gap));
                // The column adds 4 pixels on each side plus the header above and the caption
                // below, so hovering those still counts as this screen.
                var column = RectangleF.FromLTRB(box.Left - 4, box.Top - HeaderHeight, box.Right + 4, box.Bottom + CaptionHeight);
                // Scale is canvas pixels per desktop pixel. A zero-width monitor is treated as 1
                // to avoid dividing by zero.
                return new Drawn(screen, box, box.Width / Math.Max(1, c.Monitor.Bounds.Width), column);
            }).ToList();
        }

        private static RectangleF ToCanvas(Drawn d, Rect r) =>
            new(d.Rect.X + (r.Left - d.Screen.Monitor.Bounds.Left) * d.Scale,
                d.Rect.Y + (r.Top - d.Screen.Monitor.Bounds.Top) * d.Scale,
                r.Width * d.Scale, r.Height * d.Scale);

        /// <summary>
        /// This is the inverse of ToCanvas. For example, with the monitor's left edge at 1920 and a
        /// scale of 0.25, a point 100 pixels into the box maps to X = 1920 + 400 = 2320.
        /// </summary>
        private static (int X, int Y) ToScreen(Drawn d, PointF p) =>
            ((int)Math.Round(d.Screen.Monitor.Bounds.Left + (p.X - d.Rect.X) / d.Scale),
             (int)Math.Round(d.Screen.Monitor.Bounds.Top + (p.Y - d.Rect.Y) / d.Scale));

        private List<(int Index, RectangleF Rect, Rect Desktop)> Zones(Drawn d)
        {
            var grid = d.Screen.Grid;
            if (grid == null)
                return new();
            // The gap is scaled for this monitor, so zones match what is laid out on the real
            // desktop.
            var gap = ScreenWizard.ScaledGap(d.Screen.Gap, d.Screen.Monitor);
            return grid.Zones.Select((z, i) =>
            {
                var r = ScreenWizard.ZoneRect(d.Screen.Monitor.WorkArea, grid, z, gap);
                return (i, ToCanvas(d, r), r);
            }).ToList();
        }

        private RectangleF LockRect(Drawn d)
        {
            if (_isStrip)
            {
                // The strip has no header, so the pin sits inside the screen's own top corner.
                var s = this.LogicalToDeviceUnits(18);
                return new RectangleF(d.Rect.Right - s - 3, d.Rect.Top + 3, s, s);
            }
            var size = this.LogicalToDeviceUnits(26);
            return new RectangleF(d.Rect.Right - size, d.Rect.Top - HeaderHeight + this.LogicalToDeviceUnits(4), size, size);
        }

        private RectangleF CloseRect(RectangleF tile)
        {
            var s = this.LogicalToDeviceUnits(18);
            return new RectangleF(tile.Right - s - 3, tile.Top + 3, s, s);
        }

        /// <summary>The button that puts the window back on the desktop, drawn on the tile.</summary>
        private RectangleF RestoreRect(RectangleF tile)
        {
            var size = TextRenderer.MeasureText(L.T("Restore"), Font);
            var w = size.Width + this.LogicalToDeviceUnits(14);
            var h = size.Height + this.LogicalToDeviceUnits(6);
            return new RectangleF(tile.X + (tile.Width - w) / 2, tile.Bottom - h - this.LogicalToDeviceUnits(6), w, h);
        }

        private RectangleF UnlockRect(Drawn d)
        {
            var size = TextRenderer.MeasureText(L.T("Unlock"), Font);
            var w = size.Width + this.LogicalToDeviceUnits(24);
            var h = size.Height + this.LogicalToDeviceUnits(10);
            return new RectangleF(d.Rect.X + (d.Rect.Width - w) / 2, d.Rect.Y + d.Rect.Height / 2 + this.LogicalToDeviceUnits(8), w, h);
        }

        /// <summary>The screen's windows in the order they are drawn; the tile being dragged is
        /// relocated to the end, which is what keeps it on top of the others while it moves.</summary>
        private List<(WizardWindow Window, RectangleF Tile, bool Snapped)> Tiles(Drawn d)
        {
            var zones = Zones(d);
            var tiles = new List<(WizardWindow Window, RectangleF Tile, bool Snapped)>();
            // Reversed: z-order is front to back, so the last draw is the front of the screen,
            // and this list is in the order things are drawn.
            foreach (var w in Plan.On(d.Screen.Monitor.DeviceName).Reverse())
            {
                if (w.Waiting)
                    continue;
                // A zone index with no matching zone yields a default rect of width 0, so the
                // window is drawn at its own frame instead. Snapped tiles are shrunk by 2 pixels
                // so that neighbours do not touch.
                if (d.Screen.Snap && w.Zone is { } zone && zones.FirstOrDefault(z => z.Index == zone).Rect is { Width: > 0 } r)
                    tiles.Add((w, RectangleF.Inflate(r, -2, -2), true));
                else
                    tiles.Add((w, ToCanvas(d, ScreenWizard.VisibleOf(w, d.Screen.Monitor)), false));
            }
            // Only on a snapping screen does the dragged tile follow the pointer. On a floating
            // screen the plan itself moves the window.
            if (_grab is { Started: true, Edges: Edges.Move } grab && d.Screen.Snap)
            {
                var i = tiles.FindIndex(t => t.Window == grab.Window);
                if (i >= 0)
                {
                    var dragged = tiles[i];
                    tiles.RemoveAt(i);
                    // Follows the pointer while it is dragged.
                    var at = PointToClient(Cursor.Position);
                    tiles.Add((dragged.Window, new RectangleF(dragged.Tile.X + at.X - grab.Down.X, dragged.Tile.Y + at.Y - grab.Down.Y, dragged.Tile.Width, dragged.Tile.Height), dragged.Snapped));
                }
            }
            return tiles;
        }

        private RectangleF OpenRect(RectangleF tile)
        {
            var size = TextRenderer.MeasureText(L.T("Open"), Font);
            var w = size.Width + this.LogicalToDeviceUnits(18);
            var h = size.Height + this.LogicalToDeviceUnits(6);
            return new RectangleF(tile.X + (tile.Width - w) / 2, tile.Bottom - h - this.LogicalToDeviceUnits(8), w, h);
        }

        private Hit HitAt(Point p)
        {
            foreach (var d in Screens())
            {
                // The pin is tested before the column. In the sheet it sits in the header, outside
                // the desktop box.
                if (LockRect(d).Contains(p))
                    return new Hit(d, null, null, true, false, false, false, false);
                if (!d.Column.Contains(p))
                    continue;
                // The sheet's body is its toolbar, not its desktop: only the desktop draws a hot
                // edge, puts a window down on a zone or opens a menu.
                if (!d.Rect.Contains(p))
                    return new Hit(d, null, null, false, false, false, false, false);
                if (!_isStrip && d.Screen.Locked && UnlockRect(d).Contains(p))
                    return new Hit(d, null, null, false, false, false, true, false);
                var tiles = Tiles(d);
                // Tiles are walked from last drawn to first, so the tile on top wins.
                for (var i = tiles.Count - 1; i >= 0; i--)
                {
                    var (window, tile, snapped) = tiles[i];
                    if (!tile.Contains(p))
                        continue;
                    // The overlay buttons belong to the topmost tile under the pointer.
                    if (!_isStrip && (window.Handle != IntPtr.Zero || !window.Minimized) && CloseRect(tile).Contains(p))
                        return new Hit(d, window.Zone, window, false, true, false, false, false);
                    if (!_isStrip && window.Minimized && !_form.IsNotOpen(window) && RestoreRect(tile).Contains(p))
                        return new Hit(d, window.Zone, window, false, false, true, false, false);
                    if (!_isStrip && _form.IsNotOpen(window) && OpenRect(tile).Contains(p))
                        return new Hit(d, window.Zone, window, false, false, false, false, true);
                    return new Hit(d, snapped ? window.Zone : null, window, false, false, false, false, false);
                }
                // On a snapping screen, a point on an empty zone still hits that zone, with no
                // window.
                if (d.Screen.Snap)
                    foreach (var (index, r, _) in Zones(d))
                        if (r.Contains(p))
                            return new Hit(d, index, null, false, false, false, false, false);
                return new Hit(d, null, null, false, false, false, false, false);
            }
            return new Hit(null, null, null, false, false, false, false, false);
        }

        /// <summary>Where a tile being dragged would land — a swap target on a snapping screen,
        /// or a split side on a floating one — and, off a snapping screen, where on the bare
        /// desktop it would drop (sized like the frame it came from, shifted to the screen).</summary>
        private DropPoint? DropPointAt(Point p, WizardWindow w)
        {
            foreach (var d in Screens())
            {
                if (!d.Rect.Contains(p))
                    continue;
                // The strip keeps its own layout apart from the sheet: a window drops where the
                // cursor is, with no zone grid to split, so its sides are not offered there.
                if (_isStrip)
                    return new DropPoint(d.Screen, null, DropSide.Center, null);
                var at = ToScreen(d, p);
                // On a snapping screen, a point in a gap between zones gives no drop at all.
                if (d.Screen.Snap && d.Screen.Grid != null)
                {
                    foreach (var (index, _, desktop) in Zones(d))
                        if (at.X >= desktop.Left && at.X < desktop.Right && at.Y >= desktop.Top && at.Y < desktop.Bottom)
                            return new DropPoint(d.Screen, index, WizardEdits.SideAt(desktop, at.X, at.Y), null);
                    return null;
                }
                var dropped = ScreenWizard.VisibleOf(w, d.Screen.Monitor);
                // The dropped frame is clamped to the work area and centred on the pointer. For
                // example, an 800×600 frame dropped at (1000, 500) gives (600, 200, 1400, 800).
                var width = Math.Min(dropped.Width, d.Screen.Monitor.WorkArea.Width);
                var height = Math.Min(dropped.Height, d.Screen.Monitor.WorkArea.Height);
                return new DropPoint(d.Screen, null, DropSide.Center,
                    new Rect(at.X - width / 2, at.Y - height / 2, at.X - width / 2 + width, at.Y - height / 2 + height));
            }
            return null;
        }

        /// <summary>The column under a desktop point, told to repaint once so the editor behind a
        /// dragged window shows the lift wherever it goes.</summary>
        internal WizardScreen? HotAt(Point desktop, bool light)
        {
            var p = PointToClient(desktop);
            var s = ClientRectangle.Contains(p)
                ? Screens().FirstOrDefault(d => d.Column.Contains(p))?.Screen
                : null;
            // The canvas repaints only when the hot column changes, not on every move.
            if (light && s != _hot)
            {
                _hot = s;
                Invalidate();
            }
            return s;
        }

        internal void ClearHot()
        {
            // When nothing is lit there is nothing to repaint.
            if (_hot == null)
                return;
            _hot = null;
            Invalidate();
        }
    }
}
