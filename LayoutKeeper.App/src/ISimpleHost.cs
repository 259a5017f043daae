using LayoutKeeper.Core;

namespace LayoutKeeper.App;

/// <summary>
/// The part of the window the simple-mode panels use, they don't know
/// <see cref="FormMain"/>.
/// </summary>
internal interface ISimpleHost
{
	LayoutService Service { get; }
	SimpleHistory History { get; }

	/// <summary>The layout your windows are actually arranged by right now, empty when none.</summary>
	string OnScreenLayout { get; }

	/// <summary>
	/// Returns a Task so callers can wait for the windows to finish moving.
	/// </summary>
	Task SwitchTo(Layout layout);

	/// <returns>The hotkeys that could not register.</returns>
	IReadOnlyList<string> ReloadHotkeys();
	void MoreSettings();
	Task UndoAsync();

	// ---- The protected layout ------------------

	/// <summary>Windows we refused to move, so they can be put back.</summary>
	IReadOnlyCollection<nint> PendingLocked { get; }

	/// <summary>True while a save is going: the tiles can't be moved then.</summary>
	bool SavingMoves { get; }

	/// <summary>
	/// Undoes the move of a window that was refused because the layout is protected.
	/// </summary>
	void PutBack(nint window);
	/// <summary>
	/// Accepts the window's new place by unlocking the layout and saving it.
	/// </summary>
	void UnlockAndSave(nint window);

	/// <summary>Bring the window back, then flash its tile on that screen.</summary>
	void RevealTile(nint window, string monitorDevice);
}
