namespace Garrarix.Pdf.Graphics;

/// <summary>
/// Options for parsing a path from text.
/// </summary>
/// <remarks>
/// Setting either member limits the work done on untrusted path text. Limits must not be
/// negative.
/// </remarks>
public sealed record PdfPathParseOptions
{
    /// <summary>
    /// Gets the maximum number of segments (path operations) the parsed path may contain, or
    /// <see langword="null"/> for no limit.
    /// </summary>
    public int? MaxSegments { get; init; }

    /// <summary>
    /// Gets the maximum total length of the text, or <see langword="null"/> for no limit.
    /// </summary>
    public int? MaxLength { get; init; }

    internal void Validate()
    {
        // The property pattern lets null, meaning no limit, through; only a negative value throws.
        // Zero is accepted for both limits.
        if (MaxSegments is < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(MaxSegments), MaxSegments, "Must not be negative.");
        }

        if (MaxLength is < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(MaxLength), MaxLength, "Must not be negative.");
        }
    }
}
