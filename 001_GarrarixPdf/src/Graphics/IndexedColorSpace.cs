using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Graphics;

/// <summary>
/// Indexed space: each colour is an index into a table of colours in a base space
/// (ISO 32000-2, 8.6.6.3).
/// </summary>
public sealed class IndexedColorSpace : PdfColorSpace
{
    /// <summary>Creates an indexed space over <paramref name="baseSpace"/>.</summary>
    /// <param name="baseSpace">The space of the table's colours; not a pattern or indexed space.</param>
    /// <param name="lookup">
    /// The table: one entry of one byte per component of the base space for each index, at
    /// most 256 entries.
    /// </param>
    public IndexedColorSpace(PdfColorSpace baseSpace, ReadOnlyMemory<byte> lookup)
    {
        ArgumentNullException.ThrowIfNull(baseSpace);
        if (baseSpace is PatternColorSpace or IndexedColorSpace)
        {
            throw new ArgumentException("The base of an indexed space cannot be a pattern or indexed space.", nameof(baseSpace));
        }
        var entry = baseSpace.ComponentCount;
        if (lookup.Length == 0 || lookup.Length % entry != 0 || lookup.Length / entry > 256)
        {
            throw new ArgumentException(
                $"The lookup table needs 1 to 256 entries of {entry} byte(s) each, got {lookup.Length} bytes.", nameof(lookup));
        }
        BaseSpace = baseSpace;
        Lookup = lookup;
    }

    /// <summary>The space of the table's colours.</summary>
    public PdfColorSpace BaseSpace { get; }

    /// <summary>The table of colours.</summary>
    public ReadOnlyMemory<byte> Lookup { get; }

    /// <summary>The highest index, one less than the number of entries.</summary>
    public int HighValue => Lookup.Length / BaseSpace.ComponentCount - 1;

    /// <inheritdoc />
    public override int ComponentCount => 1;

    /// <inheritdoc />
    public override PdfName Family => GraphicsNames.Indexed;

    internal override bool CanBeAlternate => false;

    /// <inheritdoc />
    public override (double Minimum, double Maximum) GetRange(int component)
    {
        ArgumentOutOfRangeException.ThrowIfNotEqual(component, 0);
        return (0, HighValue);
    }

    /// <summary>Index 0 is the colour of no ink: the table has no colour that means none.</summary>
    internal override void GetNoInk(Span<double> destination) => destination[0] = 0;

    protected internal override PdfObject CreateObject(PdfResourceWriter writer) => new PdfArray(
        GraphicsNames.Indexed, writer.WriteColorSpace(BaseSpace), PdfInteger.Of(HighValue), new PdfString(Lookup.ToArray()));
}
