namespace LayoutKeeper.Core.Strip;

/// <summary>
/// Where a window carries a box.
/// </summary>
public enum BoxMembership
{
    /// <summary>
    /// Held is the first member and so the default value.
    /// </summary>
    Held,
    Away,
    PutBack,
    Out,
}
