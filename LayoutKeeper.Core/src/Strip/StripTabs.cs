namespace LayoutKeeper.Core.Strip;

using System;
using System.Linq;

/// <summary>The hidden strip's handle, per edge: a narrow tab placed against the strip or
/// the work area's edge. Pure.</summary>
public static class StripTabs
{
    /// <summary>Where a small tab sits next to a strip: below a top strip, beside a side
    /// strip, above a bottom one, held back from the strip's end by the inset. Pure.</summary>
    public static Rect Spot(StripEdge edge, Rect strip, int width, int height, int inset = 0)
        => edge switch
           // Below the strip, at its right end.
           {
               StripEdge.Top => new Rect(strip.Right - inset - width, strip.Bottom,
                                         strip.Right - inset, strip.Bottom + height),
               // Beside the strip, at its bottom end.
               StripEdge.Left => new Rect(strip.Right, strip.Bottom - inset - height,
                                          strip.Right + width, strip.Bottom - inset),
               StripEdge.Right => new Rect(strip.Left - width, strip.Bottom - inset - height,
                                           strip.Left, strip.Bottom - inset),
               // Above the strip, at its right end.
               _ => new Rect(strip.Right - inset - width, strip.Top - height,
                             strip.Right - inset, strip.Top)
           };

    /// <summary>The edge a strip counts as docked to: its own for top, left and right, the
    /// bottom otherwise; a hidden floating strip counts for none.</summary>
    public static StripEdge? Joined(StripEdge edge, bool hidden)
      => edge switch
         {
             StripEdge.Top   => StripEdge.Top,
             StripEdge.Left  => StripEdge.Left,
             StripEdge.Right => StripEdge.Right,
             StripEdge.Floating => hidden ? null : StripEdge.Bottom,
             _               => StripEdge.Bottom,
         };

    /// <summary>The hidden strip's tab, per edge: against the work area's edge, lined up with
    /// the strip's end and kept inside the work area. Pure.</summary>
    public static Rect Hidden(StripEdge edge, Rect strip, Rect workArea, int width, int height, int inset = 0)
    {
        // Keeps the tab's far end inside the work area.
        int across(int right) => Math.Clamp(right, workArea.Left + width, workArea.Right);
        // Each helper clamps the tab's far end to between the work area's near edge plus the tab's
        // size and its far edge. The tab then starts no earlier than the near edge. Example: with
        // left 0, right 1000 and width 40, a strip end of 20 becomes 40, so the tab spans 0 to 40.
        int down(int bottom) => Math.Clamp(bottom, workArea.Top + height, workArea.Bottom);

        // Bottom and Top lie flat against the work area's edge, so the tab shows even when the
        // strip is off screen. Left and Right stand against their side in the same way. The
        // far-end clamp only moves the tab along that edge.
        return edge switch
               {
                   StripEdge.Bottom => new Rect(across(strip.Right - inset) - width,
                                                workArea.Bottom - height,
                                                across(strip.Right - inset), workArea.Bottom),
                   StripEdge.Top => new Rect(across(strip.Right - inset) - width,
                                             workArea.Top, across(strip.Right - inset), workArea.Top + height),
                   StripEdge.Left => new Rect(workArea.Left, down(strip.Bottom - inset) - height,
                                              workArea.Left + width, down(strip.Bottom - inset)),
                   StripEdge.Right => new Rect(workArea.Right - width,
                                               down(strip.Bottom - inset) - height,
                                               workArea.Right, down(strip.Bottom - inset)),
                   // Any other edge: the same spot as next to a shown strip.
                   _ => Spot(edge, strip, width, height, inset)
               };
    }
}
