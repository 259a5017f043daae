using LayoutKeeper.Core;

namespace LayoutKeeper.App;

/// <summary>
/// A guided walk through a window: for each step its section is shown, and a small panel beside
/// the part the step points at says what it is, with Back, Next and Close.
/// </summary>
internal sealed class ScreenTour
{
    private readonly Form _owner;
    private readonly IReadOnlyList<TourStep> _steps;
    private readonly Action<string?> _showSection;
    private readonly Form _panel;
    private readonly Label _title;
    private readonly Label _text;
    private readonly ThemedButton _back;
    private readonly ThemedButton _next;
    private int _index;
    private bool _closed;

    /// <summary>Raised once, when the tour ends by Close, by its last step or with its window.</summary>
    public event Action? Closed;

    public ScreenTour(Form owner, IReadOnlyList<TourStep> steps, Action<string?> showSection)
    {
        _owner = owner;
        _steps = steps;
        _showSection = showSection;
        _title = new Label { AutoSize = true, MaximumSize = new Size(340, 0), Font = new Font(owner.Font, FontStyle.Bold), ForeColor = Theme.Text, Margin = new Padding(0, 0, 0, 6) };
        _text = new Label { AutoSize = true, MaximumSize = new Size(340, 0), ForeColor = Theme.Text, Margin = new Padding(0, 0, 0, 10) };
        _back = new ThemedButton(L.T("Back"));
        _next = new ThemedButton(L.T("Next"), primary: true);
        var close = new ThemedButton(L.T("Close"), secondary: true);
        _back.Click += (_, _) => Show(_index - 1);
        _next.Click += (_, _) => { if (_index + 1 < _steps.Count) Show(_index + 1); else Close(); };
        close.Click += (_, _) => Close();
        var buttons = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        buttons.Controls.AddRange(new Control[] { _back, _next, close });
        var column = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Padding = new Padding(14), BackColor = Theme.Panel };
        column.Controls.AddRange(new Control[] { _title, _text, buttons });
        _panel = new Form
        {
            FormBorderStyle = FormBorderStyle.None,
            ShowInTaskbar = false,
            StartPosition = FormStartPosition.Manual,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            BackColor = Theme.Panel,
        };
        _panel.Controls.Add(column);
        _panel.KeyPreview = true;
        _panel.KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Close(); };
        _owner.FormClosed += (_, _) => Close();
    }

    /// <summary>Shows the first step.</summary>
    public void Start() => Show(0);

    private void Show(int index)
    {
        if (_closed || index < 0 || index >= _steps.Count) return;
        _index = index;
        var step = _steps[index];
        _showSection(step.Section);
        _title.Text = step.Title;
        _text.Text = step.Text;
        _back.Enabled = index > 0;
        _next.Text = index + 1 < _steps.Count ? L.T("Next") : L.T("Done");
        if (!_panel.Visible) _panel.Show(_owner);
        // Placed once the section has been laid out, so the step's part is where it will stay.
        _owner.BeginInvoke(() => Place(step));
    }

    // Below the part when there is room, else above it; the owner's middle when it isn't there.
    private void Place(TourStep step)
    {
        if (_closed) return;
        var room = Screen.FromControl(_owner).WorkingArea;
        var size = _panel.PreferredSize;
        var target = step.Target();
        var at = target is { } part
            ? new Point(part.Left, part.Bottom + 8 + size.Height <= room.Bottom ? part.Bottom + 8 : part.Top - 8 - size.Height)
            : new Point(_owner.Left + (_owner.Width - size.Width) / 2, _owner.Top + (_owner.Height - size.Height) / 2);
        _panel.Location = new Point(Math.Max(room.Left, Math.Min(at.X, room.Right - size.Width)),
            Math.Max(room.Top, Math.Min(at.Y, room.Bottom - size.Height)));
        _panel.Activate();
    }

    private void Close()
    {
        if (_closed) return;
        _closed = true;
        _panel.Close();
        _panel.Dispose();
        Closed?.Invoke();
    }
}
