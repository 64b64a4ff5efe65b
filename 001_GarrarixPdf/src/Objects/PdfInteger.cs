using System.Globalization;

namespace Garrarix.Pdf.Objects;

/// <summary>An integer object. Small values are shared.</summary>
public sealed class PdfInteger : PdfObject, IEquatable<PdfInteger>
{
    private static readonly PdfInteger[] Small = CreateSmall();

    /// <summary>Creates an integer object.</summary>
    public PdfInteger(long value) => Value = value;

    /// <summary>The value.</summary>
    public long Value { get; }

    /// <inheritdoc />
    public override PdfObjectKind Kind => PdfObjectKind.Integer;

    /// <summary>The object for <paramref name="value"/>, shared for values from -1 to 1024.</summary>
    public static PdfInteger Of(long value) => value is >= -1 and <= 1024 ? Small[value + 1] : new PdfInteger(value);

    private static PdfInteger[] CreateSmall()
    {
        var values = new PdfInteger[1026];
        for (var i = 0; i < values.Length; i++)
            values[i] = new PdfInteger(i - 1);
        return values;
    }

    /// <inheritdoc />
    public bool Equals(PdfInteger? other) => other is not null && other.Value == Value;

    /// <inheritdoc />
    public override bool Equals(object? obj) => obj is PdfInteger other && Equals(other);

    /// <inheritdoc />
    public override int GetHashCode() => Value.GetHashCode();

    /// <inheritdoc />
    public override string ToString() => Value.ToString(CultureInfo.InvariantCulture);
}
