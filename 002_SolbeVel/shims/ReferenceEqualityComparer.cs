// Stands in for System.Collections.Generic.ReferenceEqualityComparer, which net48 lacks.
using System.Runtime.CompilerServices;

namespace System.Collections.Generic;

internal sealed class ReferenceEqualityComparer : IEqualityComparer<object?>
{
    public static ReferenceEqualityComparer Instance { get; } = new();

    private ReferenceEqualityComparer() { }

    /// <summary>
    /// Identity only: two distinct string objects with equal text are unequal.
    /// </summary>
    public new bool Equals(object? x, object? y) => ReferenceEquals(x, y);

    /// <summary>
    /// The identity hash ignores any GetHashCode override.
    /// </summary>
    public int GetHashCode(object? o) => RuntimeHelpers.GetHashCode(o!);
}
