using Garrarix.Pdf.Document;
using Garrarix.Pdf.Licensing;

namespace Garrarix.Pdf.Conformance;

/// <summary>Validates a PDF against standards profiles.</summary>
public static class PdfValidator
{
    /// <summary>
    /// Validates a PDF against a <see cref="ValidationProfile"/>: the standard(s) plus any project-specific rules. Built-in profiles
    /// (<c>PdfValidationProfiles</c>, <c>EInvoiceProfiles</c>), standards and rules combine with <c>+</c>.
    /// </summary>
    [LicensedFeature(LicensedFeature.PdfA)]
    public static ValidationReport Validate(PdfFile file, ValidationProfile profile)
    {
        ArgumentNullException.ThrowIfNull(file);
        ArgumentNullException.ThrowIfNull(profile);
        // Returns true only when the PDF/A check is permitted solely through the e-invoicing
        // licence; in that case the file must also carry an embedded invoice.
        if (RequireLicence(profile.Standards))
            RequireEmbeddedInvoice(file);

        return Run(file, profile);
    }

    internal static ValidationReport Run(PdfFile file, ValidationProfile profile)
    {
        // At least one failure per rule must be reportable. The error names the profile because
        // the value comes from it.
        ArgumentOutOfRangeException.ThrowIfLessThan(profile.MaxFailuresPerRule, 1, nameof(profile));
        var run = new ValidationRun(file, profile.MaxFailuresPerRule, profile.IncludeRecommendations);
        // The claimed names keep first-seen order without duplicates. They include included
        // standards and the standards of custom rules, none of which are checked separately here.
        var claimed = new List<string>();
        foreach (var standard in profile.Standards)
        {
            ArgumentNullException.ThrowIfNull(standard, nameof(profile));
            if (!claimed.Contains(standard.Name))
                claimed.Add(standard.Name);
            foreach (var included in standard.Includes)
            {
                if (!claimed.Contains(included.Name))
                    claimed.Add(included.Name);
            }
            // A standard runs only when MarkChecked reports its name as new. A standard listed
            // twice, or already run as another standard's base, is therefore checked once.
            if (run.MarkChecked(standard.Name))
                standard.Check(run);
        }
        foreach (var rule in profile.Custom)
        {
            ArgumentNullException.ThrowIfNull(rule, nameof(profile));
            if (!claimed.Contains(rule.Standard))
                claimed.Add(rule.Standard);
            // Custom rules run after every standard, and each rule gets its own context over the
            // shared run.
            rule.Check(new ConformanceRuleContext(run, rule));
        }
        return new ValidationReport(claimed, [.. run.Failures], run.Truncated, run.TruncatedRequirements);
    }

    /// <summary>Validates a PDF against a single standard.</summary>
    [LicensedFeature(LicensedFeature.PdfA)]
    public static ValidationReport Validate(PdfFile file, ConformanceStandard standard)
    {
        ArgumentNullException.ThrowIfNull(file);
        ArgumentNullException.ThrowIfNull(standard);
        if (RequireLicence([standard]))
            RequireEmbeddedInvoice(file);

        return Run(file, new ValidationProfile { Standards = [standard] });
    }

    /// <summary>
    /// Validates a <see cref="PdfDocument"/> opened for editing, without reassembling it first —
    /// including a fluently built one.
    /// </summary>
    [LicensedFeature(LicensedFeature.PdfA)]
    public static ValidationReport Validate(PdfDocument document, ValidationProfile profile)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(profile);
        if (RequireLicence(profile.Standards))
            RequireEmbeddedInvoice(document.File);

        // The pages' changes are gathered into the file first, so the rules see the document as it stands.
        document.Commit();
        return Run(document.File, profile);
    }

    /// <summary>Validates raw PDF bytes.</summary>
    [LicensedFeature(LicensedFeature.PdfA)]
    public static ValidationReport Validate(ReadOnlyMemory<byte> pdf, ValidationProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        // The licence is decided before the bytes are parsed. The invoice check needs the opened
        // file, so it comes after.
        var needsInvoice = RequireLicence(profile.Standards);

        using var file = PdfFile.Open(pdf);
        if (needsInvoice)
            RequireEmbeddedInvoice(file);

        return Run(file, profile);
    }

    /// <summary>Validates a PDF asynchronously from a stream.</summary>
    [LicensedFeature(LicensedFeature.PdfA)]
    public static async Task<ValidationReport> ValidateAsync(
        Stream stream, ValidationProfile profile, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(profile);
        var needsInvoice = RequireLicence(profile.Standards);

        using var file = await PdfFile.OpenAsync(stream, cancellationToken: cancellationToken).ConfigureAwait(false);
        if (needsInvoice)
            RequireEmbeddedInvoice(file);

        return Run(file, profile);
    }

    /// <summary>Validates a PDF asynchronously from a path.</summary>
    [LicensedFeature(LicensedFeature.PdfA)]
    public static async Task<ValidationReport> ValidateAsync(
        string path, ValidationProfile profile, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(path);
        ArgumentNullException.ThrowIfNull(profile);
        var needsInvoice = RequireLicence(profile.Standards);

        using var file = await PdfFile.OpenAsync(path, cancellationToken: cancellationToken).ConfigureAwait(false);
        if (needsInvoice)
            RequireEmbeddedInvoice(file);

        return Run(file, profile);
    }

    /// <summary>Checks the licence for the requested standards; returns true when PDF/A checking is allowed only through the
    /// e-invoicing licence, so the file must carry an embedded invoice.</summary>
    private static bool RequireLicence(IEnumerable<ConformanceStandard> standards)
    {
        var asksPdfA = false;
        // This starts true, so it ends false only if some requested PDF/A standard is not part 3.
        // For example, PDF/A-3b plus PDF/X-4 stays true, but PDF/A-1b plus PDF/A-3b does not.
        var allPartThree = true;
        foreach (var standard in standards)
        {
            if (standard is PdfAConformance pdfA)
            {
                asksPdfA = true;
                allPartThree &= pdfA.Part == 3;
            }
        }
        // Without a PDF/A request, or with the full PDF/A licence, nothing more is required.
        if (!asksPdfA || License.IsEnabled(LicensedFeature.PdfA))
            return false;

        // PDF/A-3 exists to carry structured data, and e-invoice validation is what needs that to be structured — the two are one
        // feature (see LicensedFeature). But only when that is what is being asked: PDF/A-1 takes no attachments, so an e-invoicing
        // licence cannot mint an invoice out of it.
        if (allPartThree && License.IsEnabled(LicensedFeature.EInvoicing))
            return true;

        // This is reached when a non-part-3 PDF/A is requested or e-invoicing is not enabled.
        License.Require(LicensedFeature.PdfA);
        return false;
    }

    private static void RequireEmbeddedInvoice(PdfFile file)
    {
        // Without a detected invoice, the e-invoicing route does not apply, so the PDF/A licence
        // is required after all.
        if (!EmbeddedInvoiceDetector.HasInvoice(file))
            License.Require(LicensedFeature.PdfA);
    }
}
