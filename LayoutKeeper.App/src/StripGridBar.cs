/*
 * Shows a floating, non-focusable bar with a caption and Save and Cancel buttons, an optional
 * softer note, and a hidden row that ShowProblem fills with a problem message and one button per
 * suggested fix. Clicks only go out through DoneClicked, CancelClicked and the fix actions, so the
 * owner decides what they mean. Once ShowAt has given it an area, every change in content calls
 * Recentre, which resizes the bar and centres it near that area's top.
 */
using LayoutKeeper.Core;

namespace LayoutKeeper.App;

/// A caption over Save and Cancel, with a line below it for a problem and buttons for suggested fixes.
internal sealed class StripGridBar : StripPopup
{
    private readonly FlowLayoutPanel _problem;
    /// <summary>
    /// The area the bar is centred in; ShowAt sets it and every Recentre reads it.
    /// </summary>
    private Rect _area;

    public StripGridBar(string text, string? note = null) : base(focusable: false)
    {
        Text = "LayoutKeeper™ grid";
        BackColor = Theme.Background;
        Padding = new(12, 8, 8, 8);

        var column = new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Dock = DockStyle.Fill,
            Margin = Padding.Empty,
        };

        var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        row.Controls.Add(new Label
        {
            Text = text,
            AutoSize = true,
            ForeColor = Theme.Text,
            Margin = new(0, 6, 12, 0),
            AccessibleName = text,
        });

        var save = new ThemedButton(L.T("Save"), secondary: false) { AccessibleName = "Save", Margin = new(4, 0, 0, 0) };
        save.Click += (_, _) => DoneClicked?.Invoke();
        row.Controls.Add(save);

        var cancel = new ThemedButton(L.T("Cancel"), secondary: false) { AccessibleName = "Cancel", Margin = new(4, 0, 0, 0) };
        cancel.Click += (_, _) => CancelClicked?.Invoke();
        row.Controls.Add(cancel);

        column.Controls.Add(row);

        Label? hint = null;
        if (note is not null)
        {
            hint = new Label { Text = note, AutoSize = true, Margin = new(0, 4, 0, 0), AccessibleName = note };
            column.Controls.Add(hint);
        }

        // Starts hidden, so it adds nothing to the bar's preferred size until ShowProblem fills
        // it; ClearProblem hides and empties it again.
        _problem = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new(0, 8, 0, 0), Visible = false };
        column.Controls.Add(_problem);

        Controls.Add(column);
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Theme.ApplyTo(this);
        // The note's colour is set after the theme pass, so it ends as SoftText whatever that pass
        // gave it.
        if (hint is not null)
        {
            hint.ForeColor = Theme.SoftText;
        }
    }

    public event Action? DoneClicked;

    public event Action? CancelClicked;

    /// Shows one problem line, followed by a button for each suggested fix.
    public void ShowProblem(string text, IReadOnlyList<(string Label, Action Pick)> suggestions)
    {
        // Layout is suspended while the old problem line is swapped out, so the panel lays out
        // once with all its new controls.
        _problem.SuspendLayout();
        _problem.Controls.Clear();
        _problem.Controls.Add(new Label
        {
            Text = text,
            AutoSize = true,
            ForeColor = Theme.Accent,
            Margin = new(0, 6, 8, 0),
            AccessibleName = text,
        });

        // With an empty suggestion list the line holds only the problem text and no Try: label.
        if (suggestions.Count > 0)
        {
            _problem.Controls.Add(new Label { Text = L.T("Try:"), AutoSize = true, ForeColor = Theme.Text, Margin = new(0, 6, 4, 0) });
        }

        foreach (var (label, pick) in suggestions)
        {
            var fix = new ThemedButton(label, secondary: false) { AccessibleName = label, Margin = new(4, 0, 0, 0) };
            // Each loop pass has its own pick, so every button runs its own fix.
            fix.Click += (_, _) => pick();
            _problem.Controls.Add(fix);
        }

        Theme.ApplyTo(_problem);
        _problem.Visible = true;
        _problem.ResumeLayout();
        Recentre();
    }

    public void ClearProblem()
    {
        // Hiding an already hidden line would change nothing, so the recentre is skipped.
        if (!_problem.Visible)
        {
            return;
        }

        _problem.Visible = false;
        _problem.Controls.Clear();
        Recentre();
    }

    public void ShowAt(Rect area)
    {
        // The area is stored before Recentre, which reads it to place the bar.
        _area = area;
        CreateControl();
        Recentre();
        Show();
        WindowChrome.RoundCorners(Handle, small: false);
    }

    // The width changes when the problem line and its buttons come and go, so the bar is centred again.
    private void Recentre()
    {
        // With no positive width there is nothing to centre in, so the bounds are left as they
        // are.
        if (_area.Width <= 0)
        {
            return;
        }

        var size = PreferredSize;
        // For example, an area at Left 0 with Width 1920 and a preferred width of 400 gives x =
        // (1920 - 400) / 2 = 760, offset by D(12) from the area's top.
        Bounds = new(_area.Left + (_area.Width - size.Width) / 2, _area.Top + D(12), size.Width, size.Height);
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using var pen = new Pen(Theme.Line);
        // Width - 1 and Height - 1 keep the one-pixel frame inside the bar, since DrawRectangle
        // covers one pixel more than its width and height.
        e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
    }
}
