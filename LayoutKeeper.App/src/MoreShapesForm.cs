using LayoutKeeper.Core;

namespace LayoutKeeper.App;

/// <summary>
/// Every shape that fits a screen, by category, to pick from, and "Make my own" for the shape
/// builder. <see cref="Chosen"/> or <see cref="MakeMyOwn"/> holds the answer.
/// </summary>
internal sealed class MoreShapesForm : SmallDialog
{
    private readonly ListBox _list = new() { Width = 360, Height = 320, IntegralHeight = false, AccessibleName = "Shapes", BorderStyle = BorderStyle.FixedSingle };
    private readonly List<Shape> _shapes;

    /// <summary>The shape picked, or null.</summary>
    public ScreenGrid? Chosen => _list.SelectedIndex >= 0 ? _shapes[_list.SelectedIndex].Grid : null;

    /// <summary>Make my own was clicked: the builder opens instead.</summary>
    public bool MakeMyOwn { get; private set; }

    public MoreShapesForm(ScreenWizardForm wizard, WizardPlan plan, WizardScreen screen, IReadOnlyList<ScreenGrid> mine)
        : base(L.T("Grids for {0}", wizard.ScreenName(screen)))
    {
        // Shapes made for ultrawide or portrait screens are offered only on those.
        var kind = ScreenWizard.ShapeOf(screen.Monitor);
        _shapes = ShapeCatalog.Everything(mine)
            .Where(s => s.Category switch
            {
                ShapeCatalog.Ultrawide => kind == ScreenShape.Ultrawide,
                ShapeCatalog.Portrait => kind == ScreenShape.Portrait,
                _ => true,
            })
            .ToList();
        foreach (var s in _shapes)
            _list.Items.Add($"{L.T(s.Category)} · {(s.Category == ShapeCatalog.Mine ? s.Name : ScreenWizard.DisplayName(s.Name))} ({s.Grid.Zones.Count})");
        // The screen's own shape is picked to start with, when it is one of them.
        if (screen.Grid is { } grid)
            _list.SelectedIndex = _shapes.FindIndex(s => ScreenWizardForm.SameShape(s.Grid, grid));

        var cancel = AddButton(L.T("Cancel"), DialogResult.Cancel);
        var ok = AddButton(L.T("Use"), DialogResult.OK, primary: true);
        ok.Enabled = _list.SelectedIndex >= 0;
        var own = AddButton(L.T("Make my own..."), DialogResult.OK);
        own.Enabled = !screen.Locked;
        own.Click += (_, _) => MakeMyOwn = true;
        _list.SelectedIndexChanged += (_, _) => ok.Enabled = _list.SelectedIndex >= 0;
        _list.DoubleClick += (_, _) =>
        {
            if (_list.SelectedIndex < 0)
                return;
            DialogResult = DialogResult.OK;
        };
        AcceptButton = ok;
        CancelButton = cancel;
        Body.Controls.Add(new Label { Text = L.T("Every grid that fits this screen ({0} window(s) on it):", plan.On(screen.Monitor.DeviceName).Count()), AutoSize = true, Margin = new Padding(0, 0, 0, 6) });
        Body.Controls.Add(_list);
        Finish();
    }
}
