using System.Globalization;

namespace Garrarix.Pdf.Objects;

/// <summary>A real number object.</summary>
public sealed class PdfReal : PdfObject, IEquatable<PdfReal>
{
    /// <summary>Creates a real object.</summary>
    public PdfReal(double value) => Value = value;

    /// <summary>The value.</summary>
    public double Value { get; }

    /// <inheritdoc />
    public override PdfObjectKind Kind => PdfObjectKind.Real;

    /// <inheritdoc />
    public bool Equals(PdfReal? other) => other is not null && other.Value.Equals(Value);

    /// <inheritdoc />
    public override bool Equals(object? obj) => obj is PdfReal other && Equals(other);

    /// <inheritdoc />
    public override int GetHashCode() => Value.GetHashCode();

    /// <inheritdoc />
    public override string ToString() => Value.ToString("R", CultureInfo.InvariantCulture);
}
