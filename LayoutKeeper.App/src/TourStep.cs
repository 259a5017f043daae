namespace LayoutKeeper.App;

/// <summary>One step of a <see cref="ScreenTour"/>: the section it shows, where on screen it
/// points (null when that part isn't there), and what it says.</summary>
internal sealed record TourStep(string? Section, Func<Rectangle?> Target, string Title, string Text);
