using LayoutKeeper.Core;
using LayoutKeeper.Core.Strip;

namespace LayoutKeeper.App;

/// <summary>A kept grid shown bigger beside its tile: its screen, its boxes and the pictures of
/// the windows in them.</summary>
internal sealed class StripGroupPopup : StripPopup
{
    private StripGroupTile? _tile;
    private Func<nint, Bitmap?>? _stillOf;

    public StripGroupPopup() : base(focusable: false)
    {
        BackColor = StripForm.Raised;
    }

    /// <summary>Shows <paramref name="tile"/> beside it at <paramref name="preview"/>; the pictures
    /// come from <paramref name="stillOf"/>, which keeps them.</summary>
    public void ShowFor(StripGroupTile tile, Rectangle preview, StripEdge edge, Rectangle workArea, Func<nint, Bitmap?> stillOf)
    {
        _tile = tile;
        _stillOf = stillOf;
        int width = Math.Min(D(420), workArea.Width * 9 / 10);
        int height = StripMath.PreviewHeight(width - D(16), Math.Max(1, tile.Area.Width), Math.Max(1, tile.Area.Height)) + D(38);
        ShowBeside(edge, preview, workArea, new Size(width, height));
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (_tile is not { } tile) return;
        int pad = D(8), text = D(22);
        int windows = tile.Boxes.Count(b => b.Counts);
        TextRenderer.DrawText(e.Graphics, L.T("Grid · {0} windows", windows) + (tile.AllMinimized ? " · " + L.T("minimized") : ""), Font,
            new Rectangle(pad, pad, Width - 2 * pad, text), StripForm.Ink, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        DrawArea(e.Graphics, new Rectangle(pad, pad + text, Width - 2 * pad, Height - text - 2 * pad), tile.Area,
            tile.Boxes.Select(b => (b.Box, b.App, b.Window != IntPtr.Zero && !b.Minimized ? _stillOf?.Invoke(b.Window) : null)).ToList(),
            Theme.Highlight);
    }
}
