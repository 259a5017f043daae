using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.CSharp.RuntimeBinder;
using LayoutKeeper.Core.Interop;

namespace LayoutKeeper.Core;

/// <summary>
/// The desktop's icons, read and put back through Explorer's own folder view.
///
/// The desktop listing is the folder view of the desktop's SHELLDLL_DefView.
/// Nothing is read or moved while auto arrange is on, since Explorer then
/// decides the places itself.
/// </summary>
public static class DesktopIcons
{
    /// <summary>
    /// The icons' names and pixel positions, or null when the desktop cannot be
    /// read or is auto-arranged, in which case there is nothing to record.
    /// </summary>
    public static IReadOnlyList<DesktopIconSpot>? Read(bool evenIfArranged = false) => OnSta(() =>
    {
        using var view = DesktopView.Open();
        if (view is null) return null;
        // Reading while auto-arranged is refused unless asked for, since Explorer will not keep
        // the positions.
        if (view.AutoArrange && !evenIfArranged) return null;
        return view.Items()
            .Select(i => new DesktopIconSpot(i.Name, i.Screen.X, i.Screen.Y))
            .ToList();
    });

    /// <summary>
    /// True when Explorer is arranging the desktop icons for itself.
    /// </summary>
    public static bool IsAutoArranged() => OnSta(() =>
    {
        using var view = DesktopView.Open();
        return view?.AutoArrange ?? false;
    });

    /// <summary>
    /// Put the named icons at the given pixel positions, returning how many moved.
    /// </summary>
    public static int Move(IReadOnlyList<DesktopIconSpot> targets) => targets.Count == 0 ? 0 : OnSta(() =>
    {
        using var view = DesktopView.Open();
        // Moving is refused under auto arrange regardless of the caller, because Explorer would
        // reflow the icons.
        if (view is null || view.AutoArrange) return 0;

        var items = view.Items().GroupBy(i => i.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var moved = 0;
        foreach (var t in targets)
        {
            // Names are matched without case, and only the first icon of a name is moved. The
            // count says how many moves were requested.
            if (items.TryGetValue(t.Name, out var item) && view.MoveTo(item, t.X, t.Y)) moved++;
        }
        return moved;
    });

    private static T OnSta<T>(Func<T> work)
    {
        // Shell folder views need a single-threaded apartment, so work from other threads runs on
        // a fresh STA thread.
        if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA) return Safe(work)!;
        var result = default(T);
        // Any exception Safe does not catch is thrown on this thread and ends the process rather
        // than returning here.
        var thread = new Thread(() => result = Safe(work)) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // Join blocks the caller until the shell work ends, with no timeout.
        thread.Join();
        return result!;
    }

    /// <summary>
    /// Only these interop failures are logged and turned into the default value; any other
    /// exception is thrown on.
    /// </summary>
    private static T? Safe<T>(Func<T> work)
    {
        try { return work(); }
        catch (Exception ex) when (ex is COMException or TargetInvocationException or RuntimeBinderException or InvalidCastException or ArgumentException or UnauthorizedAccessException)
        {
            AppLog.Info($"Desktop icons: {ex.GetType().Name} {ex.Message}");
            return default;
        }
    }

    private sealed record ViewItem(string Name, nint Pidl, NativeMethods.POINT Screen);

    /// <summary>
    /// The desktop folder view, the list window the positions live in, and the
    /// folder itself for reading names.
    /// </summary>
    private sealed class DesktopView : IDisposable
    {
        private readonly NativeMethods.IFolderView _view;
        private readonly NativeMethods.IShellFolder _folder;
        private readonly nint _list;
        private readonly List<nint> _pidls = new();

        private DesktopView(NativeMethods.IFolderView view, NativeMethods.IShellFolder folder, nint list)
        {
            _view = view;
            _folder = folder;
            _list = list;
        }

