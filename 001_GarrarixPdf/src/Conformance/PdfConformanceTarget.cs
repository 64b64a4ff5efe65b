using System;
using System.Collections.Generic;
using System.Linq;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Conformance;

/// <summary>
/// Declares a document's conformance target. Declaring a target attaches a guard which checks file
/// specifications against the targets' rules, throwing <see cref="PdfConformanceException"/> when
/// one fails. A document has at most one PDF/A level and one PDF/UA part as its target.
/// </summary>
public static class PdfConformanceTarget
{
    /// <summary>Gives the document a conformance target. Declaring a target attaches a guard which
    /// checks file specifications against the targets' rules, throwing
    /// <see cref="PdfConformanceException"/> when one fails. Declaring no standard removes the
    /// guard.</summary>
    public static void SetConformanceTarget(this PdfDocument document, params IEnumerable<ConformanceStandard> standards)
    {
        // Both arguments are checked before anything changes, so a bad call leaves any existing
        // guard in place.
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(standards);
        List<ConformanceStandard> list = [];
        foreach (ConformanceStandard standard in standards)
        {
            ArgumentNullException.ThrowIfNull(standard, nameof(standards));
            // A standard given twice is kept once rather than being treated as a conflict.
            if (list.Contains(standard)) continue;
            // A second, different PDF/A level or PDF/UA part throws, and the message names the one
            // accepted earlier.
            if (standard is PdfAConformance && list.Exists(s => s is PdfAConformance)
                || standard is PdfUaConformance && list.Exists(s => s is PdfUaConformance))
                throw new ArgumentException($"A document has at most one PDF/A level and one PDF/UA part as its target; {standard.Name} conflicts with {list.First(s => s.GetType() == standard.GetType()).Name}.", nameof(standards));
            list.Add(standard);
        }
        // An empty list stores no guard, so declaring nothing removes any earlier target.
        document.AttachmentGuard = list.Count == 0 ? null : new Guard(list);
    }

    /// <summary>The conformance standards a document is declared to target — the ones given to
    /// <see cref="SetConformanceTarget"/> — or empty if none has been declared.</summary>
    public static IReadOnlyList<ConformanceStandard> GetConformanceTarget(this PdfDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        // With no guard, or a guard of another kind, no standards are reported.
        return document.AttachmentGuard is Guard guard ? guard.Standards : Array.Empty<ConformanceStandard>();
    }

    private sealed class Guard : IAttachmentGuard
    {
        public Guard(IReadOnlyList<ConformanceStandard> standards) => Standards = standards;

        public IReadOnlyList<ConformanceStandard> Standards { get; }

        /// <summary>
        /// Only a PDF/A part 3 target makes associated files required.
        /// </summary>
        public bool RequiresAssociatedFiles => Standards.Any(s => s is PdfAConformance { Part: 3 });

        public void Check(PdfDocument document, PdfReference specification)
        {
            // A reference that does not resolve to a dictionary is not checked.
            if (specification.Resolve() is PdfDictionary spec)
                Check(document, spec, specification.Id);
        }

        public void Check(PdfDocument document, PdfDictionary spec, PdfObjectId? id)
        {
            // Each check starts a fresh run, so failures from one specification never carry into
            // the next.
            var run = new ValidationRun(document.File, 100, false);
            foreach (ConformanceStandard standard in Standards)
            {
                if (standard is PdfAConformance pdfA) PdfARules.CheckFileSpecification(run, pdfA, spec, id, true);
                else if (standard is PdfUaConformance pdfUa) PdfUaRules.CheckFileSpecification(run, pdfUa, spec, id, true);
            }
            // One exception is thrown after every standard has been checked, so the report holds
            // all failures and names all declared standards.
            if (run.Failures.Count > 0)
                throw new PdfConformanceException(new ValidationReport(
                    Standards.Select(s => s.Name).ToList(),
                    run.Failures.ToArray(),
                    run.Truncated, run.TruncatedRequirements));
        }
    }
}
