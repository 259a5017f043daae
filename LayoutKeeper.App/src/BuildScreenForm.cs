using LayoutKeeper.Core;

namespace LayoutKeeper.App;

/// <summary>
/// The shape builder for one screen: a grid of one's own, its columns and rows, drawn over the
/// screen with the windows now in its spots, and a name to keep it under. <see cref="Grid"/> holds
/// the shape built.
/// </summary>
internal sealed class BuildScreenForm : SmallDialog
{
    /// <summary>A window in the screen's spots: its name, where it sits as fractions of the screen,
    /// the least it needs, and its handle.</summary>
    internal sealed record Occupant(string Name, double X, double Y, (int Width, int Height)? Minimum, nint Handle);

    private readonly MonitorSnapshot _monitor;
    private readonly ScreenGrid? _start;
    private readonly IReadOnlyList<Occupant> _occupants;
    private readonly NumericUpDown _cols = new() { Minimum = 1, Maximum = 6, Width = 60, AccessibleName = "Columns" };
    private readonly NumericUpDown _rows = new() { Minimum = 1, Maximum = 6, Width = 60, AccessibleName = "Rows" };
    private readonly TextBox _name = new() { Width = 240, AccessibleName = "Name", BorderStyle = BorderStyle.FixedSingle };
    private readonly Panel _preview = new() { Width = 420, Height = 260, Margin = new Padding(0, 8, 0, 8), AccessibleName = "Shape" };

    /// <summary>The shape as built, under its name.</summary>
    public ScreenGrid Grid => (_start is { } start && start.Cols == (int)_cols.Value && start.Rows == (int)_rows.Value
        ? start
        : GridBuilder.Blank((int)_cols.Value, (int)_rows.Value)) with { Name = _name.Text.Trim() };

    public BuildScreenForm(MonitorSnapshot monitor, string screenName, ScreenGrid? start, string? name,
        IReadOnlyList<Occupant> occupants, IReadOnlyList<string?> taken, Action<nint> close)
        : base(L.T("Make a grid for {0}", screenName))
    {
        _monitor = monitor;
        _start = start;
        _occupants = occupants;
        _cols.Value = Math.Min(_cols.Maximum, start?.Cols ?? 2);
        _rows.Value = Math.Min(_rows.Maximum, start?.Rows ?? 1);
        _name.Text = name ?? L.T("My grid {0}", taken.Count + 1);
        var cancel = AddButton(L.T("Cancel"), DialogResult.Cancel);
        var ok = AddButton(L.T("Save"), DialogResult.OK, primary: true);
        var problem = new Label { AutoSize = true, ForeColor = Theme.Accent };
        void Check()
        {
            // A name already kept for another grid, or none, can't be saved.
            var text = _name.Text.Trim();
            problem.Text = text.Length == 0 ? L.T("Give the grid a name.")
                : taken.Any(t => string.Equals(t, text, StringComparison.OrdinalIgnoreCase)) ? L.T("Another grid is called {0}.", text)
                : !GridBuilder.CanSave(Grid) ? L.T("This grid can't be saved: it has too many spots or lines.")
                : "";
            ok.Enabled = problem.Text.Length == 0;
            _preview.Invalidate();
        }
        _cols.ValueChanged += (_, _) => Check();
        _rows.ValueChanged += (_, _) => Check();
        _name.TextChanged += (_, _) => Check();
        _preview.Paint += (_, e) => PaintPreview(e.Graphics);
        AcceptButton = ok;
        CancelButton = cancel;

        var sizes = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        sizes.Controls.AddRange([new Label { Text = L.T("Columns:"), AutoSize = true, Margin = new Padding(0, 6, 4, 0) }, _cols,
            new Label { Text = L.T("Rows:"), AutoSize = true, Margin = new Padding(12, 6, 4, 0) }, _rows]);
        // The windows in the screen's spots can be closed from here, to make room.
        var windows = new FlowLayoutPanel { AutoSize = true, WrapContents = true, MaximumSize = new Size(440, 0), Margin = Padding.Empty };
        foreach (var o in occupants.Where(o => o.Handle != 0))
        {
            var button = new ThemedButton(L.T("Close {0}", o.Name)) { AutoSize = true, Margin = new Padding(0, 0, 6, 4) };
            button.Click += (_, _) =>
            {
                close(o.Handle);
                button.Enabled = false;
            };
            windows.Controls.Add(button);
        }
        Body.Controls.Add(sizes);
        Body.Controls.Add(_preview);
        Body.Controls.Add(windows);
        Body.Controls.Add(new Label { Text = L.T("Name:"), AutoSize = true, Margin = new Padding(0, 8, 0, 2) });
        Body.Controls.Add(_name);
        Body.Controls.Add(problem);
        Finish();
        Check();
    }

    /// <summary>The grid over the screen's shape, with a dot and a name for each window in a spot.</summary>
    private void PaintPreview(Graphics g)
    {
        g.Clear(Theme.Background);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        var wa = _monitor.WorkArea;
        var area = new Rect(0, 0, Math.Max(1, wa.Width), Math.Max(1, wa.Height));
        var scale = Math.Min((_preview.Width - 8f) / area.Width, (_preview.Height - 8f) / area.Height);
        var ox = (_preview.Width - area.Width * scale) / 2;
        var oy = (_preview.Height - area.Height * scale) / 2;
        var grid = Grid;
        foreach (var z in grid.Zones)
        {
            var r = ScreenWizard.ZoneRect(area, grid, z);
            Theme.Fill(g, new RectangleF(ox + r.Left * scale + 2, oy + r.Top * scale + 2, r.Width * scale - 4, r.Height * scale - 4), 4, Theme.Panel);
        }
        using var dot = new SolidBrush(Theme.Highlight);
        foreach (var o in _occupants)
        {
            var x = ox + (float)o.X * area.Width * scale;
            var y = oy + (float)o.Y * area.Height * scale;
            g.FillEllipse(dot, x - 4, y - 4, 8, 8);
            TextRenderer.DrawText(g, o.Name, Font, new Point((int)x + 6, (int)y - Font.Height / 2), Theme.Text, TextFormatFlags.NoPrefix);
        }
    }
}