        public static DesktopView? Open()
        {
            var windowsType = Type.GetTypeFromCLSID(NativeMethods.CLSID_ShellWindows);
            if (windowsType is null) return null;
            dynamic windows = Activator.CreateInstance(windowsType)!;

            object? location = 0;
            object? root = Type.Missing;
            int handle = 0;
            // The numbers ask ShellWindows for the desktop window and for its dispatch object.
            dynamic? shell = windows.FindWindowSW(
                ref location, ref root, 8, out handle, 1);
            // Any failure along this chain yields null, which callers treat as nothing to read or
            // move.
            if (shell is not NativeMethods.IServiceProvider provider) return null;

            var browserService = NativeMethods.SID_STopLevelBrowser;
            var browserInterface = typeof(NativeMethods.IShellBrowser).GUID;
            if (provider.QueryService(ref browserService, ref browserInterface, out var browserObject) != 0
                || browserObject is not NativeMethods.IShellBrowser browser) return null;

            browser.QueryActiveShellView(out var viewObject);
            if (viewObject is not NativeMethods.IFolderView view) return null;

            var folderInterface = typeof(NativeMethods.IShellFolder).GUID;
            view.GetFolder(ref folderInterface, out var folderObject);
            if (folderObject is not NativeMethods.IShellFolder folder) return null;

            var list = ListWindow();
            return list != 0 ? new DesktopView(view, folder, list) : null;
        }

        /// <summary>
        /// GetAutoArrange returns S_OK (0) only when auto arrange is on.
        /// </summary>
        public bool AutoArrange => _view.GetAutoArrange() == 0;

        public IEnumerable<ViewItem> Items()
        {
            _view.ItemCount(2, out var count);
            for (var index = 0; index < count; index++)
            {
                _view.Item(index, out var pidl);
                if (pidl == 0) continue;
                // Item hands out a new pidl on each call. It is kept so Dispose frees it, and a
                // yielded item's pidl stays valid until then.
                _pidls.Add(pidl);  // freed with the view; the folder reads names from them

                var name = NameOf(pidl);
                if (string.IsNullOrEmpty(name)) continue;

                _view.GetItemPosition(pidl, out var client);
                // Positions come in list-window client coordinates and are turned into screen
                // pixels so they match the monitor layout.
                NativeMethods.ClientToScreen(_list, ref client);
                yield return new ViewItem(name, pidl, client);
            }
        }

        public bool MoveTo(ViewItem item, int screenX, int screenY)
        {
            var origin = default(NativeMethods.POINT);
            // The client origin in screen terms converts the target back into list-window
            // coordinates.
            NativeMethods.ClientToScreen(_list, ref origin);
            var client = new NativeMethods.POINT { X = screenX - origin.X, Y = screenY - origin.Y };
            // Position the item only; the selection is left as it is.
            _view.SelectAndPositionItems(1, new[] { item.Pidl }, new[] { client }, 128);
            // The SelectAndPositionItems result is not checked, so any reached item counts as
            // moved.
            return true;
        }

        private string NameOf(nint pidl)
        {
            // This buffer is large enough to hold a STRRET.
            var strret = Marshal.AllocCoTaskMem(272);
            try
            {
                _folder.GetDisplayNameOf(pidl, 0x8001, strret);
                var buffer = new System.Text.StringBuilder(520);
                // A failed conversion yields an empty name, which Items skips.
                return NativeMethods.StrRetToBufW(strret, pidl, buffer, buffer.Capacity) == 0 ? buffer.ToString() : "";
            }
            finally
            {
                Marshal.FreeCoTaskMem(strret);
            }
        }

        /// <summary>
        /// The desktop's list window, going under Progman and then under each
        /// WorkerW in turn for as long as nothing is found.
        /// </summary>
        private static nint ListWindow()
        {
            nint ListUnder(nint parent)
            {
                var defView = NativeMethods.FindWindowExW(parent, 0, "SHELLDLL_DefView", null);
                return defView == 0 ? 0 : NativeMethods.FindWindowExW(defView, 0, "SysListView32", null);
            }

            var progman = NativeMethods.FindWindowExW(0, 0, "Progman", null);
            var found = ListUnder(progman);
            nint worker = 0;
            // The desktop list may sit under a WorkerW rather than Progman, so each WorkerW is
            // tried until one holds it.
            while (found == 0)
            {
                worker = NativeMethods.FindWindowExW(0, worker, "WorkerW", null);
                if (worker == 0) break;
                found = ListUnder(worker);
            }
            return found;
        }

        public void Dispose()
        {
            foreach (var pidl in _pidls) Marshal.FreeCoTaskMem(pidl);
            _pidls.Clear();
        }
    }
}
