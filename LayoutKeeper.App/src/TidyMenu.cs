/*
 * Builds a dropdown that lists the ways to rearrange the windows on one screen, with one painted
 * row per option. TidyMenu stacks a count message, an optional section heading and a TidyRow for
 * each option in a top-down panel, and hosts that panel as its single item. It raises Hovered with
 * an option while the pointer is over its row and with null when the pointer leaves. It raises
 * Chosen only after a possible option is clicked. TidyRow draws the option's cells as a scaled
 * diagram beside its name and note, coloured by whether the option is possible and whether it is
 * adjusted.
 */
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using LayoutKeeper.Core;

namespace LayoutKeeper.App;

// The planned rearrangement menu. Each entry carries its preview and reports it
// while hovered; the rows mirror the chosen arrangement one box per window.
internal sealed class TidyMenu : ToolStripDropDown
{
    public event Action<TidyOption?>? Hovered;
    public event Action<TidyOption>? Chosen;

    /// <summary>
    /// sectionTitle is inserted just before the option at index sectionAt. The default -1 matches
    /// no index, so no heading appears unless a valid index and a title are both given.
    /// </summary>
    public TidyMenu(Font font, IReadOnlyList<TidyOption> options, int windows, Func<string, string> shapeName, int sectionAt = -1, string? sectionTitle = null)
    {
        Font = font;
        Padding = new Padding(4);
        DropShadowEnabled = true;
        BackColor = Theme.Background;
        AccessibleName = "Tidy";

        var layout = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            AutoSize = true,
            WrapContents = false,
            BackColor = Theme.Background,
            Margin = Padding.Empty,
            Padding = new Padding(2)
        };

        // With 0 windows the empty-screen text is shown, with 7 or more the user is asked to move
        // or minimize some, and with 1 to 6 the arrange prompt is shown. The options below are
        // listed in every case.
        layout.Controls.Add(new Label
        {
            Text = windows == 0
                ? L.T("No windows shown on this screen.")
                : windows > 6
                ? L.T("{0} windows shown. Move or minimize some first.", windows)
                : L.T("Arrange the {0} windows on this screen once:", windows),
            AutoSize = true,
            ForeColor = Theme.SoftText,
            Margin = new Padding(6, 4, 6, 6)
        });
        for (var i = 0; i < options.Count; i++)
        {
            var option = options[i];
            // The heading takes a top margin of 4 when it comes first, sitting right under the
            // count label, and 10 when it separates it from earlier rows.
            if (i == sectionAt && sectionTitle is not null)
                layout.Controls.Add(new Label
                {
                    AutoSize = true,
                    ForeColor = Theme.SoftText,
                    Margin = new Padding(6, i == 0 ? 4 : 10, 6, 6),
                    Text = sectionTitle
                });
            var row = new TidyRow(option, shapeName(option.Shape.Name)) { Font = font };
            row.MouseEnter += (_, _) => Hovered?.Invoke(option);
            row.MouseLeave += (_, _) => Hovered?.Invoke(null);
            row.Click += (_, _) =>
            {
                // A click on an impossible option is ignored, so the menu stays open and Chosen
                // never fires for it. Hovered still reports it.
                if (!option.Possible)
                    return;
                // Close first, before reporting the choice.
                Close(ToolStripDropDownCloseReason.ItemClicked);
                Chosen?.Invoke(option);
            };
            layout.Controls.Add(row);
        }

        // The panel is fixed at its preferred size before it is hosted, so the host starts from a
        // size that fits every label and row.
        layout.Size = layout.PreferredSize;
        var host = new ToolStripControlHost(layout)
        {
            AutoSize = true,
            Margin = Padding.Empty,
            Padding = Padding.Empty,
            BackColor = Theme.Background
        };
        Items.Add(host);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using var pen = new Pen(Theme.Line);
        // Width - 1 and Height - 1 keep the one-pixel border inside the right and bottom edges.
        e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
    }
}

// One choice in that menu: a small diagram of the windows being placed, then the
// name of the layout.
internal sealed class TidyRow : Control
{
    private readonly TidyOption _option;
    private readonly string _name;
    /// <summary>
    /// This is set by mouse enter and leave, but the highlight is painted only for possible
    /// options.
    /// </summary>
    private bool _hover;

