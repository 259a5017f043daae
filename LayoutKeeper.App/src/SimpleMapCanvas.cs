using System.Drawing.Drawing2D;
using LayoutKeeper.Core;

namespace LayoutKeeper.App;

/// <summary>
/// The Simple map's canvas: every screen of the viewed layout drawn to scale with its windows.
/// Drag a window to move it (onto another screen too), right-click it for its menu, click a
/// screen's Tidy to arrange its windows once, click its padlock to lock it.
/// </summary>
internal sealed class SimpleMapCanvas : Control
{
    private readonly SimpleMapForm _form;
    private readonly Dictionary<nint, Bitmap> _shots = [];
    private bool _shooting;
    private int _neededHeight = 200;
    private WizardWindow? _pressed;
    private Point _down;
    private bool _dragging;
    /// <summary>The tidy option under the pointer in the open tidy menu, shown over its screen.</summary>
    private (WizardScreen Screen, TidyOption Option)? _preview;

    /// <summary>The height the map needs to show every screen at the canvas's width.</summary>
    public int NeededHeight => _neededHeight;

    /// <summary>Raised when <see cref="NeededHeight"/> changes.</summary>
    public event Action? NeededHeightChanged;

    /// <summary>A window is being dragged: the map must not reload under it.</summary>
    public bool Busy => _dragging;

    public SimpleMapCanvas(SimpleMapForm form)
    {
        _form = form;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        BackColor = Theme.Background;
    }

    private int Pad => this.LogicalToDeviceUnits(8);
    private int Header => this.LogicalToDeviceUnits(34);

    /// <summary>The plan changed: measure and repaint.</summary>
    public void PlanChanged()
    {
        MeasureHeight();
        Invalidate();
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        MeasureHeight();
    }

    private void MeasureHeight()
    {
        var monitors = _form.Plan?.Screens.Select(s => s.Monitor).ToList() ?? [];
        var height = 200;
        if (monitors.Count > 0)
        {
            var width = monitors.Max(m => m.Bounds.Right) - monitors.Min(m => m.Bounds.Left);
            var tall = monitors.Max(m => m.Bounds.Bottom) - monitors.Min(m => m.Bounds.Top);
            height = (int)((Width - Pad * 2) * (double)tall / Math.Max(1, width)) + Header + Pad * 2;
        }
        if (height == _neededHeight)
            return;
        _neededHeight = height;
        NeededHeightChanged?.Invoke();
    }

    /// <summary>The screens as drawn: each box, and canvas pixels per desktop pixel.</summary>
    private List<(WizardScreen Screen, RectangleF Rect, float Scale)> Screens()
    {
        if (_form.Plan is not { } plan || plan.Screens.Count == 0)
            return [];
        var monitors = plan.Screens.Select(s => s.Monitor).ToList();
        var cells = LayoutPreview.Compute(new Layout("", DateTimeOffset.Now, monitors, Array.Empty<WindowSnapshot>()),
            Width - Pad * 2, Height - Pad * 2 - Header);
        var gap = this.LogicalToDeviceUnits(6);
        return cells.Select(c =>
        {
            var screen = plan.Screens.First(s => s.Monitor == c.Monitor);
            var box = new RectangleF((float)c.Rect.X + Pad + gap / 2f, (float)c.Rect.Y + Pad + Header,
                Math.Max(10f, (float)c.Rect.Width - gap), Math.Max(10f, (float)c.Rect.Height - gap));
            return (screen, box, box.Width / Math.Max(1, c.Monitor.Bounds.Width));
        }).ToList();
    }

    private static RectangleF ToCanvas(RectangleF box, float scale, MonitorSnapshot m, Rect r) =>
        new(box.X + (r.Left - m.Bounds.Left) * scale, box.Y + (r.Top - m.Bounds.Top) * scale, r.Width * scale, r.Height * scale);

    private RectangleF TidyRect(RectangleF box)
    {
        var size = TextRenderer.MeasureText(L.T("Tidy"), Font);
        var w = size.Width + this.LogicalToDeviceUnits(20);
        return new RectangleF(box.Right - w, box.Top - Header + this.LogicalToDeviceUnits(4), w, Header - this.LogicalToDeviceUnits(10));
    }

