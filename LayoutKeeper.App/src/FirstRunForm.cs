using LayoutKeeper.Core;

namespace LayoutKeeper.App;

/// <summary>
/// The first start: save the windows as they are, move some, and see them put back. Or take the tour
/// of Settings instead.
/// </summary>
internal sealed class FirstRunForm : SmallDialog
{
    /// <summary>Chosen on the way out: Settings starts its screen tour once this has gone.</summary>
    public bool WantsScreenTour { get; private set; }

    /// <param name="restore">Puts a layout back, without making it the default.</param>
    /// <param name="restoring">Whether a restore is running right now.</param>
    public FirstRunForm(LayoutService service, Func<Layout, Task> restore, Func<bool> restoring)
        : base(L.T("Welcome to LayoutKeeper"))
    {
        TopMost = false;
        ShowInTaskbar = true;
        AddText(L.T("LayoutKeeper saves where your windows are, on every monitor, and puts them back."));
        AddText(L.T("Try it: save your windows now, move a few of them, then click Put them back."), soft: true);
        var status = AddText("");

        Layout? demo = null;
        var tour = AddButton(L.T("Show me around"));
        var back = AddButton(L.T("Put them back"));
        var save = AddButton(L.T("Save my windows"), primary: true);
        back.Enabled = false;

        save.Click += async (_, _) =>
        {
            try
            {
                demo = service.SaveCurrent(service.UniqueName(L.T("My layout")));
                AppLog.Info($"First run: saved \"{demo.Name}\", {demo.Windows.Count} window(s)");
                status.Text = L.T("Saved {0} windows as \"{1}\". Now move some of them.", demo.Windows.Count, demo.Name);
                back.Enabled = true;
                await LayoutPicture.TakeAsync(service, demo);
            }
            catch (IOException ex)
            {
                status.Text = L.T("Couldn't save the layout: {0}", ex.Message);
            }
        };
        back.Click += async (_, _) =>
        {
            // A click while the last one still runs would only wait in line.
            if (demo is null || restoring())
            {
                return;
            }
            back.Enabled = false;
            await restore(demo);
            if (!IsDisposed)
            {
                back.Enabled = true;
                status.Text = L.T("That's it. Your layouts are in the tray icon's menu.");
            }
        };
        tour.Click += (_, _) =>
        {
            WantsScreenTour = true;
            Close();
        };
        var close = AddButton(L.T("Close"));
        // Shown without a dialog loop, so the button closes it itself.
        close.Click += (_, _) => Close();
        CancelButton = close;
        Finish();
    }
}
