using System.Runtime.InteropServices;
using LayoutKeeper.Core.Interop;
using static LayoutKeeper.Core.Interop.NativeMethods;

namespace LayoutKeeper.Core;

/// <summary>What closing a set of windows came to: the ones still open after waiting, and the ones showing a save dialog.</summary>
public sealed record CloseResult(IReadOnlyList<IntPtr> StillOpen, IReadOnlyList<IntPtr> WaitingForDialog);

/// <summary>Closing the windows a layout doesn't show — asking them to save first where that's wanted.</summary>
public static class WindowCloser
{
    // How long the close waits for the windows it asked to close before reporting which are still open.
    private static readonly TimeSpan CloseWait = TimeSpan.FromSeconds(4);

    public static CloseResult Close(IReadOnlyList<OpenWindow> windows, CloseDocumentsMode mode)
    {
        var posted = new List<IntPtr>();
        var waitingForDialog = new List<IntPtr>();
        foreach (var w in windows)
        {
            // With the preference on, apps with a known "save as" key get it pressed first. A window that answers by
            // opening a dialog is left to the user; any other gets the plain close.
            string exe = Path.GetFileName(w.Snapshot.ProcessPath);
            // Null here means no keys are pressed and the window just gets the plain close below.
            var keys = LayoutSwitch.KeysBeforeClosing(mode, w.Snapshot);
            if (keys != null && Press(w.Handle, keys))
            {
                // A window showing a dialog gets no WM_CLOSE and is left out of posted, so the
                // wait below doesn't count it as still open.
                if (DialogOpened(w.Handle)) { AppLog.Info($"Closing: {exe} is showing a save window; waiting for it"); waitingForDialog.Add(w.Handle); continue; }
            }
            else if (keys != null) AppLog.Info($"Closing: couldn't bring {exe} forward to save it; asking it to close");
            AppLog.Info($"Closing: {exe}");
            // Reached when no keys apply, pressing was declined, or no dialog appeared within
            // SaveWait.
            NativeMethods.PostMessage(w.Handle, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
            posted.Add(w.Handle);
        }

        // Waits for the windows asked to close; the ones showing a dialog are handed back as they are.
        var deadline = DateTime.UtcNow + CloseWait;
        while (DateTime.UtcNow < deadline && posted.Any(IsOpen)) Thread.Sleep(100);
        // Only windows that were sent WM_CLOSE can be reported as still open; after 4 seconds of
        // 100 ms polls the rest are given up on.
        return new CloseResult(posted.Where(IsOpen).ToList(), waitingForDialog);
    }

    /// <summary>Closes <paramref name="windows"/> once their save dialogs have been answered (gone, or enabled again),
    /// giving up after ten minutes (so a forgotten one doesn't hold on forever). Checks every half second.</summary>
    public static async Task CloseWhenDialogsEndAsync(IReadOnlyList<IntPtr> windows)
    {
        var deadline = DateTime.UtcNow + DialogWait;
        var left = windows.ToList();
        while (left.Count > 0 && DateTime.UtcNow < deadline)
        {
            // The first check comes half a second in, so a dialog is never taken as answered the
            // moment it is handed over.
            await Task.Delay(500);
            // Windows closed by the user or by their app need nothing more.
            left.RemoveAll(h => !IsOpen(h));
            // Enabled again means the modal loop ended, so the window gets the close it was spared
            // earlier.
            foreach (var h in left.Where(IsWindowEnabled).ToList()) { NativeMethods.PostMessage(h, WM_CLOSE, IntPtr.Zero, IntPtr.Zero); left.Remove(h); }
        }
    }

    // How long to wait after pressing for the dialog to open — a responding window answers quickly, an app that
    // hangs up (or closes instead) never will, and they both get the plain close then.
    private static readonly TimeSpan SaveWait = TimeSpan.FromSeconds(2);

    /// <summary>How long a save dialog is allowed to stay unanswered before we stop waiting to close its window.</summary>
    private static readonly TimeSpan DialogWait = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Brings <paramref name="window"/> forward (restoring it if minimized) and presses <paramref name="keys"/> (in order, released
    /// in reverse). Declines — returns <c>false</c> — when a modifier is still held by the user after waiting a second
    /// (it would mix with ours into another command) or the window didn't come to the foreground.
    /// </summary>
    private static bool Press(nint window, IReadOnlyList<byte> keys)
    {
        // A minimized window is restored first so it can take the foreground and the keys.
        if (IsIconic(window)) ShowWindow(window, SW_RESTORE);
        NativeMethods.SetForegroundWindow(window);
        // Gives the activation time to land before the foreground is checked.
        Thread.Sleep(200);
        var free = DateTime.UtcNow + TimeSpan.FromSeconds(1);
        while (DateTime.UtcNow < free && ModifiersDown()) Thread.Sleep(50);
        // Synthesized keys go to whatever window has the foreground, so pressing into any other
        // window is declined.
        if (ModifiersDown() || GetForegroundWindow() != window) return false;
        foreach (var k in keys) keybd_event(k, 0, 0, UIntPtr.Zero);
        // Released in reverse: Ctrl, Shift, S goes down in that order and comes up as S, Shift,
        // Ctrl.
        for (int i = keys.Count - 1; i >= 0; i--) keybd_event(keys[i], 0, KEYEVENTF_KEYUP, UIntPtr.Zero);
        return true;
    }

    // Shift, Ctrl, Alt, left and right Windows key.
    private static bool ModifiersDown() => new[] { VK_SHIFT, VK_CONTROL, VK_MENU, 0x5B, 0x5C }.Any(vk => (GetAsyncKeyState(vk) & 0x8000) != 0);

    /// <summary>Whether <paramref name="h"/> is a window that's actually on screen — still there, and visible.</summary>
    public static bool IsOpen(IntPtr h) => NativeMethods.IsWindow(h) && NativeMethods.IsWindowVisible(h);

    /// <summary>Whether the window opened a dialog instead of closing — checked after pressing:
    /// its being disabled is the window entering a modal loop, which is when it's asking somebody something.</summary>
    private static bool DialogOpened(IntPtr h)
    {
        var until = DateTime.UtcNow + SaveWait;
        while (DateTime.UtcNow < until)
        {
            // A window that vanished counts as no dialog; the close posted afterward fails and it
            // drops out of the still-open list.
            if (!NativeMethods.IsWindow(h)) return false;
            // Disabled is taken as the owner sitting under a modal dialog.
            if (!IsWindowEnabled(h)) return true;
            Thread.Sleep(100);
        }
        return false;
    }

    /// <summary>Brings a window's last active popup (a dialog it owns, or the window itself) to the foreground.</summary>
    public static void BringForward(nint window)
    {
        NativeMethods.SetForegroundWindow(NativeMethods.GetLastActivePopup(window));
    }

    /// <summary>Minimizes a window without activating it.</summary>
    public static void Minimize(nint window) => NativeMethods.ShowWindow(window, SW_SHOWMINNOACTIVE);

    /// <summary>Asks a window to close (as if the user did) without waiting; returns whether the request was posted.</summary>
    public static bool CloseOne(nint window) => NativeMethods.PostMessage(window, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);

    /// <summary>Asks a window to close — or reports why it can't: gone on its own →
    /// <see cref="CloseOneResult.Gone"/>, refused because it belongs to a more privileged process →
    /// <see cref="CloseOneResult.Denied"/>, any other refusal → <see cref="CloseOneResult.Failed"/>.</summary>
    public static CloseOneResult TryClose(nint window)
    {
        // A zero handle or one already destroyed is reported as gone, with nothing posted.
        if (window == IntPtr.Zero || !NativeMethods.IsWindow(window)) return CloseOneResult.Gone;
        if (NativeMethods.PostMessage(window, WM_CLOSE, IntPtr.Zero, IntPtr.Zero)) return CloseOneResult.Posted;
        int err = Marshal.GetLastWin32Error();
        // The window may have been destroyed between the check and the post, so that is tested
        // before reading the error.
        return !NativeMethods.IsWindow(window) ? CloseOneResult.Gone
            : err == ERROR_ACCESS_DENIED ? CloseOneResult.Denied   // different integrity level
            : CloseOneResult.Failed;
    }
}
