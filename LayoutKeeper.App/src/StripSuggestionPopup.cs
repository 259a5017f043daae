using LayoutKeeper.Core;
using LayoutKeeper.Core.Strip;

namespace LayoutKeeper.App;

/// <summary>A suggested grid shown bigger beside its card: its name and which window would go in
/// which box.</summary>
internal sealed class StripSuggestionPopup : StripPopup
{
    private GridShape _shape;
    private IReadOnlyList<string> _apps = [];
    private Rect _area;
    private bool _active;

    public StripSuggestionPopup() : base(focusable: false)
    {
        BackColor = StripForm.Raised;
    }

    /// <summary>Shows <paramref name="shape"/> over <paramref name="area"/> beside its card at
    /// <paramref name="suggestion"/>; <paramref name="active"/> when the screen's grid has it now.</summary>
    public void ShowFor(Rectangle suggestion, StripEdge edge, Rectangle workArea, GridShape shape,
        IReadOnlyList<string> apps, Rect area, bool active)
    {
        (_shape, _apps, _area, _active) = (shape, apps, area, active);
        int width = Math.Min(D(360), workArea.Width * 9 / 10);
        int height = StripMath.PreviewHeight(width - D(16), Math.Max(1, area.Width), Math.Max(1, area.Height)) + D(38);
        ShowBeside(edge, suggestion, workArea, new Size(width, height));
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        int pad = D(8), text = D(22);
        string title = L.T(StripGrid.Name(_shape)) + " · " + (_active ? L.T("this screen's grid: click to edit") : L.T("click to use"));
        TextRenderer.DrawText(e.Graphics, title, Font, new Rectangle(pad, pad, Width - 2 * pad, text), StripForm.Ink,
            TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        var boxes = StripGrid.Boxes(_shape, _area);
        DrawArea(e.Graphics, new Rectangle(pad, pad + text, Width - 2 * pad, Height - text - 2 * pad), _area,
            boxes.Select((b, i) => (b, i < _apps.Count ? _apps[i] : L.T("{0} · empty", i + 1), (Bitmap?)null)).ToList(),
            _active ? StripForm.FocusBlue : StripForm.SoftInk);
    }
}
