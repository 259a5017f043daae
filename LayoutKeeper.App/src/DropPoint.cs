using LayoutKeeper.Core;

namespace LayoutKeeper.App;

/// <summary>
/// Where a window dragged in the Screen Wizard would land: a screen, the spot on it (none on a
/// free screen), which side of that spot it is nearer, and on a free screen the room it takes there.
/// </summary>
internal sealed record DropPoint(WizardScreen Screen, int? Zone, DropSide Side, Rect? Free);
