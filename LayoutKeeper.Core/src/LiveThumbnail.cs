/*
 * Mirrors one window's live picture into another through a DWM thumbnail that the constructor
 * registers once. A zero handle means registration failed or the view was disposed, and every
 * method then does nothing. Show sets the placement, opacity and visibility together. Hide turns
 * off only visibility, so a later Show can bring the view back. Dispose unregisters the thumbnail
 * and clears the handle.
 */
using LayoutKeeper.Core.Interop;

namespace LayoutKeeper.Core;

/// <summary>A live view of another window.</summary>
public sealed class LiveThumbnail : IDisposable
{
    private nint _thumbnail;

    public LiveThumbnail(nint destination, nint source)
    {
        // The handle is kept only on S_OK; on any failure the field stays zero and IsLive reads
        // false.
        if (NativeMethods.DwmRegisterThumbnail(destination, source, out var thumbnail) == NativeMethods.S_OK)
            _thumbnail = thumbnail;
    }

    public bool IsLive => _thumbnail != 0;

    /// <summary>How large the window being shown is, or zero when that can't be read.</summary>
    public (int Width, int Height) SourceSize
        => _thumbnail != 0 && NativeMethods.DwmQueryThumbnailSourceSize(_thumbnail, out var s) == NativeMethods.S_OK ? (s.cx, s.cy) : (0, 0);

    public void Show(Rect destination, byte opacity = 255)
    {
        if (_thumbnail == 0) return;
        var properties = new NativeMethods.DWM_THUMBNAIL_PROPERTIES
        {
            dwFlags = NativeMethods.DWM_TNP_RECTDESTINATION | NativeMethods.DWM_TNP_OPACITY | NativeMethods.DWM_TNP_VISIBLE | NativeMethods.DWM_TNP_SOURCECLIENTAREAONLY,
            rcDestination = new NativeMethods.RECT { Left = destination.Left, Top = destination.Top, Right = destination.Right, Bottom = destination.Bottom },
            opacity = opacity,
            fVisible = true,
            fSourceClientAreaOnly = false
        };
        NativeMethods.DwmUpdateThumbnailProperties(_thumbnail, ref properties);
    }

    /// <summary>Hides the view without unregistering it.</summary>
    public void Hide()
    {
        if (_thumbnail == 0) return;
        // Only the visible flag is set, so the destination and opacity from the last Show stay as
        // they were.
        var properties = new NativeMethods.DWM_THUMBNAIL_PROPERTIES { dwFlags = NativeMethods.DWM_TNP_VISIBLE, fVisible = false };
        NativeMethods.DwmUpdateThumbnailProperties(_thumbnail, ref properties);
    }

    public void Dispose()
    {
        if (_thumbnail != 0) NativeMethods.DwmUnregisterThumbnail(_thumbnail);
        // Cleared after unregistering, so a second Dispose or any later call does nothing.
        _thumbnail = 0;
    }
}