    public TidyRow(TidyOption option, string name)
    {
        _option = option;
        _name = name;
        Text = name;
        // A dropdown row is a menu item, and its description spells out what the
        // painted diagram and colours only imply.
        AccessibleName = name;
        AccessibleDescription = option.Note;
        AccessibleRole = AccessibleRole.MenuItem;
        Margin = new Padding(0, 0, 0, 2);
        Cursor = option.Possible ? Cursors.Hand : Cursors.No;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint |
                 ControlStyles.OptimizedDoubleBuffer, true);
        // The size is computed again once the font is set — see OnFontChanged.
        Size = new Size(this.LogicalToDeviceUnits(380), this.LogicalToDeviceUnits(66));
    }

    protected override void OnFontChanged(EventArgs e)
    {
        base.OnFontChanged(e);
        // The height is the larger of 66 logical units and three text lines plus 20 units. At 96
        // DPI, a font height of 20 gives max(66, 80) = 80.
        Size = new Size(this.LogicalToDeviceUnits(380), Math.Max(this.LogicalToDeviceUnits(66), Font.Height * 3 + this.LogicalToDeviceUnits(20)));
    }

    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(_hover && _option.Possible ? Theme.PanelHover : Theme.Background);

        var usable = _option.Possible;
        var inset = this.LogicalToDeviceUnits(8);
        var diagram = new RectangleF(inset, inset, this.LogicalToDeviceUnits(64), Height - inset * 2);

        var cells = _option.Cells;
        if (cells.Count > 0)
        {
            var left = cells.Min(c => c.Left);
            var top = cells.Min(c => c.Top);
            var width = cells.Max(c => c.Right) - left;
            var height = cells.Max(c => c.Bottom) - top;
            // The cells' bounding box is scaled uniformly to fit the diagram and then centred. For
            // a 1920×1080 span in a 64×50 area, scale = min(0.0333, 0.0463) = 0.0333, so the
            // height becomes 36 and oy is offset by 7. Max(1, …) avoids dividing by zero.
            var scale = Math.Min(diagram.Width / Math.Max(1, width), diagram.Height / Math.Max(1, height));
            var ox = diagram.Left + (diagram.Width - width * scale) / 2;
            var oy = diagram.Top + (diagram.Height - height * scale) / 2;

            using var fill = new SolidBrush(usable ? (_option.Adjusted ? Color.FromArgb(255, 236, 199) : Color.FromArgb(211, 236, 217)) : Theme.Panel);
            using var edge = new Pen(usable ? Theme.Text : Theme.Line);
            foreach (var c in cells)
            {
                // Each box shrinks by 1 px on every side, so neighbouring cells show a visible
                // gap.
                var box = new RectangleF(
                    (float)(ox + (c.Left - left) * scale) + 1,
                    (float)(oy + (c.Top - top) * scale) + 1,
                    (float)(c.Width * scale) - 2,
                    (float)(c.Height * scale) - 2);
                g.FillRectangle(fill, box);
                g.DrawRectangle(edge, box.X, box.Y, box.Width, box.Height);
            }
        }

        var textLeft = (int)diagram.Right + this.LogicalToDeviceUnits(10);
        using var headline = new Font(Font, FontStyle.Bold);
        TextRenderer.DrawText(g, _name, headline,
            new Rectangle(textLeft, inset - 2, Width - textLeft - inset, headline.Height + this.LogicalToDeviceUnits(4)),
            usable ? Theme.Text : Theme.SoftText,
            TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        // The note starts below the bold headline and may wrap. Its colour is the accent when
        // adjusted, green when usable as planned, and soft text when impossible.
        TextRenderer.DrawText(g, _option.Note, Font,
            new Rectangle(textLeft, inset + headline.Height + this.LogicalToDeviceUnits(2), Width - textLeft - inset, Height - inset - headline.Height),
            usable ? (_option.Adjusted ? Theme.Accent : Color.FromArgb(43, 138, 62)) : Theme.SoftText,
            TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.WordBreak);
    }
}
