using LayoutKeeper.Core;
using LayoutKeeper.Core.Licensing;

namespace LayoutKeeper.App;

/// <summary>
/// What the strip needs from the main window, so the strip doesn't reference
/// <see cref="FormMain"/> directly. Keeps the two panels decoupled.
/// </summary>
internal interface IStripHost
{
	LayoutService Service { get; }

	/// <summary>
	/// Callers should check CanRestore and Restoring before starting another restore.
	/// </summary>
	Task RestoreLayout(Layout layout);

	bool CanRestore { get; }

	bool Restoring { get; }

	void MoreSettings();
	void LayoutsChanged();

	/// <summary>Opens the settings window, which has the "New layout" wizard.</summary>
	void OpenWizard();

	void Quit();

	/// <summary>
	/// Used by the strip to check license state without going through the main window.
	/// </summary>
	ILicensing Licensing { get; }

	/// <returns>The hotkeys that could not register.</returns>
	IReadOnlyList<string> ReloadHotkeys();

	void ShowLayoutSwitcher();
}
