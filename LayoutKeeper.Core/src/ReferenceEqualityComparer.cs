using System.Runtime.CompilerServices;

namespace System.Collections.Generic;

/// <summary>
/// .NET 5's comparer, which net48 lacks: two objects are equal only when they are the same instance.
/// </summary>
public sealed class ReferenceEqualityComparer : IEqualityComparer<object?>
{
    /// <summary>The one instance.</summary>
    public static ReferenceEqualityComparer Instance { get; } = new();

    private ReferenceEqualityComparer() { }

    public new bool Equals(object? x, object? y) => ReferenceEquals(x, y);

    public int GetHashCode(object? obj) => RuntimeHelpers.GetHashCode(obj);
}
