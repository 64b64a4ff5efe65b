namespace Garrarix.Pdf.Layout.Engine;

using System.Runtime.CompilerServices;

/// <summary>A document range identified by one occurrence of a reference, not by its value.</summary>
/// <param name="Target">The object whose identity is the key.</param>
internal sealed record ReferenceKey(object Target)
{
    /// <summary>
    /// Compares by identity, matching GetHashCode. Two occurrences of equal references stay
    /// separate keys.
    /// </summary>
    public bool Equals(ReferenceKey? other) => other is not null && ReferenceEquals(Target, other.Target);

    // Two references with the same value are different targets, so their identity is the only thing a target is seen by.
    public override int GetHashCode() => RuntimeHelpers.GetHashCode(Target);
}
