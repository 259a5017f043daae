using System.ComponentModel;
using LayoutKeeper.Core;
using LayoutKeeper.Core.Strip;
using System.Drawing.Drawing2D;

namespace LayoutKeeper.App;

/// <summary>
/// The grid model as boxes on screen. Filled boxes are dragged to move them or to
/// switch them with another box; right-clicking one asks for its menu.
/// When interactive, the gaps between boxes are the model's dividers: drag one to
/// redistribute size between rows and columns, double-click one to reset it.
/// </summary>
internal sealed class StripGridOverlay : StripCanvas
{
    /// <summary>
    /// Box rectangles are in screen coordinates; drawing and hit-testing convert through Origin.
    /// </summary>
    private IReadOnlyList<Rect> _boxes;
    private readonly Rect _area;
    private readonly bool _interactive;
    /// <summary>
    /// Keyed by box index; a box with no entry is drawn as empty.
    /// </summary>
    private readonly Dictionary<int, string> _filled = new();
    /// <summary>
    /// Stays empty unless the overlay is interactive, so a display-only overlay never shows or
    /// hit-tests dividers.
    /// </summary>
    private IReadOnlyList<GridDivider> _dividers = [];
    private int? _hover;
    private GridDivider? _hotDivider, _dragging;
    /// <summary>
    /// _pressBox is set on a left press over a filled box; _takingOut is set only once the press
    /// has moved past the drag threshold.
    /// </summary>
    private int? _takingOut, _pressBox;
    private Point _takeStart;
    private int? _hoverBox, _target;
    /// <summary>
    /// Cached per target box for one drag, so DropHint is asked at most once per box; cleared
    /// whenever a drag starts or ends.
    /// </summary>
    private readonly Dictionary<int, (string Text, bool Refuses)> _hints = new();
    private (int Box, string Text)? _refusal;
    /// <summary>
    /// A refusal stays drawn for four seconds unless another one restarts the count.
    /// </summary>
    private readonly System.Windows.Forms.Timer _refusalTimer = new() { Interval = 4000 };

    public event Action<int, Point>? LabelDropped;
    /// <summary>Right-clicking a filled box.</summary>
    public event Action<int, Point>? LabelMenuRequested;
    /// <summary>A filled box picked up (hasn't moved far enough yet to mean dragging).</summary>
    public event Action<int>? BoxDragStarted;
    /// <summary>Where a filled box is right now — so the lid can follow the cursor.</summary>
    public event Action<int, Point>? BoxDragMoved;
    /// <summary>The drag ended without a drop: the mouse was taken away mid-drag.</summary>
    public event Action? BoxDragEnded;
    /// <summary>Given the box held and a box under the cursor, what a drop there would do.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Func<int, int, (string Text, bool Refuses)>? DropHint { get; set; }
    /// <summary>The box a strip item was picked up from — drawn as being carried.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int? DragFrom { get; set; }

    /// <summary>
    /// Zero while there is no catcher or its window handle doesn't exist yet.
    /// </summary>
    public nint CatcherHandle => (_catcher is not null && _catcher.IsHandleCreated) ? _catcher.Handle : 0;

    public StripGridOverlay(Rect area, IReadOnlyList<Rect> boxes, bool interactive = false)
        : base(area, !interactive)
    {
        _area = area;
        _boxes = boxes;
        _interactive = interactive;
        if (interactive) _catcher = new StripGridCatcher(this, area);
        _refusalTimer.Tick += (_, _) =>
        {
            _refusalTimer.Stop();
            _refusal = null;
            Invalidate();
        };
    }

