namespace LayoutKeeper.Core.Strip;

using System;

/// <summary>Where a strip token went and where it was. Pure.</summary>
public sealed record StripPlacement(IntPtr Window, int ShowCmd, Rect Normal, string? Monitor);
