using LayoutKeeper.Core;

namespace LayoutKeeper.App;

/// <summary>A see-through card of a window that follows the mouse while its picture is dragged.</summary>
internal sealed class StripGhost : StripPopup
{
    private readonly StripItem _item;

    public StripGhost(StripItem item) : base(focusable: false)
    {
        _item = item;
        Text = item.App;
        Opacity = 0.75;
        BackColor = StripForm.Raised;
        // As wide as a small card, in the window's own shape.
        var frame = item.Snapshot.NormalBounds;
        int width = D(160);
        Size = new Size(width, Math.Max(D(40), Math.Min(D(160), frame.Width > 0 ? width * frame.Height / frame.Width : D(100))));
    }

    /// <summary>Centred on the mouse at <paramref name="at"/>.</summary>
    public void Follow(Point at)
    {
        Location = new Point(at.X - Width / 2, at.Y - Height / 2);
        if (!Visible) Show();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using var pen = new Pen(StripForm.FocusBlue, D(2));
        e.Graphics.DrawRectangle(pen, D(1), D(1), Width - D(2), Height - D(2));
        TextRenderer.DrawText(e.Graphics, _item.App, Font, ClientRectangle, StripForm.Ink,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
    }
}