    public void ShowRefusal(int box, string text)
    {
        _refusal = (box, text);
        // Stopping before starting restarts the full interval, so a repeated refusal isn't cut
        // short by the earlier one's timer.
        _refusalTimer.Stop();
        _refusalTimer.Start();
        Invalidate();
    }
    private readonly StripGridCatcher? _catcher;
    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        // The catcher lives and dies with the editor — it takes the mouse away from
        // the strip under it, so it must never be around when no editor is.
        if (_catcher is null) return;
        if (Visible && !_catcher.Visible)
        {
            _catcher.Show();
            // The catcher goes topmost first and then this overlay, so the two keep their stacking
            // order once both are shown.
            StripWindows.KeepOnTop(_catcher.Handle);
            StripWindows.KeepOnTop(Handle);
        }
        else if (!Visible && _catcher.Visible)
        {
            _catcher.Hide();
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _refusalTimer.Dispose();
            _catcher?.Dispose();
        }
        base.Dispose(disposing);
    }

    public event Action<GridDivider, int, bool>? DividerDragged;   // divider, cursor, ended?
    public event Action<GridDivider>? DividerReset;

    private GridDivider? DividerAt(Point local)
    {
        var screen = new Point(local.X + Origin.X, local.Y + Origin.Y);
        return _dividers.FirstOrDefault(d => screen.X >= d.Bar.Left && screen.X < d.Bar.Right
                                          && screen.Y >= d.Bar.Top && screen.Y < d.Bar.Bottom);
    }

    /// <summary>
    /// Compared by position rather than by reference, since SetBoxes can hand in new divider
    /// objects for the same gap; two nulls count as different.
    /// </summary>
    private static bool Same(GridDivider? a, GridDivider? b)
        => a is not null && b is not null
           && a.BetweenColumns == b.BetweenColumns && a.Column == b.Column && a.Index == b.Index;

    public void SetBoxes(IReadOnlyList<Rect> boxes, IReadOnlyList<GridDivider> dividers)
    { _boxes = boxes; _dividers = _interactive ? dividers : []; Invalidate(); }

    public void Fill(int box, string app) { _filled[box] = app; Invalidate(); }

    public void SetFilled(IReadOnlyDictionary<int, string> filled)
    {
        // Same keys and names: skip the repaint.
        if (filled.Count == _filled.Count
            && filled.All(f => _filled.TryGetValue(f.Key, out var name) && name == f.Value)) return;
        _filled.Clear();
        foreach (var (box, app) in filled) _filled[box] = app;
        Invalidate();
    }

    /// <summary>
    /// Which filled box the cursor is over. None over a divider, whose gap would
    /// otherwise report the box behind it.
    /// </summary>
    private int? FilledBoxAt(Point local)
    {
        // Dividers take priority over the boxes they sit between.
        if (DividerAt(local) is not null) return null;
        var screen = new Point(local.X + Origin.X, local.Y + Origin.Y);
        var box = StripGrid.BoxAt(_boxes, screen.X, screen.Y);
        return box is { } b && _filled.ContainsKey(b) ? b : null;
    }

    public void Hover(int? box)
    {
        if (_hover == box) return;
        _hover = box;
        Invalidate();
    }

    private void SetCursor(Cursor cursor)
    {
        Cursor = cursor;
        // The catcher is what actually receives the mouse above the editor.
        if (_catcher is not null) _catcher.Cursor = cursor;
    }

    // Each mouse event comes from whichever window receives it: this one, or the
    // catcher above it.
    protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); MouseMoved(e); }
    protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); MousePressed(this, e); }
    protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); MouseReleased(this, e); }
    protected override void OnMouseDoubleClick(MouseEventArgs e) { base.OnMouseDoubleClick(e); MouseDoubleClicked(e); }
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); MouseLeft(); }
    protected override void OnMouseCaptureChanged(EventArgs e) { base.OnMouseCaptureChanged(e); CaptureLost(this); }

    internal void MouseMoved(MouseEventArgs e)
    {
        // The threshold is a Manhattan distance: with D(6) equal to 6, moving 4 across and 3 down
        // (7) starts the drag.
        if (_pressBox is { } pressed
            && _takingOut is null
            && e.Button == MouseButtons.Left
            && (Math.Abs(e.X - _takeStart.X) + Math.Abs(e.Y - _takeStart.Y)) > D(6))
        {
            _takingOut = pressed;
            _hints.Clear();
            AppLog.Info($"Strip: box {pressed + 1} picked up");
            BoxDragStarted?.Invoke(pressed);
            Invalidate();
        }
        // The drag belongs to the box being taken, even once the cursor has wandered off it.
        if (_takingOut is { } taking)
        {
            SetCursor(Cursors.SizeAll);
            // The target can be any box, filled or empty, or null outside all boxes.
            var target = StripGrid.BoxAt(_boxes, e.X + Origin.X, e.Y + Origin.Y);
            if (target != _target)
            {
                _target = target;
                // The held box itself never gets a hint.
                if (target is { } there && there != taking && !_hints.ContainsKey(there)
                    && DropHint is { } hint) _hints[there] = hint(taking, there);
                Invalidate();
            }
            Hover(target);
            BoxDragMoved?.Invoke(taking, ToScreen(e.Location));
            return;
        }
        if (_dragging is { } d)
        {
            // A divider that moves horizontally follows the cursor's screen X; otherwise screen Y.
            int along = GridTracks.MovesHorizontally(_area, d)
                ? e.X + Origin.X : e.Y + Origin.Y;
            DividerDragged?.Invoke(d, along, false);
            return;
        }
        var divider = DividerAt(e.Location);
        var filled = FilledBoxAt(e.Location);
        SetCursor(divider is not null
            ? (GridTracks.MovesHorizontally(_area, divider) ? Cursors.SizeWE : Cursors.SizeNS)
            : filled is not null ? Cursors.SizeAll : Cursors.Default);
        // Repaint only when the hot divider changes; moving between two non-divider spots does
        // nothing.
        if (!Same(divider, _hotDivider))
        {
            if (divider != null || _hotDivider != null)
            {
                _hotDivider = divider;
                Invalidate();
            }
        }
        if (filled != _hoverBox) { _hoverBox = filled; Invalidate(); }
    }

    private Point ToScreen(Point local) => new(local.X + Origin.X, local.Y + Origin.Y);

    internal void MousePressed(Control source, MouseEventArgs e)
    {
        var divider = e.Button == MouseButtons.Left ? DividerAt(e.Location) : null;
        // A divider press wins over a box press, and captures the mouse so the drag keeps
        // reporting after leaving the bar.
        if (divider is not null) { _dragging = divider; source.Capture = true; return; }
        // A filled box is only picked up once the mouse has moved far enough.
        if (e.Button == MouseButtons.Left && FilledBoxAt(e.Location) is { } filled)
        {
            _pressBox = filled;
            _takeStart = e.Location;
            source.Capture = true;
        }
    }

    internal void MouseReleased(Control source, MouseEventArgs e)
    {
        // Right-release over a filled box only asks for the menu and leaves any press or drag
        // state as it is.
        if (e.Button == MouseButtons.Right && FilledBoxAt(e.Location) is { } box)
        {
            LabelMenuRequested?.Invoke(box, ToScreen(e.Location));
            return;
        }
        // A press that never passed the threshold is forgotten here, with no drop.
        _pressBox = null;
        if (_takingOut is { } lifted)
        {
            _takingOut = null;
            _target = null;
            _hints.Clear();
            // Capture is released before the drop is raised, so the drop handler sees the mouse
            // free.
            source.Capture = false;
            SetCursor(Cursors.Default);
            Hover(null);
            Invalidate();
            AppLog.Info($"Strip: box {lifted + 1} let go");
            LabelDropped?.Invoke(lifted, ToScreen(e.Location));
            return;
        }
        if (_dragging is not { } d) return;
        _dragging = null;
        source.Capture = false;
        int along = GridTracks.MovesHorizontally(_area, d) ? e.X + Origin.X : e.Y + Origin.Y;
        DividerDragged?.Invoke(d, along, true);
    }

    internal void MouseDoubleClicked(MouseEventArgs e)
    {
        if (DividerAt(e.Location) is { } d) DividerReset?.Invoke(d);
    }

    internal void MouseLeft()
    {
        // Leaving one window for the other (overlay to catcher) still has the cursor inside
        // Bounds, so hover is kept; during a carry it is always kept.
        if (_takingOut is not null || Bounds.Contains(Cursor.Position)) return;
        if (_hoverBox is not null || _hotDivider is not null)
        {
            _hoverBox = null;
            _hotDivider = null;
            Invalidate();
        }
    }

    /// <summary>
    /// Somebody else took the mouse away while a box was being carried, which delivers
    /// no button-up: the box is let go of without a drop.
    /// </summary>
    internal void CaptureLost(Control source)
    {
        // This runs after MouseReleased has already cleared _takingOut, so a normal drop never
        // raises BoxDragEnded as well.
        if (source.Capture || _takingOut is null) return;
        _takingOut = null;
        _pressBox = null;
        _target = null;
        _hints.Clear();
        SetCursor(Cursors.Default);
        Hover(null);
        Invalidate();
        BoxDragEnded?.Invoke();
    }

    internal static readonly Color Refused = ColorTranslator.FromHtml("#FF6B6B");

    protected override void Draw(Graphics g)
    {
        using var pixel = PixelFont(14, FontStyle.Bold);
        using var instruction = PixelFont(12);
        // A box carried from the strip (DragFrom) is drawn the same as one being taken out here.
        int? carrying = _takingOut ?? DragFrom;
        for (int i = 0; i < _boxes.Count; i++)
        {
            // Inset by six scaled pixels so neighbouring boxes' outlines leave a gap.
            var r = Rectangle.Inflate(Local(_boxes[i]), -D(6), -D(6));
            bool filled = _filled.TryGetValue(i, out var name);
            (string Text, bool Refuses)? hint = carrying is { } held && _hover == i && held != i
                ? (_hints.TryGetValue(i, out var found) ? found
                : filled ? (L.T("Switch with {0}", name ?? ""), false) : (L.T("Move here"), false))
                : null;
            // A refusal's reason takes over the badge.
            var reason = _refusal is { } refusal && refusal.Box == i ? refusal.Text : null;
            // Either a refusing hint or a shown refusal marks the box red.
            bool refused = hint is { Refuses: true } || reason != null;
            bool hovering = _hover == i || (_interactive && carrying is null && _hoverBox == i);

            using var pen = new Pen(
                refused ? Refused
                    : hovering ? StripForm.FocusBlue : (filled ? Theme.Highlight : StripForm.Ink),
                D(hovering || refused ? 4 : 3))
            {
                DashStyle = filled || hovering || refused ? DashStyle.Solid : DashStyle.Dash
            };
            // Overrides the solid style set above: a carried box is always dashed, even when
            // filled or hovered.
            if (carrying == i) pen.DashStyle = DashStyle.Dash;  // it's in the hand
            g.DrawRectangle(pen, r);

            var center = new Point(r.Left + r.Width / 2, r.Top + r.Height / 2);
            string title = filled ? $"{i + 1} · {name}" : L.T("{0} · drop here", i + 1);
            // Badge text priority: drop hint, then refusal reason, then the box's own title.
            var pill = Badge(g, hint?.Text ?? reason ?? title, center, pixel,
                refused ? Refused : hovering || carrying == i ? StripForm.FocusBlue : StripForm.Ink);
            // Said only while the editor has the mouse and nothing is being carried.
            if (hint is null && reason is null && _interactive && carrying is null && _hoverBox == i)
                Badge(g, L.T("Drag to move · drop on another box to switch"),
                    new Point(center.X, pill.Bottom + D(6) + instruction.Height / 2 + D(5)),
                    instruction, StripForm.Ink);
        }
        // Where you drag: each divider's band, with five grip squares across it.
        foreach (var d in _dividers)
        {
            var bar = Local(d.Bar);
            bool hot = Same(d, _hotDivider) || Same(d, _dragging);
            using (var band = new SolidBrush(hot ? StripForm.FocusBlue : StripForm.Back))
                g.FillRectangle(band, bar);
            using var grip = new SolidBrush(hot ? Color.White : StripForm.SoftInk);
            bool horizontal = GridTracks.MovesHorizontally(_area, d);
            int cx = bar.Left + bar.Width / 2, cy = bar.Top + bar.Height / 2;
            // At least two pixels so the grips stay visible at small scale factors.
            int sq = Math.Max(2, D(3));
            for (int k = -2; k <= 2; k++)
            {
                // Five squares spaced two square-widths apart, laid along the bar's long axis and
                // centred on it.
                int x = horizontal ? cx - sq / 2 : cx + k * sq * 2 - sq / 2;
                int y = horizontal ? cy + k * sq * 2 - sq / 2 : cy - sq / 2;
                g.FillRectangle(grip, x, y, sq, sq);
            }
        }
    }
}

