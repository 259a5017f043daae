using LayoutKeeper.Core.Interop;

namespace LayoutKeeper.Core;

/// <summary>What the hardware is doing right now, for the drag, which reads it repeatedly.</summary>
public static class LiveInput
{
    private const int VK_SHIFT = 0x10;
    private const int VK_CONTROL = 0x11;
    private const int VK_ESCAPE = 0x1B;

    /// <summary>
    /// The high bit of GetAsyncKeyState's result is set while the key is held at the moment of the
    /// call.
    /// </summary>
    public static bool ShiftDown => (NativeMethods.GetAsyncKeyState(VK_SHIFT) & 0x8000) != 0;

    public static bool CtrlDown => (NativeMethods.GetAsyncKeyState(VK_CONTROL) & 0x8000) != 0;

    public static bool EscapeDown => (NativeMethods.GetAsyncKeyState(VK_ESCAPE) & 0x8000) != 0;

    /// <summary>Where the pointer is. (0,0) if it can't be asked.</summary>
    public static (int X, int Y) Pointer =>
        NativeMethods.GetCursorPos(out var p) ? (p.X, p.Y) : (0, 0);
}
