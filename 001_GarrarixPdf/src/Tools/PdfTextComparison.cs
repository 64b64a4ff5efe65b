using System.Globalization;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Extract;
using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Tools;

/// <summary>What became of a run of text between two document copies.</summary>
public enum PdfTextChangeKind
{
    /// <summary>Text that appears only in the later copy.</summary>
    Inserted,

    /// <summary>Text that appears only in the earlier copy.</summary>
    Deleted,

    /// <summary>Text the two copies spell differently.</summary>
    Changed,
}

/// <summary>One run of changed text.</summary>
/// <remarks>Record with init-only members: copy and override with a record expression. The
/// positional constructor populates every member.</remarks>
public sealed record PdfTextChange(
    PdfTextChangeKind Kind,
    string Before,
    string After,
    int PageBefore,
    int PageAfter,
    IReadOnlyList<PdfRectangle> BoundsBefore,
    IReadOnlyList<PdfRectangle> BoundsAfter)
{
    /// <summary>The page the change is read on: the earlier copy's, except for text that only the
    /// later copy carries.</summary>
    public int Page => Kind is PdfTextChangeKind.Inserted ? PageAfter : PageBefore;

    /// <summary>A one-line reading of the change, page first.</summary>
    public override string ToString() => Kind switch
    {
        PdfTextChangeKind.Inserted => string.Create(CultureInfo.InvariantCulture,
            $"p{Page}: inserted '{After}'"),
        PdfTextChangeKind.Deleted => string.Create(CultureInfo.InvariantCulture,
            $"p{Page}: deleted '{Before}'"),
        _ => string.Create(CultureInfo.InvariantCulture,
            $"p{Page}: '{Before}' -> '{After}'"),
    };
}

/// <summary>Folding choices of the text comparison.</summary>
/// <remarks>Record with init-only members: copy and override with a record expression.</remarks>
public sealed record PdfTextCompareOptions
{
    /// <summary>Gets whether letter case folds away; default off, a case change being a change.</summary>
    public bool IgnoreCase { get; init; }

    /// <summary>Gets whether punctuation is ignored in the comparison; default off.</summary>
    public bool IgnorePunctuation { get; init; }

    /// <summary>
    /// Gets the edit limit of the comparison; 4000 by default.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">The value is negative.</exception>
    public int MaxEdits
    {
        get;
        // The check runs when the options are built, so a record expression with a negative value
        // throws at that point, not during a comparison.
        init
        {
            // Zero is accepted, and only negative values are rejected.
            ArgumentOutOfRangeException.ThrowIfNegative(value);
            field = value;
        }
    } = 4000;
}
