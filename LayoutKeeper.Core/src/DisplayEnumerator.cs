using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using LayoutKeeper.Core.Interop;
namespace LayoutKeeper.Core
{
/// <summary>
/// Enumerates the displays as they are currently cabled.
///
/// The coordinates come from GetMonitorInfo, which on Windows is already
/// the question we need answered: where does each display sit, and which
/// of them holds the primary desktop. Everything else here only puts a
/// stable face on a device name - the EDID id and the connector path ride
/// along so a profile can tell two displays apart once the name stops
/// meaning "the one we saw".
/// </summary>
public static class DisplayEnumerator
{
/// <summary>
/// Asks for real pixel coordinates.
///
/// Without this a DPI-unaware process is lied to: GetMonitorInfo reports
/// rcMonitor in *virtual* (scaled) pixels, and on a 150% display we would
/// record a 1920-wide monitor where 2560 exist - windows then get moved to
/// co-ordinates that don't exist at all. PMv2 returns physical pixels.
/// </summary>
public static void UsePerMonitorDpi()
{
// Without Per-Monitor v2 the process keeps its default awareness, so coordinates may come back
// scaled on such systems.
if (WindowsVersion.HasPerMonitorV2)
NativeMethods.SetProcessDpiAwarenessContext(NativeMethods.DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2);
}
public static IReadOnlyList<MonitorSnapshot> GetMonitors()
{
// Looked up once, keyed by GDI device name, so each monitor in the callback is a dictionary hit.
var identities = DisplayConfig.GetIdentitiesByGdiName();
var monitors = new List<MonitorSnapshot>();
NativeMethods.EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero,
(nint hMonitor, nint _, ref NativeMethods.RECT _, nint _) =>
{
if (TryGetInfo(hMonitor, out var info))
{
// A display absent from the lookup still gets recorded, with null path, friendly name and EDID id.
identities.TryGetValue(info.szDevice, out var identity);
monitors.Add(new MonitorSnapshot(
DeviceName: info.szDevice,
Bounds: ToRect(info.rcMonitor),
WorkArea: ToRect(info.rcWork),
IsPrimary: (info.dwFlags & NativeMethods.MONITORINFOF_PRIMARY) != 0,
Id: NullIfEmpty(identity?.DevicePath),
FriendlyName: NullIfEmpty(identity?.FriendlyName),
EdidId: identity?.EdidId,
Dpi: GetDpi(hMonitor)));
}
// Returning false would stop enumeration, so a monitor whose info fails is skipped and the rest
// still come.
return true;
},
IntPtr.Zero);
return monitors;
}
/// <summary>
/// The display's DPI.
///
/// Per-monitor DPI needs Win 8.1; before that the system-wide DPI of the
/// desktop is what Windows reports. A failed per-monitor query gives 0.
/// </summary>
private static int GetDpi(nint hMonitor)
{
if (!WindowsVersion.HasMonitorDpi)
{
// The desktop DC is released in finally, even when GetDeviceCaps throws.
var desktop = NativeMethods.GetDC(0);
try { return NativeMethods.GetDeviceCaps(desktop, NativeMethods.LOGPIXELSX); }
finally { NativeMethods.ReleaseDC(0, desktop); }
}
// Only a zero HRESULT counts; dpiY is discarded because effective DPI is the same on both axes.
return NativeMethods.GetDpiForMonitor(hMonitor, NativeMethods.MDT_EFFECTIVE_DPI,
out uint dpiX, out uint _) == 0 ? (int)dpiX : 0;
}
private static string? NullIfEmpty(string? s) => string.IsNullOrEmpty(s) ? null : s;
/// <summary>The display a window presently lies on, for describing it.</summary>
internal static string GetDeviceNameForWindow(IntPtr hWnd)
{
var monitor = NativeMethods.MonitorFromWindow(hWnd, NativeMethods.MONITOR_DEFAULTTONEAREST);
// With MONITOR_DEFAULTTONEAREST a null handle is unlikely, but a failed query still yields an
// empty name.
return TryGetInfo(monitor, out var info) ? info.szDevice : "";
}
private static bool TryGetInfo(nint hMonitor, out NativeMethods.MONITORINFOEX info)
{
// GetMonitorInfo reads cbSize to tell MONITORINFOEX from MONITORINFO; without it szDevice is not
// filled.
info = new NativeMethods.MONITORINFOEX { cbSize = Marshal.SizeOf<NativeMethods.MONITORINFOEX>() };
return hMonitor != IntPtr.Zero && NativeMethods.GetMonitorInfo(hMonitor, ref info);
}
internal static Rect ToRect(NativeMethods.RECT r) => new(r.Left, r.Top, r.Right, r.Bottom);
internal static NativeMethods.RECT ToNative(Rect r) => new()
{ Left = r.Left, Top = r.Top, Right = r.Right, Bottom = r.Bottom };
}
}
