using LayoutKeeper.Core;
using LayoutKeeper.Core.Strip;

namespace LayoutKeeper.App;

/// <summary>A bigger picture of a window, shown beside its card while the mouse rests on it.</summary>
internal sealed class StripHoverPopup : StripPopup
{
    private StripItem? _item;
    /// <summary>The controller's still of the window; the controller keeps it.</summary>
    private Bitmap? _still;

    public StripHoverPopup() : base(focusable: false)
    {
        BackColor = StripForm.Raised;
    }

    /// <summary>Shows <paramref name="item"/> beside its card at <paramref name="preview"/>.</summary>
    public void ShowFor(StripItem item, Rectangle preview, StripEdge edge, Rectangle workArea, Bitmap? still, HoverSize size)
    {
        _item = item;
        _still = still;
        int pad = D(8), text = D(22);
        var frame = item.Snapshot.NormalBounds;
        int sourceWidth = still?.Width ?? Math.Max(1, frame.Width), sourceHeight = still?.Height ?? Math.Max(1, frame.Height);
        var (width, height) = StripHover.Size(size, this.DeviceDpi / 96.0, sourceWidth, sourceHeight,
            ToRect(workArea), workArea.Height / 2, pad, text);
        ShowBeside(edge, preview, workArea, new Size(width, height + text + 2 * pad));
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (_item is not { } item) return;
        var g = e.Graphics;
        int pad = D(8), text = D(22);
        TextRenderer.DrawText(g, item.Snapshot.Title is { Length: > 0 } title ? title : item.App, Font,
            new Rectangle(pad, pad, Width - 2 * pad, text), StripForm.Ink,
            TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        var picture = new Rectangle(pad, pad + text, Width - 2 * pad, Height - text - 2 * pad);
        if (_still is { } still)
            g.DrawImage(still, picture);
        else
            TextRenderer.DrawText(g, item.Minimized ? L.T("Minimized") : L.T("No picture yet"), Font, picture, StripForm.SoftInk,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
    }
}