    private RectangleF LockRect(RectangleF box)
    {
        var tidy = TidyRect(box);
        return new RectangleF(tidy.Left - tidy.Height - this.LogicalToDeviceUnits(6), tidy.Top, tidy.Height, tidy.Height);
    }

    /// <summary>The screen's windows as tiles, back to front.</summary>
    private List<(WizardWindow Window, RectangleF Tile)> Tiles(WizardScreen screen, RectangleF box, float scale) =>
        (_form.Plan?.On(screen.Monitor.DeviceName) ?? []).Reverse()
            .Select(w => (w, ToCanvas(box, scale, screen.Monitor, ScreenWizard.VisibleOf(w, screen.Monitor)))).ToList();

    private (WizardScreen Screen, RectangleF Rect, float Scale, WizardWindow? Window, RectangleF Tile)? HitAt(Point p)
    {
        foreach (var (screen, box, scale) in Screens())
        {
            if (!RectangleF.FromLTRB(box.Left, box.Top - Header, box.Right, box.Bottom).Contains(p))
                continue;
            var tiles = Tiles(screen, box, scale);
            // The front tile wins.
            for (var i = tiles.Count - 1; i >= 0; i--)
                if (tiles[i].Tile.Contains(p))
                    return (screen, box, scale, tiles[i].Window, tiles[i].Tile);
            return (screen, box, scale, null, RectangleF.Empty);
        }
        return null;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Theme.Background);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        if (_form.Plan is null)
            return;
        var mouse = PointToClient(Cursor.Position);
        using var bold = new Font(Font, FontStyle.Bold);
        foreach (var (screen, box, scale) in Screens())
        {
            var label = SimpleMapForm.ScreenLabel(screen);
            var head = new Rectangle((int)box.Left, (int)(box.Top - Header), (int)(LockRect(box).Left - box.Left), Header);
            TextRenderer.DrawText(g, _form.ScreenName(screen) + (label.Length > 0 ? " · " + label : ""), bold, head, Theme.Text,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
            var tidy = TidyRect(box);
            Theme.Fill(g, tidy, this.LogicalToDeviceUnits(4), tidy.Contains(mouse) && !screen.Locked ? Theme.Highlight : Theme.Panel);
            TextRenderer.DrawText(g, L.T("Tidy"), Font, Rectangle.Round(tidy), tidy.Contains(mouse) && !screen.Locked ? Theme.DarkText : Theme.Text,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
            var padlock = LockRect(box);
            Theme.Fill(g, padlock, this.LogicalToDeviceUnits(4), screen.Locked ? Theme.Highlight : Theme.Panel);
            using (var icons = SideNav.IconFont(9f))
                TextRenderer.DrawText(g, SideNav.Icon(screen.Locked ? ScreenWizardForm.LockGlyph : ScreenWizardForm.UnlockGlyph), icons, Rectangle.Round(padlock),
                    screen.Locked ? Theme.DarkText : Theme.SoftText, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);

            Theme.Fill(g, box, this.LogicalToDeviceUnits(6), Theme.Panel);
            foreach (var (w, t) in Tiles(screen, box, scale))
            {
                var tile = ReferenceEquals(w, _pressed) && _dragging ? t with { X = t.X + mouse.X - _down.X, Y = t.Y + mouse.Y - _down.Y } : t;
                DrawTile(g, w, tile, bold);
            }
            // The tidy option being looked at in the menu, over its screen.
            if (_preview is { } look && ReferenceEquals(look.Screen, screen))
                using (var brush = new SolidBrush(Color.FromArgb(look.Option.Possible ? 150 : 90, Theme.Highlight)))
                using (var pen = new Pen(Theme.Accent, 2f))
                    foreach (var cell in look.Option.Cells)
                    {
                        var r = RectangleF.Inflate(ToCanvas(box, scale, screen.Monitor, cell), -2, -2);
                        g.FillRectangle(brush, r);
                        g.DrawRectangle(pen, r.X, r.Y, r.Width, r.Height);
                    }
            if (screen.Locked)
                using (var fog = new SolidBrush(Color.FromArgb(90, Theme.SoftText)))
                    g.FillRectangle(fog, box);
        }
    }

    private void DrawTile(Graphics g, WizardWindow w, RectangleF t, Font bold)
    {
        if (t.Width < 4 || t.Height < 4)
            return;
        if (w.Minimized)
        {
            // Dashed, where it comes back when restored.
            using var away = new Pen(Theme.PreviewWindow, 1f) { DashStyle = DashStyle.Dash };
            g.DrawRectangle(away, t.X, t.Y, t.Width, t.Height);
            TextRenderer.DrawText(g, SimpleMapForm.DisplayName(w) + " · " + L.T("Minimized"), Font, Rectangle.Round(t), Theme.SoftText,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
            return;
        }
        var tint = Theme.TileColors[Math.Abs(StringComparer.OrdinalIgnoreCase.GetHashCode(AppLauncher.AppKey(w.Window))) % Theme.TileColors.Length];
        if (w.Handle != 0 && _shots.TryGetValue(w.Handle, out var shot))
            g.DrawImage(shot, t);
        else
            Theme.Fill(g, t, 3, Color.FromArgb(_form.IsNotOpen(w) ? 110 : 255, tint));
        using (var edge = new Pen(_form.IsPending(w) ? Theme.Accent : Theme.Line, _form.IsPending(w) ? 2f : 1f))
            g.DrawRectangle(edge, t.X, t.Y, t.Width, t.Height);
        var line = Font.Height + this.LogicalToDeviceUnits(4);
        if (t.Height < line)
            return;
        var band = new RectangleF(t.X, t.Y, t.Width, line);
        using (var shade = new SolidBrush(Color.FromArgb(200, Theme.Background)))
            g.FillRectangle(shade, band);
        var mark = _form.IsNotOpen(w) ? " · " + L.T("Not open") : "";
        TextRenderer.DrawText(g, SimpleMapForm.DisplayName(w) + mark, Font, Rectangle.Round(band), Theme.Text,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        Focus();
        _down = e.Location;
        _pressed = e.Button == MouseButtons.Left ? HitAt(e.Location)?.Window : null;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_pressed is not null && !_dragging && e.Button == MouseButtons.Left
            && (Math.Abs(e.X - _down.X) > SystemInformation.DragSize.Width || Math.Abs(e.Y - _down.Y) > SystemInformation.DragSize.Height))
        {
            _dragging = true;
            Capture = true;
        }
        Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        var pressed = _pressed;
        var dragged = _dragging;
        _pressed = null;
        _dragging = false;
        Capture = false;
        if (dragged && pressed is not null)
        {
            Drop(pressed, e.Location);
            Invalidate();
            return;
        }
        if (HitAt(e.Location) is not { } hit)
            return;
        if (e.Button == MouseButtons.Right && hit.Window is { } w)
        {
            MenuFor(w).Show(this, e.Location);
            return;
        }
        if (e.Button != MouseButtons.Left)
            return;
        if (LockRect(hit.Rect).Contains(e.Location))
            _form.ToggleLock(hit.Screen);
        else if (TidyRect(hit.Rect).Contains(e.Location))
            OpenTidy(hit.Screen, Point.Round(new PointF(TidyRect(hit.Rect).Left, TidyRect(hit.Rect).Bottom)));
        else if (hit.Window is { } open && _form.IsNotOpen(open))
            _form.OpenNotOpen(open);
    }

    /// <summary>A dragged window lands where it was let go: moved there, on whichever screen that is.</summary>
    private void Drop(WizardWindow w, Point at)
    {
        var target = Screens().FirstOrDefault(s => s.Rect.Contains(at));
        if (target.Rect.Width <= 0 || _form.Plan?.ScreenOf(w.Monitor) is not { } from)
            return;
        var (x, y) = (target.Screen.Monitor.Bounds.Left + (int)Math.Round((at.X - target.Rect.X) / target.Scale),
            target.Screen.Monitor.Bounds.Top + (int)Math.Round((at.Y - target.Rect.Y) / target.Scale));
        if (w.Minimized)
        {
            // A minimized window brought onto a screen joins the windows there, in the shape that
            // gives it the spot it was dropped on.
            var plan = _form.DropPlan(w, target.Screen, x, y, out var windows);
            if (plan.Option is { } option)
                _form.DropMinimized(w, target.Screen, option, windows);
            else
                _form.MoveMinimized(w, target.Screen);
            return;
        }
        // The window moves by as much as the pointer did, in the target screen's pixels.
        var visible = ScreenWizard.VisibleOf(w, from.Monitor);
        var fromBox = Screens().First(s => ReferenceEquals(s.Screen, from));
        var left = x - (int)Math.Round((_down.X - ToCanvas(fromBox.Rect, fromBox.Scale, from.Monitor, visible).X) / target.Scale);
        var top = y - (int)Math.Round((_down.Y - ToCanvas(fromBox.Rect, fromBox.Scale, from.Monitor, visible).Y) / target.Scale);
        _form.MoveTile(w, target.Screen, new Rect(left, top, left + visible.Width, top + visible.Height));
    }

    /// <summary>The tidy menu of one screen: each arrangement its shown windows can take, then those that bring its minimized ones back, previewed while hovered.</summary>
    private void OpenTidy(WizardScreen screen, Point at)
    {
        if (screen.Locked)
        {
            _form.Bounce(screen);
            return;
        }
        var choices = _form.TidyChoicesFor(screen, out var windows);
        var menu = new TidyMenu(Font, choices.Select(c => c.Option).ToList(), _form.ShownOn(screen).Count, SimpleMapForm.TidyName, choices.ToList().FindIndex(c => c.BringsBack), L.T("Bring back the minimized windows too:"));
        menu.Hovered += option =>
        {
            _preview = option is null ? null : (screen, option);
            Invalidate();
        };
        menu.Chosen += option => _form.ApplyTidy(screen, option, windows);
        menu.Closed += (_, _) =>
        {
            _preview = null;
            Invalidate();
        };
        menu.Show(this, at);
    }

    private ContextMenuStrip MenuFor(WizardWindow w)
    {
        var menu = new ContextMenuStrip();
        Theme.StyleMenu(menu);
        if (_form.IsNotOpen(w))
            menu.Items.Add(L.T("Open"), null, (_, _) => _form.OpenNotOpen(w));
        if (w.Minimized)
            menu.Items.Add(L.T("Restore"), null, (_, _) => _form.RestoreWindow(w));
        else
        {
            if (w.Window.State == Core.WindowState.Maximized)
                menu.Items.Add(L.T("Restore down"), null, (_, _) => _form.RestoreDown(w));
            menu.Items.Add(L.T("Minimize"), null, (_, _) => _form.Minimize(w));
        }
        foreach (var screen in _form.Plan?.Screens.Where(s => _form.Plan.ScreenOf(w.Monitor) != s) ?? [])
            menu.Items.Add(L.T("Move to {0}", _form.ScreenName(screen)), null, (_, _) =>
            {
                if (w.Minimized)
                    _form.MoveMinimized(w, screen);
                else
                    _form.MoveToScreen(w, screen);
            });
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(L.T("Leave out of the layout"), null, (_, _) => _form.LeaveOut(w));
        menu.Closed += (_, _) => BeginInvoke(menu.Dispose);
        return menu;
    }

    /// <summary>Takes a small picture of each open window off the UI thread, then repaints.</summary>
    public async void TakeShots()
    {
        if (_shooting || _form.Plan is not { } plan)
            return;
        _shooting = true;
        try
        {
            var handles = plan.Windows.Where(w => w.Handle != 0 && !w.Minimized).Select(w => w.Handle).ToList();
            var shots = await Task.Run(() => handles.Select(h => (h, ScreenWizardForm.Shoot(h))).ToList());
            foreach (var (handle, shot) in shots)
            {
                if (shot is null)
                    continue;
                if (_shots.TryGetValue(handle, out var old))
                    old.Dispose();
                _shots[handle] = shot;
            }
            Invalidate();
        }
        finally
        {
            _shooting = false;
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            foreach (var shot in _shots.Values)
                shot.Dispose();
        base.Dispose(disposing);
    }
}
