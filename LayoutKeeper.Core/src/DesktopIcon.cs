namespace LayoutKeeper.Core;

/// <summary>One icon on the desktop, with the position Windows keeps it in.</summary>
public sealed record DesktopIcon(string Name, string MonitorDeviceName, double X, double Y);
