namespace LayoutKeeper.App;

/// <summary>A panel-coloured box on a settings page, with its Text as a heading when there is
/// one. A one-column table, so it grows around what is put in it, docked or not.</summary>
internal class Card : TableLayoutPanel
{
    private readonly Font _heading = AppFonts.Heading(10F);

    public Card(string title)
    {
        ColumnCount = 1;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        BackColor = Theme.Panel;
        ForeColor = Theme.Text;
        Margin = new Padding(0, 0, 0, 12);
        SetStyle(ControlStyles.ResizeRedraw, true);
        Text = title;
        Heading();
    }

    /// <summary>A card holding <paramref name="rows"/> one under the other.</summary>
    public static Card Rows(string title, params Control[] rows)
    {
        var card = new Card(title);
        var column = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            Dock = DockStyle.Fill,
            Margin = Padding.Empty
        };
        column.Controls.AddRange(rows);
        card.Controls.Add(column);
        return card;
    }

    protected override void OnTextChanged(EventArgs e)
    {
        base.OnTextChanged(e);
        Heading();
    }

    /// <summary>Room at the top for the heading only when there is one.</summary>
    private void Heading()
    {
        Padding = new Padding(12, string.IsNullOrEmpty(Text) ? 8 : 14 + _heading.Height, 12, 8);
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (!string.IsNullOrEmpty(Text))
            TextRenderer.DrawText(e.Graphics, Text, _heading, new Point(14, 10), Theme.Text, TextFormatFlags.NoPrefix);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _heading.Dispose();
        base.Dispose(disposing);
    }
}
