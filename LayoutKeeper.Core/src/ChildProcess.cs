/*
 * Declares the enumerations shared by the core library; none holds logic, and each enum without
 * explicit values defaults to its first member.
 */
namespace LayoutKeeper.Core;

/// <summary>
/// Auto is the first member, so an unset value of this type reads as Auto.
/// </summary>
public enum AutoRestoreMode
{
    Auto,
    Ask,
    Off,
}

public enum CloseDocumentsMode
{
    /// <summary>
    /// Ask comes first, so an unset mode reads as Ask rather than Off.
    /// </summary>
    Ask,
    SaveOver,
    SaveAsNew,
    Off,
}

public enum CloseOneResult
{
    Posted,
    Gone,
    Denied,
    Failed,
}

public enum ConnectTool
{
    WindowsRemoteDesktop,
    RustDesk,
    ChromeRemoteDesktop,
}

public enum DropSide
{
    Center,
    Left,
    Right,
    Top,
    Bottom,
}

/// <summary>
/// Members are distinct bits, so they combine: Ctrl | Shift is 6, and None (0) means no modifier.
/// </summary>
[Flags]
public enum HotkeyModifiers
{
    None = 0,
    Alt = 1,
    Ctrl = 2,
    Shift = 4,
    Win = 8,
}

public enum LaunchStatus
{
    Skipped,
    WouldLaunch,
    Launched,
    Failed,
}

public enum MinimizedWindowsMode
{
    LeaveMinimized,
    SavedSize,
}

public enum OpenWithOrigin
{
    Unknown,
    Detected,
    Chosen,
}

public enum ReviewSendResult
{
    Sent,
    AlreadyReviewed,
    Failed,
}

public enum ScreenShape
{
    Landscape,
    Portrait,
    Ultrawide,
}

public enum StartupSource
{
    RunKey,
    Run32Key,
    StartupFolder,
    StoreApp,
}

public enum UnlockResult
{
    Unlocked,
    Wrong,
    Waiting,
    Recovered,
}

public enum WindowState
{
    /// <summary>
    /// Normal is first, so an unset state reads as Normal.
    /// </summary>
    Normal,
    Minimized,
    Maximized,
}
