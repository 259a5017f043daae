using LayoutKeeper.Core;
using LayoutKeeper.Core.Strip;

namespace LayoutKeeper.App;

/// <summary>
/// The grids a screen can be cut into, each drawn over the screen's shape, beside the strip: click
/// one to edit that grid. Below them, more or fewer grids, the screen's own grid to edit and, while
/// a grid is open, a way to put it away. It closes as soon as it loses the focus.
/// </summary>
internal sealed class StripGridPicker : StripPopup
{
    private readonly string _title;
    private readonly Rect _area;
    private readonly bool _current;
    private readonly bool _acting;
    private bool _seeMore;
    private readonly List<(Rectangle Rect, Action Act, string? Label, GridShape? Shape)> _spots = [];
    private int _hot = -1;
    private Rectangle _near;
    private Rectangle _strip;
    private StripEdge _edge;
    private Rectangle _workArea;
    private bool _closing;

    /// <param name="title">Which screen this is.</param>
    /// <param name="area">The part of the screen the grid will fill.</param>
    /// <param name="current">A grid is open now, so it can be put away.</param>
    /// <param name="seeMore">The further shapes are shown too.</param>
    /// <param name="acting">The screen has a grid of its own to edit.</param>
    public StripGridPicker(string title, Rect area, bool current, bool seeMore, bool acting) : base(focusable: true)
    {
        _title = title;
        _area = area;
        _current = current;
        _seeMore = seeMore;
        _acting = acting;
        Text = L.T("Pick a grid");
        BackColor = StripForm.Raised;
        Font = new Font(AppFonts.Body?.FontFamily ?? DefaultFont.FontFamily, D(12), GraphicsUnit.Pixel);
    }

    /// <summary>A shape was chosen.</summary>
    public event Action<GridShape>? Picked;

    /// <summary>The screen's own grid is to be edited.</summary>
    public event Action? EditClicked;

    /// <summary>The further shapes were asked for (true) or put away (false).</summary>
    public event Action<bool>? MoreToggled;

    /// <summary>The open grid is to be put away.</summary>
    public event Action? HideClicked;

    /// <summary>Shows the picker beside <paramref name="near"/> on the strip at
    /// <paramref name="stripBounds"/>, inside <paramref name="workArea"/>, and gives it the focus.</summary>
    public void ShowBeside(Rectangle near, Rectangle stripBounds, StripEdge edge, Rectangle workArea)
    {
        (_near, _strip, _edge, _workArea) = (near, stripBounds, edge, workArea);
        Relayout();
        Show();
        Activate();
    }

    /// <summary>Lays out the shapes in rows of four, then the links, and sizes the picker to them.</summary>
    private void Relayout()
    {
        _spots.Clear();
        int pad = D(10), gap = D(8), text = D(22);
        int tileWidth = D(88);
        int tileHeight = StripMath.PreviewHeight(tileWidth, Math.Max(1, _area.Width), Math.Max(1, _area.Height));
        var shapes = _seeMore ? StripGrid.AllShapes : StripGrid.Shapes;
        int columns = 4;
        int top = pad + text;
        for (int i = 0; i < shapes.Count; i++)
        {
            var shape = shapes[i];
            var r = new Rectangle(pad + i % columns * (tileWidth + gap), top + i / columns * (tileHeight + text + gap), tileWidth, tileHeight + text);
            _spots.Add((r, () => { Picked?.Invoke(shape); Close(); }, L.T(StripGrid.Name(shape)), shape));
        }
        int width = 2 * pad + columns * tileWidth + (columns - 1) * gap;
        int y = top + (shapes.Count + columns - 1) / columns * (tileHeight + text + gap);
        void Link(string label, Action act)
        {
            _spots.Add((new Rectangle(pad, y, width - 2 * pad, text), act, label, null));
            y += text;
        }
        Link(_seeMore ? L.T("Fewer grids") : L.T("More grids..."), () =>
        {
            _seeMore = !_seeMore;
            MoreToggled?.Invoke(_seeMore);
            Relayout();
        });
        if (_acting) Link(L.T("Edit this screen's grid"), () => { EditClicked?.Invoke(); Close(); });
        if (_current) Link(L.T("Put the grid away"), () => { HideClicked?.Invoke(); Close(); });
        var size = new Size(width, y + pad);
        var at = StripLayout.Beside(_edge, ToRect(_strip), ToRect(_near), size.Width, size.Height, ToRect(_workArea));
        Bounds = new Rectangle(at.Left, at.Top, at.Width, at.Height);
        Invalidate();
    }

    protected override void OnDeactivate(EventArgs e)
    {
        base.OnDeactivate(e);
        // A click anywhere else closes it, like a menu.
        if (!_closing) Close();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        _closing = true;
        base.OnFormClosing(e);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.KeyCode == Keys.Escape) Close();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        int hot = _spots.FindIndex(s => s.Rect.Contains(e.Location));
        if (hot == _hot) return;
        _hot = hot;
        Cursor = hot >= 0 ? Cursors.Hand : Cursors.Default;
        Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (e.Button == MouseButtons.Left && _spots.FindIndex(s => s.Rect.Contains(e.Location)) is var i and >= 0)
            _spots[i].Act();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        int pad = D(10), text = D(22);
        TextRenderer.DrawText(g, _title, Font, new Rectangle(pad, pad, Width - 2 * pad, text), StripForm.SoftInk,
            TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        for (int i = 0; i < _spots.Count; i++)
        {
            var (rect, _, label, shape) = _spots[i];
            bool hot = i == _hot;
            if (shape is { } s)
            {
                var picture = new Rectangle(rect.Left, rect.Top, rect.Width, rect.Height - text);
                Theme.Fill(g, picture, D(4), hot ? StripForm.Hover : StripForm.Back);
                DrawArea(g, picture, _area, StripGrid.Boxes(s, _area).Select((b, n) => (b, (n + 1).ToString(), (Bitmap?)null)).ToList(),
                    hot ? StripForm.FocusBlue : StripForm.SoftInk);
                TextRenderer.DrawText(g, label, Font, new Rectangle(rect.Left, rect.Bottom - text, rect.Width, text), StripForm.Ink,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            }
            else
            {
                TextRenderer.DrawText(g, label, Font, rect, hot ? StripForm.FocusBlue : StripForm.Ink,
                    TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
            }
        }
    }
}
