using System.Globalization;

namespace Garrarix.Pdf;

/// <summary>A PDF version, such as 1.7 or 2.0, as a file header or catalog /Version names it.</summary>
/// <param name="Major">The major version.</param>
/// <param name="Minor">The minor version.</param>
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

    /// <summary>PDF 1.5, the first with object and cross-reference streams.</summary>
    public static PdfVersion Pdf15 { get; } = new(1, 5);

    /// <summary>PDF 1.6.</summary>
    public static PdfVersion Pdf16 { get; } = new(1, 6);

    /// <summary>PDF 1.7 (ISO 32000-1).</summary>
    public static PdfVersion Pdf17 { get; } = new(1, 7);

    /// <summary>PDF 2.0 (ISO 32000-2).</summary>
    public static PdfVersion Pdf20 { get; } = new(2, 0);

    /// <summary>Whether this is the default value 0.0, which names no version.</summary>
    public bool IsDefault => Major == 0 && Minor == 0;

    /// <summary>Reads a version written <c>major.minor</c>, such as <c>1.7</c>.</summary>
    public static bool TryParse(string? text, out PdfVersion version)
    {
        version = default;
        var dot = text?.IndexOf('.') ?? -1;
        if (dot <= 0
            || !int.TryParse(text.AsSpan(0, dot), NumberStyles.None, CultureInfo.InvariantCulture, out var major)
            || !int.TryParse(text.AsSpan(dot + 1), NumberStyles.None, CultureInfo.InvariantCulture, out var minor))
            return false;
        version = new PdfVersion(major, minor);
        return true;
    }

    /// <inheritdoc />
    public int CompareTo(PdfVersion other) => Major != other.Major ? Major.CompareTo(other.Major) : Minor.CompareTo(other.Minor);

    /// <summary>Whether <paramref name="left"/> is older.</summary>
    public static bool operator <(PdfVersion left, PdfVersion right) => left.CompareTo(right) < 0;

    /// <summary>Whether <paramref name="left"/> is newer.</summary>
    public static bool operator >(PdfVersion left, PdfVersion right) => left.CompareTo(right) > 0;

    /// <summary>Whether <paramref name="left"/> is older or the same.</summary>
    public static bool operator <=(PdfVersion left, PdfVersion right) => left.CompareTo(right) <= 0;

    /// <summary>Whether <paramref name="left"/> is newer or the same.</summary>
    public static bool operator >=(PdfVersion left, PdfVersion right) => left.CompareTo(right) >= 0;

    /// <summary>The newer of two versions.</summary>
    public static PdfVersion Max(PdfVersion left, PdfVersion right) => left >= right ? left : right;

    /// <summary>The version as written in a header, such as <c>1.7</c>.</summary>
    public override string ToString() => Major.ToString(CultureInfo.InvariantCulture) + "." + Minor.ToString(CultureInfo.InvariantCulture);
}
