/*
 * Puts a borderless, topmost 220×220 panel with a large number at the centre of each connected
 * screen, numbered 1, 2, ... in LayoutPreview.ReadingOrder order. One WinForms timer closes them
 * all together three seconds later.
 */
using LayoutKeeper.Core;

namespace LayoutKeeper.App;

/// <summary>Shows each screen's number big in its middle for a few seconds, numbered in reading
/// order as everywhere else in LayoutKeeper.</summary>
internal static class IdentifyScreens
{
    public static void Show()
    {
        var monitors = LayoutPreview.ReadingOrder(DisplayEnumerator.GetMonitors());
        var shown = new List<Form>();
        for (int i = 0; i < monitors.Count; i++)
        {
            var bounds = monitors[i].Bounds;
            var number = new Form
            {
                FormBorderStyle = FormBorderStyle.None,
                ShowInTaskbar = false,
                TopMost = true,
                StartPosition = FormStartPosition.Manual,
                BackColor = Theme.Panel,
                Size = new Size(220, 220),
            };
            // Centres the panel on its screen: for a 1920×1080 screen at (1920, 0), Left is 1920 +
            // (1920 − 220) / 2 = 2770 and Top is 0 + (1080 − 220) / 2 = 430.
            number.Location = new Point(bounds.Left + (bounds.Width - number.Width) / 2, bounds.Top + (bounds.Height - number.Height) / 2);
            number.Controls.Add(new Label
            {
                Text = (i + 1).ToString(),
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Theme.Highlight,
                Font = new Font(SystemFonts.MessageBoxFont.FontFamily, 96, FontStyle.Bold),
            });
            number.Show();
            shown.Add(number);
        }
        var timer = new System.Windows.Forms.Timer { Interval = 3000 };
        // The first tick disposes the timer, so it fires only once, and then closes every panel
        // that was shown.
        timer.Tick += (_, _) =>
        {
            timer.Dispose();
            foreach (var form in shown) form.Close();
        };
        timer.Start();
    }
}
