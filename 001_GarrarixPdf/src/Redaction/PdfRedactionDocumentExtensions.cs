using Garrarix.Pdf.Document;
using Garrarix.Pdf.Licensing;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Redaction;

/// <summary>Two-step redaction: mark with <see cref="PdfRedactionDocumentExtensions.GetRedactionMarks"/>, then apply with <see cref="PdfRedactionDocumentExtensions.ApplyRedactions"/>.</summary>
public static class PdfRedactionDocumentExtensions
{
    /// <summary>Gets the pending redaction marks of all pages.</summary>
    public static IReadOnlyList<PdfAnnotation> GetRedactionMarks(this PdfDocument document) => PdfRedactor.Marks(document);

    /// <summary>Applies every pending mark in the document.</summary>
    [LicensedFeature(LicensedFeature.Redaction)]
    public static PdfRedactionResult ApplyRedactions(this PdfDocument document, PdfRedactionOptions options = null)
    {
        License.Require(LicensedFeature.Redaction);

        // Marks are read again at call time, so marks added after an earlier GetRedactionMarks
        // call are applied too.
        return document.ApplyRedactions(PdfRedactor.Marks(document), options);
    }

    /// <summary>Applies the given marks. All of them must belong to the document.</summary>
    [LicensedFeature(LicensedFeature.Redaction)]
    public static PdfRedactionResult ApplyRedactions(this PdfDocument document, IEnumerable<PdfAnnotation> marks, PdfRedactionOptions options = null) =>
        document.ApplyRedactions(marks, options, []);

    /// <summary>Removes embedded files, attached file references and optional content.</summary>
    [LicensedFeature(LicensedFeature.Redaction)]
    public static PdfSanitizeResult Sanitize(this PdfDocument document,
        PdfSanitizeParts parts = PdfSanitizeParts.All)
    {
        License.Require(LicensedFeature.Redaction);
        return PdfSanitizer.Sanitize(document, parts);
    }

    /// <summary>Applies the given marks and also removes the given terms.</summary>
    internal static PdfRedactionResult ApplyRedactions(this PdfDocument document,
        IEnumerable<PdfAnnotation> marks, PdfRedactionOptions options,
        IEnumerable<string> terms)
    {
        License.Require(LicensedFeature.Redaction);
        ArgumentNullException.ThrowIfNull(marks);
        // A null options value means the defaults.
        options ??= PdfRedactionOptions.Default;

        // The marks are listed once, so validation and spec building see the same marks even when
        // the sequence can be enumerated only once.
        var all = marks.ToList();
        foreach (var mark in all)
        {
            // Every mark is checked before any work starts, so one bad mark throws and leaves the
            // document unchanged.
            if (mark.Subtype != "Redact")
                throw new ArgumentException("Only redaction marks (/Redact annotations) can be applied.", nameof(marks));
            // Compared by reference, so a mark from another loaded copy of the same file is
            // rejected.
            if (!ReferenceEquals(mark.Page.Document, document))
                throw new ArgumentException("Every mark must belong to this document.", nameof(marks));
        }

        // Keyed by identity, matching the reference check above, so marks with equal contents
        // still count as separate marks.
        var consumed = new HashSet<PdfDictionary>(all.Select(m => m.Dictionary), ReferenceEqualityComparer.Instance);
        var warnings = new List<string>();
        var specs = PdfRedactor.FromMarks(all, options, warnings);
        return PdfRedactor.Apply(document, specs, options, consumed, terms, warnings);
    }
}
