using System;
using System.Collections.Generic;

namespace LayoutKeeper.Core;

/// <summary>
/// One top-level window's capture state. Title may be null/empty when not captured.
/// </summary>
public sealed record WindowSnapshot(
    string ProcessPath,
    string? Title,
    string ClassName,
    Rect NormalBounds,
    WindowState State,
    bool RestoreToMaximized,
    string MonitorDeviceName,
    string? AppUserModelId = null,
    bool Relaunch = true, // false = "don't relaunch"
    string? OpenWith = null,
    OpenWithOrigin OpenWithOrigin = OpenWithOrigin.Unknown,
    bool IsRemoteScreen = false)
{
    public string? Title { get; set; } = Title;

    /// <summary>
    /// Defaults to an empty list, so a snapshot built without pages never holds null here.
    /// </summary>
    public IReadOnlyList<string> Pages { get; init; } = Array.Empty<string>();

    public string? BrowserProfile { get; init; }

    /// <summary>
    /// Kept apart from BrowserProfile, so a null profile can still mean an explicit choice.
    /// </summary>
    public bool BrowserProfileChosen { get; init; }

    /// <summary>
    /// Null marks a window with no zone, distinct from any numbered zone.
    /// </summary>
    public int? Zone { get; init; }

    public string? Label { get; init; }

    /// <summary>
    /// Null means no pan value was captured for this axis.
    /// </summary>
    public double? PanX { get; set; }

    public double? PanY { get; set; }

    public bool ShowWhole { get; init; }
}

/// <summary>
/// A live desktop window: its handle together with its captured state.
/// </summary>
public sealed record OpenWindow(nint Handle, WindowSnapshot Snapshot);
