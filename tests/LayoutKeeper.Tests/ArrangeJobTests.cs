using LayoutKeeper.Core;
using LayoutKeeper.Core.Strip;

namespace LayoutKeeper.Tests;

/// <summary>
/// Arranging a screen over the Windows stand-in: the Screen Wizard's grids, the Simple map's Tidy and the
/// strips' grid boxes. Part of the desktop jobs, which share its desktop file.
/// </summary>
public partial class DesktopJobTests
{
    private const string TwoNotes =
        "window 0x10100 5200124 normal v 0 0x100 700 100 1200 600 notes | Notes | Notes - todo.txt\n" +
        "window 0x10120 5200124 normal v 0 0x100 50 300 550 700 notes | Notes | Notes - ideas.txt\n";

    [Fact]
    public void AGridChosenInTheScreenWizardPutsTheWindowsOnItsZonesAndTheOneLeftOverWaits()
    {
        var desktop = Desktop(TwoNotes +
            "window 0x10140 5200388 normal v 0 0x100 300 200 900 650 paint | Paint | Paint - sketch.png\n" +
            "window 0x10160 5200388 normal v 0 0x100 1400 100 2100 700 paint | Paint | Paint - logo.png\n");
        var service = Service(desktop);
        // Settings' OpenScreenWizard on the layout on screen: its open windows that aren't ignored, the monitors now.
        var plan = ScreenWizard.StartFrom(service.SaveCurrent("Work"), StripLive.Windows(service), DisplayEnumerator.GetMonitors());

        // UseShape: Halves on the first screen.
        Assert.True(WizardEdits.ApplyShape(plan, plan.ScreenOf(@"\\.\DISPLAY1")!, ScreenWizard.Presets.First(p => p.Name == "Halves").Grid));

        // MoveNow: the plan built, each window placed by PlaceOne and minimized after if the plan has it so.
        var layout = ScreenWizard.Build(plan, "Work");
        var open = WindowEnumerator.GetOpenWindows().ToDictionary(o => o.Handle);
        foreach (var (w, snap) in plan.Windows.Zip(layout.Windows, (w, s) => (w, s)))
        {
            LayoutRestorer.PlaceOne(layout, snap, open[w.Handle]);
            if (snap.State == WindowState.Minimized && !WindowPictures.IsMinimized(w.Handle)) WindowCloser.Minimize(w.Handle);
        }

        Assert.Equal("normal 633 0 1287 767", Place(WindowLine(desktop, "Notes - todo.txt")));
        Assert.Equal("normal -7 0 647 767", Place(WindowLine(desktop, "Notes - ideas.txt")));
        Assert.Equal("minimized 300 200 900 650", Place(WindowLine(desktop, "Paint - sketch.png")));
        Assert.Equal("normal 1400 100 2100 700", Place(WindowLine(desktop, "Paint - logo.png")));
    }

    [Fact]
    public void TidyOffersTheShownWindowsFirstThenBringsTheMinimizedBackAndPlacesEach()
    {
        var desktop = Desktop(TwoNotes +
            "window 0x10140 5200388 minimized v 0 0x100 300 200 900 650 paint | Paint | Paint - sketch.png\n");
        var service = Service(desktop);
        // The Simple map's Reload of the layout on screen: every open window, no zones.
        var plan = ScreenWizard.StartFrom(service.SaveCurrent("Work"), StripLive.Windows(service), DisplayEnumerator.GetMonitors(), includeOthers: true);
        foreach (var w in plan.Windows) w.Zone = null;
        var monitor = plan.ScreenOf(@"\\.\DISPLAY1")!.Monitor;

        // TidyChoicesFor: the shown windows, then the minimized ones, each named by its index.
        var windows = plan.On(monitor.DeviceName).Where(w => !w.Minimized).Concat(plan.On(monitor.DeviceName).Where(w => w.Minimized)).ToList();
        var tidy = windows.Select((w, i) => new TidyWindow(i.ToString(), w.Window.Title, ScreenWizard.VisibleOf(w, monitor), ScreenWizard.MinimumOn(plan, w, monitor))).ToList();
        var choices = TidyChoices.For(monitor.WorkArea, tidy.Take(2).ToList(), tidy.Skip(2).ToList(), monitor.Dpi);
        Assert.Equal(["Halves", "60/40", "Stacked", "Thirds", "Big + 2", "2 + Big"], choices.Select(c => c.Option.Shape.Name));
        Assert.Equal([false, false, false, true, true, true], choices.Select(c => c.BringsBack));

        // ApplyTidy with Thirds: each window its spot with the default frame border around it, shown; then Edit's
        // MoveNow places the built layout's windows.
        var option = choices[3].Option;
        for (var i = 0; i < windows.Count; i++)
            windows[i].Window = windows[i].Window with { NormalBounds = ScreenWizard.NormalBoundsFor(option.Spots[i.ToString()], FrameBorder.Default(monitor.Dpi), monitor), State = WindowState.Normal, RestoreToMaximized = false };
        var layout = ScreenWizard.Build(plan, "Work");
        var open = WindowEnumerator.GetOpenWindows().ToDictionary(o => o.Handle);
        foreach (var w in windows)
            LayoutRestorer.PlaceOne(layout, layout.Windows[plan.Windows.IndexOf(w)], open[w.Handle]);

        // Each window's rectangle holds its spot and the invisible border around it, 7 px beside and below.
        Assert.Equal("normal -7 0 434 767", Place(WindowLine(desktop, "Notes - ideas.txt")));
        Assert.Equal("normal 420 0 860 767", Place(WindowLine(desktop, "Paint - sketch.png")));
        Assert.Equal("normal 846 0 1287 767", Place(WindowLine(desktop, "Notes - todo.txt")));
    }

    [Fact]
    public void AStripGridsBoxesFillTheScreenBesideTheStripAndAWindowPutInABoxLandsOnIt()
    {
        var desktop = Desktop("window 0x10100 5200124 maximized v 0 0x100 100 80 740 600 notes | Notes | Notes - todo.txt\n");
        var monitor = DisplayEnumerator.GetMonitors().Single(m => m.IsPrimary);
        // PlaceStrip: the shell grants no app bar here, so the strip docks on its left edge over the work area.
        var strip = StripMath.Docked(StripEdge.Left, monitor.WorkArea, StripMath.FixedThickness(monitor.Dpi));
        // ShowGridCore: Halves on what the strip leaves (FillAreaOf), with the settings' gap and margin of 8.
        var inner = StripGroups.Inner(StripMath.FillArea(monitor.WorkArea, StripEdge.Left, strip, false), ScreenWizard.ScaledGap(8, monitor));
        var boxes = StripGroups.Spaced(GridTracks.For(GridShape.Halves).Boxes(inner), inner, ScreenWizard.ScaledGap(8, monitor));
        Assert.Equal([new Rect(116, 8, 690, 752), new Rect(698, 8, 1272, 752)], boxes);

        // PutInBox: a maximized window is restored first, then its frame placed on the box and read back.
        var handle = WindowEnumerator.GetOpenWindows().Single().Handle;
        if (StripWindows.IsMaximized(handle) || StripWindows.IsMinimized(handle)) StripWindows.Restore(handle);
        Assert.True(StripWindows.PlaceFrame(handle, boxes[1]));

        Assert.True(StripBoxes.Landed(boxes[1], WindowPictures.VisibleFrame(handle)));
        Assert.Equal("normal 691 8 1279 759", Place(WindowLine(desktop, "Notes - todo.txt")));
    }
}
