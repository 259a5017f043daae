using LayoutKeeper.Core;

namespace LayoutKeeper.App;

/// <summary>
/// Which hotkey quick layout switching uses, and what stands in the way of
/// it turning on.
/// </summary>
internal static class LayoutSwitcher
{
    /// <summary>
    /// The hotkey the switcher uses today, or null when there is none: a
    /// chosen combination that won't parse, or a default that types a
    /// character on this keyboard.
    /// </summary>
    public static string? HotkeyInEffect(AppSettings settings)
    {
        // A setting written by an older version may no longer parse; that
        // must leave the switcher off rather than throw.
        string? setting = settings.SwitcherHotkey;
        if (setting != null)
            return Hotkey.TryParse(setting, out Hotkey parsed) ? parsed.ToString() : null;
        // Returns the parsed form, so a comparison elsewhere uses the same spelling as
        // Hotkey.ToString.
        return Hotkey.TryParse(DefaultHotkey, out Hotkey fallback) &&
               !HotkeyRegistration.TypesCharacter(fallback)
            ? fallback.ToString()
            : null;
    }

    /// <summary>
    /// What the dialog says when quick layout switching can't work as set,
    /// or null when there's nothing to say: the default hotkey types a
    /// character on this keyboard, or a layout already restores on the
    /// switcher's hotkey.
    /// </summary>
    public static string? Problem(AppSettings settings, IEnumerable<Layout> layouts)
    {
        // This message applies only when no hotkey was chosen. A chosen hotkey that fails to parse
        // is also null here, but it produces no message.
        if (settings.SwitcherHotkey == null && HotkeyInEffect(settings) == null)
            return L.T("On your keyboard {0} types a letter, so the LK Hotkey starts off. Click the box and press the keys you'd like.", DefaultHotkey);
        if (HotkeyInEffect(settings) is not { } effective) return null;
        // This is an exact string comparison with each layout's hotkey, so the two match only when
        // both are in ToString's spelling. Only the first such layout is named.
        return layouts.FirstOrDefault(l => l.Hotkey == effective) is { } taken
            ? L.T("{0} also restores \"{1}\", so it does that. Choose another key here, or change that layout's hotkey.",
                  effective, taken.Name)
            : null;
    }

    /// <summary>
    /// The switcher's hotkey when none was chosen.
    /// </summary>
    public const string DefaultHotkey = "Ctrl+Alt+L";
}
