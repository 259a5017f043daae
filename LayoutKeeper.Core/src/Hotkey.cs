namespace LayoutKeeper.Core;

// Value type for the app's global hotkeys: a set of modifier flags plus a
// virtual-key code, its validation, and the human-readable form
// ("Ctrl+Alt+K") it is rendered to and parsed from. Kept free of UI and of
// any system routine.
public readonly record struct Hotkey(HotkeyModifiers Modifiers, int VirtualKey)
{
    /// <summary>
    /// Shift is left out on purpose, so a hotkey built from Shift and a key alone never passes
    /// IsValid.
    /// </summary>
    private const HotkeyModifiers RequiredAny =
        HotkeyModifiers.Alt | HotkeyModifiers.Ctrl | HotkeyModifiers.Win;

    /// True when this includes a non-Shift modifier and a recognizable key.
    /// Shift alone, or no key, isn't.
    public bool IsValid => (Modifiers & RequiredAny) != 0 && KeyName(VirtualKey) is not null;

    /// Parses the "A+B+C" notation ToString() emits (tokens trimmed, case
    /// insensitive). Everything but the last token must be a modifier; the last
    /// must be a key name KeyName() recognizes.
    public static bool TryParse(string text, out Hotkey hotkey)
    {
        hotkey = default;
        if (string.IsNullOrWhiteSpace(text)) return false;

        string[] parts = text.Split('+').Select(p => p.Trim()).Where(p => p.Length > 0).ToArray();
        // A lone token such as "K" or "Ctrl" is rejected here. Empty pieces from "Ctrl++K" were
        // already dropped by the split.
        if (parts.Length < 2) return false;   // needs at least one modifier and a key

        HotkeyModifiers mods = HotkeyModifiers.None;
        foreach (string part in parts.Take(parts.Length - 1))
        {
            HotkeyModifiers mod = part.ToLowerInvariant() switch
            {
                "ctrl" or "control" => HotkeyModifiers.Ctrl,
                "alt" => HotkeyModifiers.Alt,
                "shift" => HotkeyModifiers.Shift,
                "win" or "windows" => HotkeyModifiers.Win,
                _ => HotkeyModifiers.None,
            };
            // Unrecognised names map to None, so one test catches both a typo and a repeat like
            // "Ctrl+Control+K".
            if (mod == HotkeyModifiers.None || mods.HasFlag(mod)) return false;   // unknown or repeated modifier
            mods |= mod;
        }

        if (KeyFromName(parts[^1]) is not { } vk) return false;
        var result = new Hotkey(mods, vk);
        // A parse made only of Shift modifiers gets this far and is turned away here, as is an
        // F-key above the range KeyName names.
        if (!result.IsValid) return false;

        hotkey = result;
        return true;
    }

    /// The canonical name of a virtual-key code as used in the "Ctrl+Alt+K"
    /// form, or null for a key this doesn't name.
    public static string? KeyName(int virtualKey) => virtualKey switch
    {
        (>= 0x41 and <= 0x5A) or (>= 0x30 and <= 0x39) => ((char)virtualKey).ToString(),
        >= 0x60 and <= 0x69 => "NumPad" + (virtualKey - 0x60),
        >= 0x70 and <= 0x87 => "F" + (virtualKey - 0x70 + 1),
        _ => null,
    };

    /// Inverse of KeyName, case-insensitive: "K" -> 0x4B, "NumPad5" -> 0x65,
    /// "F12" -> 0x7B.
    private static int? KeyFromName(string name)
    {
        string upper = name.ToUpperInvariant();
        // The upper-cased letter or digit equals its virtual-key code, so 'k' becomes 'K', which
        // is 0x4B.
        if (upper.Length == 1 && char.IsAsciiLetterOrDigit(upper[0])) return upper[0];
        if (upper.StartsWith("NUMPAD", StringComparison.Ordinal)
            && int.TryParse(upper[6..], out int pad) && pad is >= 0 and <= 9) return 0x60 + pad;
        if (upper.StartsWith("F", StringComparison.Ordinal)
            && int.TryParse(upper[1..], out int fn) && fn is >= 1 and <= 24) return 0x70 + fn - 1;
        return null;
    }

    public override string ToString()
    {
        // The order here is fixed as Ctrl, Alt, Shift, Win, so two equal hotkeys always print the
        // same string.
        var parts = new List<string>(5);
        if (Modifiers.HasFlag(HotkeyModifiers.Ctrl)) parts.Add("Ctrl");
        if (Modifiers.HasFlag(HotkeyModifiers.Alt)) parts.Add("Alt");
        if (Modifiers.HasFlag(HotkeyModifiers.Shift)) parts.Add("Shift");
        if (Modifiers.HasFlag(HotkeyModifiers.Win)) parts.Add("Win");
        // "?" is not a name KeyFromName reads back, so an invalid hotkey never survives a round
        // trip.
        parts.Add(KeyName(VirtualKey) ?? "?");
        return string.Join("+", parts);
    }
}
