using LayoutKeeper.Core;
using LayoutKeeper.Core.Strip;
using System.Drawing.Drawing2D;

namespace LayoutKeeper.App;

/// <summary>
/// The snap-zone guide: the screen's four edges plus the middle, lit up
/// wherever the window is being dragged. Click-through.
/// </summary>
internal sealed class StripZonesOverlay : StripCanvas
{
    /// <summary>
    /// One entry per snap zone in screen coordinates, built once; the screen is not expected to
    /// change under this overlay.
    /// </summary>
    private readonly IReadOnlyList<(StripEdge Edge, Rect Area)> _zones;
    private readonly bool taskbarBelow;
    private StripEdge _lit = StripEdge.Floating;

    public StripZonesOverlay(Rect screen, bool taskbarBelow)
        : base(screen, transparent: true)
    {
        this.taskbarBelow = taskbarBelow;
        // Same 16% the drag hit-test uses — what you see lit is what you get.
        _zones = StripMath.SnapZones(screen, StripMath.SnapZone);
    }

    public void Highlight(StripEdge edge)
    {
        // Called on every drag move, so an unchanged edge costs no repaint.
        if (_lit == edge) return;
        _lit = edge;
        Invalidate();
    }

    protected override void Draw(Graphics g)
    {
        using var pixel = PixelFont(13, FontStyle.Bold);
        foreach (var (edge, area) in _zones)
        {
            var box = Local(area);
            bool active = edge == _lit;
            using var pen = new Pen(active ? StripForm.FocusBlue : StripForm.Ink, D(active ? 4 : 2))
            {
                DashStyle = active ? DashStyle.Solid : DashStyle.Dash
            };
            // Inset by four scaled pixels so adjacent zones' outlines don't overlap at a shared
            // edge.
            g.DrawRectangle(pen, Rectangle.Inflate(box, -D(4), -D(4)));

            // Anything not Bottom, Top or Left is labelled Right; Grid has no zone entry here, so
            // it never reaches this switch.
            string label = edge switch
            {
                StripEdge.Bottom => taskbarBelow ? L.T("Above the taskbar") : L.T("Bottom"),
                StripEdge.Top => L.T("Top"),
                StripEdge.Left => L.T("Left"),
                _ => L.T("Right"),
            };
            // The label sits at the zone's centre, coloured to match its outline.
            Badge(g, label, new Point(box.Left + box.Width / 2, box.Top + box.Height / 2), pixel,
                active ? StripForm.FocusBlue : StripForm.Ink);
        }

        // What letting go here will do — said in the middle of the screen, where the eye
        // already is, rather than at some edge the thumb must come back for later.
        if (_lit == StripEdge.Floating)
            Badge(g, L.T("Floating: let go here"), new Point(Width / 2, Height / 2), pixel, StripForm.Ink);
    }
}
