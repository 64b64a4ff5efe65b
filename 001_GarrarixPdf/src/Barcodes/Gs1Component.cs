using System.Collections.Generic;

namespace Garrarix.Pdf.Barcodes;

/// <summary>
/// Describes one component of a GS1 element value. It gives the character set, the length
/// range, whether the component is optional, and the checks that apply to it.
/// </summary>
/// <seealso cref="Gs1Component.IsFixedLength"/>
public sealed record Gs1Component(
    Gs1CharacterSet CharacterSet,
    int MinLength,
    int MaxLength,
    bool Optional,
    IReadOnlyList<string> Checks)
{
    /// <summary>
    /// Whether the component has a fixed length, that is its minimum and maximum length are equal.
    /// </summary>
    public bool IsFixedLength => MinLength == MaxLength;
}
