using System.Globalization;

namespace Garrarix.Pdf;

/// <summary>
/// A version of the PDF specification, as a file's header (<c>%PDF-1.7</c>) or its catalog's
/// <c>/Version</c> gives it. The default value is no version at all (<see cref="IsDefault"/>).
/// </summary>
/// <param name="Major">The major number, 1 or 2.</param>
/// <param name="Minor">The minor number.</param>
public readonly record struct PdfVersion(int Major, int Minor) : IComparable<PdfVersion>
{
    /// <summary>PDF 1.0.</summary>
    public static PdfVersion Pdf10 { get; } = new(1, 0);

    /// <summary>PDF 1.1.</summary>
    public static PdfVersion Pdf11 { get; } = new(1, 1);

    /// <summary>PDF 1.2.</summary>
    public static PdfVersion Pdf12 { get; } = new(1, 2);

    /// <summary>PDF 1.3.</summary>
    public static PdfVersion Pdf13 { get; } = new(1, 3);

    /// <summary>PDF 1.4.</summary>
    public static PdfVersion Pdf14 { get; } = new(1, 4);

    /// <summary>PDF 1.5.</summary>
    public static PdfVersion Pdf15 { get; } = new(1, 5);

    /// <summary>PDF 1.6.</summary>
    public static PdfVersion Pdf16 { get; } = new(1, 6);

    /// <summary>PDF 1.7 (ISO 32000-1).</summary>
    public static PdfVersion Pdf17 { get; } = new(1, 7);

    /// <summary>PDF 2.0 (ISO 32000-2).</summary>
    public static PdfVersion Pdf20 { get; } = new(2, 0);

    /// <summary>Whether this is the default value, which names no version.</summary>
    public bool IsDefault => Major == 0 && Minor == 0;

    /// <summary>Reads <c>1.7</c> or <c>2.0</c>: one digit, a dot, one digit.</summary>
    public static bool TryParse(string? text, out PdfVersion version)
    {
        version = default;
        if (text is not { Length: 3 } || text[1] != '.' || !char.IsAsciiDigit(text[0]) || !char.IsAsciiDigit(text[2]) || text[0] == '0')
            return false;
        version = new PdfVersion(text[0] - '0', text[2] - '0');
        return true;
    }

    /// <inheritdoc/>
    public int CompareTo(PdfVersion other) =>
        Major != other.Major ? Major.CompareTo(other.Major) : Minor.CompareTo(other.Minor);

    /// <summary>Whether <paramref name="left"/> is an earlier version than <paramref name="right"/>.</summary>
    public static bool operator <(PdfVersion left, PdfVersion right) => left.CompareTo(right) < 0;

    /// <summary>Whether <paramref name="left"/> is a later version than <paramref name="right"/>.</summary>
    public static bool operator >(PdfVersion left, PdfVersion right) => left.CompareTo(right) > 0;

    /// <summary>Whether <paramref name="left"/> is the same as or earlier than <paramref name="right"/>.</summary>
    public static bool operator <=(PdfVersion left, PdfVersion right) => left.CompareTo(right) <= 0;

    /// <summary>Whether <paramref name="left"/> is the same as or later than <paramref name="right"/>.</summary>
    public static bool operator >=(PdfVersion left, PdfVersion right) => left.CompareTo(right) >= 0;

    /// <summary>The version as the header writes it, such as <c>1.7</c>.</summary>
    public override string ToString() => string.Create(CultureInfo.InvariantCulture, $"{Major}.{Minor}");
}