/// <summary>
/// A nearly invisible window over the editor's area that receives the mouse there
/// and hands every event on to the <see cref="StripGridOverlay"/>.
/// </summary>
internal sealed class StripGridCatcher : StripPopup
{
    private readonly StripGridOverlay _overlay;

    public StripGridCatcher(StripGridOverlay overlay, Rect area) : base(focusable: false)
    {
        _overlay = overlay;
        // This title is what the window is listed under in other programs' window lists.
        Text = "LayoutKeeper™ grid editing";
        // Black rather than an alpha value: mouse coverage is decided by whether
        // something is painted, not by how visible that is. Nearly invisible,
        // but the name tags show through it.
        BackColor = Color.Black;
        // Kept above zero: a fully transparent window would let the mouse fall through to the
        // strip.
        Opacity = 0.01;
        Bounds = new Rectangle(area.Left, area.Top, area.Width, area.Height);
    }

    /// <summary>
    /// Painting the whole surface is what gives the catcher mouse coverage over all of its area.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e) => e.Graphics.Clear(Color.Black);
    protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); _overlay.MouseMoved(e); }
    protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); _overlay.MousePressed(this, e); }
    protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); _overlay.MouseReleased(this, e); }
    protected override void OnMouseDoubleClick(MouseEventArgs e) { base.OnMouseDoubleClick(e); _overlay.MouseDoubleClicked(e); }
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _overlay.MouseLeft(); }
    protected override void OnMouseCaptureChanged(EventArgs e) { base.OnMouseCaptureChanged(e); _overlay.CaptureLost(this); }
}
