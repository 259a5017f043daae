using LayoutKeeper.Core.Interop;

namespace LayoutKeeper.Core;

// Thin wrappers over RegisterHotKey/UnregisterHotKey. MOD_NOREPEAT is always
// added: a held hotkey would otherwise re-fire the action for every key-repeat.
public static class HotkeyRegistration
{
    public static bool Register(nint hWnd, int id, Hotkey hotkey)
        => NativeMethods.RegisterHotKey(hWnd, id, (uint)hotkey.Modifiers | NativeMethods.MOD_NOREPEAT, (uint)hotkey.VirtualKey);

    public static void Unregister(nint hWnd, int id) => NativeMethods.UnregisterHotKey(hWnd, id);

    // True when the key combo, pressed in some installed keyboard layout, types
    // something (a character or a dead key). Every installed layout is checked,
    // not only the active one, so a combo that is harmless in one layout but
    // types a character in another is caught.
    public static bool TypesCharacter(Hotkey hotkey)
    {
        var state = new byte[256];
        // 0x80 is the high bit that marks a key as down in a keyboard-state array. Both the
        // generic key and the left/right key are set so layouts that read either one see the
        // modifier.
        if (hotkey.Modifiers.HasFlag(HotkeyModifiers.Ctrl)) { state[NativeMethods.VK_CONTROL] = 0x80; state[NativeMethods.VK_LCONTROL] = 0x80; }
        // Ctrl and Alt are both set through the right Alt key, so a layout that maps AltGr
        // characters to Ctrl+Alt sees them as typed.
        if (hotkey.Modifiers.HasFlag(HotkeyModifiers.Alt)) { state[NativeMethods.VK_MENU] = 0x80; state[NativeMethods.VK_RMENU] = 0x80; }
        if (hotkey.Modifiers.HasFlag(HotkeyModifiers.Shift)) state[NativeMethods.VK_SHIFT] = 0x80;

        var layouts = new nint[32];
        int listed = NativeMethods.GetKeyboardLayoutList(layouts.Length, layouts);
        // If the layout list can't be read, at least the current thread's layout is checked.
        if (listed <= 0)
        {
            layouts = [NativeMethods.GetKeyboardLayout(0)];
            listed = 1;
        }

        var buf = new char[8];
        for (int i = 0; i < listed; i++)
        {
            uint sc = NativeMethods.MapVirtualKeyEx((uint)hotkey.VirtualKey, 0, layouts[i]);
            // Flag 0x4 asks ToUnicodeEx not to change the keyboard state, so probing a dead key
            // doesn't leave it pending for the user's next keystroke.
            int n = NativeMethods.ToUnicodeEx((uint)hotkey.VirtualKey, sc, state, buf, buf.Length, 0x4, layouts[i]);
            // A negative count means a dead key. A control character such as Ctrl+K's 0x0B doesn't
            // count as typing.
            if (n < 0 || (n > 0 && !char.IsControl(buf[0]))) return true;
        }

        return false;
    }
}
