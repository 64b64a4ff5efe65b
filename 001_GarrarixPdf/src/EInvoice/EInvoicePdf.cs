using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Garrarix.Pdf.Conformance;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Licensing;

namespace Garrarix.Pdf.EInvoice;

/// <summary>
/// <para>The single-call hybrid e-invoice.</para>
/// <para>
/// A ZUGFeRD, Factur-X or XRechnung hybrid invoice is one PDF/A-3 file: the visible invoice, with the
/// CII XML of the same invoice attached under the profile's file name and relationship. A Peppol BIS
/// Billing 3 invoice is plain UBL XML and has no PDF form, and an EN 16931-1:2026 invoice has no PDF
/// profile yet; write either with <see cref="EInvoiceXml.Write"/>.
/// </para>
/// <para>
/// The invoice is validated against the profile's rules at the guideline it is written at, and the
/// attached CII XML against the schemas; with <see cref="EInvoicePdfOptions.Validate"/> set, any
/// violation throws. The visible pages can be checked against the invoice as well. The embedded XML
/// is what <see cref="EInvoiceXml.Write"/> produces for the same invoice and profile.
/// </para>
/// <para>
/// The result carries the PDF/A file, the attached XML, the validation result, the conversion and the
/// visible-check result.
/// </para>
/// </summary>
public static class EInvoicePdf
{
    /// <summary>
    /// A PDF/A-3 hybrid invoice from a PDF. See the <see cref="EInvoicePdf"/> type comment for the
    /// invoice, the profile and the conformance.
    /// </summary>
    [LicensedFeature(LicensedFeature.EInvoicing)]
    public static EInvoicePdfResult Create(
        ReadOnlyMemory<byte> pdf, Invoice invoice, EInvoiceProfile profile,
        EInvoicePdfOptions? options = null)
    {
        return CreateCore(pdf, invoice, profile, null, options);
    }

    /// <summary>
    /// A PDF/A-3 hybrid invoice under a profile definition, from a PDF. The definition must have a PDF
    /// form with CII XML. A definition that is the registry's own for its base profile is written as
    /// that base profile.
    /// </summary>
    [LicensedFeature(LicensedFeature.EInvoicing)]
    public static EInvoicePdfResult Create(
        ReadOnlyMemory<byte> pdf, Invoice invoice, EInvoiceProfileDefinition profile,
        EInvoicePdfOptions? options = null)
    {
        // The license is checked before the argument checks, so an unlicensed caller gets the
        // license error even when the arguments are invalid.
        License.Require(LicensedFeature.EInvoicing);
        ArgumentNullException.ThrowIfNull(profile);
        // The definition needs both a PDF form and CII support; a definition that only supports
        // UBL is refused here.
        if (!profile.HasPdfForm || !profile.Supports(EInvoiceSyntax.Cii))
        {
            throw new ArgumentException(
                "The e-invoice profile '" + profile.Id + "' has no PDF form with CII XML.", nameof(profile));
        }
        // A definition counts as the base only when it is the very instance the registry holds for
        // that base, by reference; an equal copy is still written as a custom definition. Peppol
        // is ruled out before the lookup, so a Peppol-based definition keeps its definition and is
        // refused in CreateCore.
        var definitionIsBase = profile.BaseProfile != EInvoiceProfile.Peppol
            && EInvoiceProfileRegistry.Default.TryGet(
                EInvoiceProfileRegistry.IdOf(profile.BaseProfile), out var baseProfile)
            && ReferenceEquals(baseProfile, profile);
        return CreateCore(pdf, invoice, profile.BaseProfile, definitionIsBase ? null : profile, options);
    }

    /// <summary>
    /// A custom definition's PDF form is its base's, except that a profile whose base is 2026 declared
    /// the base's guideline over its own so a 2022 writer beside it could not contradict that
    /// declaration.
    /// </summary>
    private static EInvoiceProfileDefinition PdfFormOf(EInvoiceProfileDefinition definition)
    {
        // The pattern binds before the &&, so this reads as (2026 base) && (lookup found). When
        // the base lookup fails, the definition is returned unchanged.
        if (definition.BaseProfile is EInvoiceProfile.En16931_2026
            or EInvoiceProfile.XRechnung3_0_2026
            && EInvoiceProfileRegistry.Default.TryGet(
                EInvoiceProfileRegistry.IdOf(definition.BaseProfile), out var baseProfile))
        {
            // The with expression returns a copy, so the caller's definition keeps its own
            // guideline.
            return definition with { GuidelineId = baseProfile.GuidelineId };
        }
        return definition;
    }

    private static EInvoicePdfResult CreateCore(
        ReadOnlyMemory<byte> pdf, Invoice invoice, EInvoiceProfile profile, EInvoiceProfileDefinition? definition,
        EInvoicePdfOptions? options)
    {
        // Licensed before the source is opened or a conversion is made: a write with no grant reveals
        // neither the invoice's validation results nor the CII nor the conversion's size.
        License.Require(LicensedFeature.EInvoicing);
        ArgumentNullException.ThrowIfNull(invoice);
        // A null options value means the defaults, including their validation and visible-check
        // settings.
        options ??= EInvoicePdfOptions.Default;
        if (profile == EInvoiceProfile.Peppol)
        {
            throw new ArgumentException(
                "A Peppol BIS Billing 3 invoice is sent as plain UBL XML and has no PDF form; use Peppol.Write.",
                nameof(profile));
        }
        if (invoice.Edition != En16931Edition.V2017)
        {
            throw new ArgumentException(
                "ZUGFeRD, Factur-X and XRechnung have no profile for EN 16931-1:2026 yet; write a "
                    + "2026 invoice as XML with EInvoiceXml.Write.",
                nameof(invoice));
        }
        // Any PDF/A-3 conformance level is accepted; every other part is refused before validation
        // runs.
        if (options.Conformance.Part != 3)
        {
            throw new ArgumentException(
                "ZUGFeRD and Factur-X files are PDF/A-3; " + options.Conformance.Name + " is not.",
                nameof(options));
        }

        // The invoice is validated at the guideline the CII is written at.
        var xmlInvoice = invoice with
        {
            SpecificationId = EInvoiceXml.WrittenGuidelineId(
                invoice, profile, definition is null ? null : PdfFormOf(definition)),
        };
        var result = definition is null
            ? EInvoiceValidator.Validate(xmlInvoice, profile, EInvoiceValidationMode.Writing, options.Validation)
            : EInvoiceValidator.Validate(
                xmlInvoice, definition, EInvoiceValidationMode.Writing, options.Validation,
                EInvoiceSyntax.Cii);

        // The CII version restriction is appended to the rule violations before the strict check,
        // so it can make a strict write throw as well.
        var ciiRestriction = EInvoiceXml.CiiD16BCheck(
            invoice, profile, definition?.GuidelineId,
            definition is null ? null : EInvoiceXml.CiiVersionOf(definition));
        if (ciiRestriction is not null)
        {
            result = new EInvoiceValidationResult(result.Profile,
                [.. result.Violations, ciiRestriction],
                result.RulePacks, result.UncoveredRulePacks, result.RulePackNotice);
        }
        // In either mode: a lenient write names its non-conformance on the result, where a strict one
        // wraps the same result in the exception.
        if (options.Validate)
        {
            // A strict write throws here, before any XML is written or the source PDF is opened.
            result.ThrowIfInvalid();
        }

        var xml = definition is null
            ? EInvoiceXml.Write(invoice, profile, EInvoiceSyntax.Cii, validate: false)
            : EInvoiceXml.Write(
                invoice, PdfFormOf(definition), EInvoiceSyntax.Cii, validate: false);
        // The schemas check the XML bytes that are actually embedded, so a problem the rule packs
        // miss still reaches the result.
        var schemaProblems = EInvoiceSchemas.Validate(xml);
        if (schemaProblems.Count > 0)
        {
            // Schema problems are listed ahead of the rule violations, and the result is rebuilt
            // only when there are any.
            result = new EInvoiceValidationResult(profile,
                [.. schemaProblems, .. result.Violations],
                result.RulePacks,
                result.UncoveredRulePacks,
                result.RulePackNotice);
            if (options.Validate)
            {
                result.ThrowIfInvalid();
            }
        }

        var preset = definition is null
            ? AttachmentPresets.EInvoicePreset(profile)
            : AttachmentPreset(definition);
        VisibleCheckResult? visibleCheck = null;
        byte[] bytes;
        // The attachment's name must not clash with one the source already has, and the visible pages
        // are checked before the attachment is added.
        using (var source = Garrarix.Pdf.Document.PdfDocument.Open(pdf))
        {
            // A clashing name is refused before the visible check, so the caller gets the argument
            // error whatever the check mode is.
            if (source.Attachments.Contains(preset.DefaultFileName))
            {
                throw new ArgumentException(
                    "The PDF already has an attachment named " + preset.DefaultFileName + ".",
                    nameof(pdf));
            }
            if (options.VisibleCheck != VisibleCheckMode.Off)
            {
                // The check runs on the source before the attachment is added, so it only sees the
                // visible pages.
                visibleCheck = EInvoiceVisibleCheck.CheckCore(source, invoice);
                // Only Fail throws; any other mode that is not Off keeps the check result on the
                // returned value.
                if (options.VisibleCheck == VisibleCheckMode.Fail && !visibleCheck.IsConsistent)
                {
                    throw new EInvoiceValidationException(new EInvoiceValidationResult(
                        profile, visibleCheck.ToViolations(EInvoiceSeverity.Fatal),
                        null, null, null));
                }
            }

            // The dates are the issue date midnight UTC, so the bytes are the same wherever the
            // machine is.
            var issued = invoice.IssueDate;
            var modified = new DateTimeOffset(issued.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero);
            var attachment = new Attachment
            {
                Name = preset.DefaultFileName,
                Content = AttachmentContent.FromBytes(xml),
                MimeType = preset.MimeType,
                Relationship = preset.Relationship,
                Description = options.Description ?? preset.DefaultDescription,
                Modified = modified,
                Preset = preset,
            };
            source.Attachments.Add(attachment);
            // The bytes are taken inside the using block, after the attachment is added and before
            // the source is disposed.
            bytes = source.ToArray();
        }

        // The conversion runs on the file that already holds the attachment. The preset's XMP
        // properties follow the caller's, so both sets are kept.
        var conversion = PdfA.ConvertCore(bytes, options.Conformance, options.Conversion with
        {
            XmpProperties = [.. options.Conversion.XmpProperties, .. preset.XmpProperties],
        });
        return new EInvoicePdfResult(profile, conversion.Data, xml, result, conversion, visibleCheck, definition);
    }

    /// <inheritdoc cref="Create(ReadOnlyMemory{byte}, Invoice, EInvoiceProfile, EInvoicePdfOptions?)"/>
    [LicensedFeature(LicensedFeature.EInvoicing)]
    public static async Task<EInvoicePdfResult> CreateAsync(
        Stream pdf, Invoice invoice, EInvoiceProfile profile,
        EInvoicePdfOptions? options = null, CancellationToken cancellationToken = default)
    {
        License.Require(LicensedFeature.EInvoicing);
        ArgumentNullException.ThrowIfNull(pdf);
        // Licensed before the source is buffered: an unlicensed caller reads none of it, and the
        // bytes and the exceptions are the sync method's exactly.
        using var buffer = new MemoryStream();
        await pdf.CopyToAsync(buffer, cancellationToken).ConfigureAwait(false);
        // GetBuffer avoids copying the data, and the slice is cut to Length because the buffer's
        // capacity can be larger than what was written.
        return Create(buffer.GetBuffer().AsMemory(0, (int)buffer.Length), invoice, profile, options);
    }

    /// <inheritdoc cref="Create(ReadOnlyMemory{byte}, Invoice, EInvoiceProfileDefinition, EInvoicePdfOptions?)"/>
    [LicensedFeature(LicensedFeature.EInvoicing)]
    public static async Task<EInvoicePdfResult> CreateAsync(
        Stream pdf, Invoice invoice, EInvoiceProfileDefinition profile,
        EInvoicePdfOptions? options = null, CancellationToken cancellationToken = default)
    {
        License.Require(LicensedFeature.EInvoicing);
        ArgumentNullException.ThrowIfNull(pdf);
        // The definition is null-checked before buffering, so a null profile never reads the
        // stream.
        ArgumentNullException.ThrowIfNull(profile);
        using var buffer = new MemoryStream();
        await pdf.CopyToAsync(buffer, cancellationToken).ConfigureAwait(false);
        return Create(buffer.GetBuffer().AsMemory(0, (int)buffer.Length), invoice, profile, options);
    }

    /// <summary>The XMP the attachment must be described in; written for every hybrid by itself.</summary>
    public static IReadOnlyList<AttachmentXmpProperty> XmpProperties(EInvoiceProfile profile) =>
        AttachmentPresets.EInvoicePreset(profile).XmpProperties;

    /// <summary>The XMP a custom definition's attachment is described in.</summary>
    /// <exception cref="ArgumentException">The definition has no PDF form (see <see cref="EInvoiceProfileDefinition.HasPdfForm"/>).</exception>
    public static IReadOnlyList<AttachmentXmpProperty> XmpProperties(EInvoiceProfileDefinition profile) =>
        AttachmentPreset(profile).XmpProperties;

    /// <summary>
    /// The hybrid attachment's preset, taken from the definition as declared rather than from the
    /// base profile's fixed name.
    /// </summary>
    /// <param name="profile">The custom PDF form to write or read.</param>
    /// <returns>The base profile's preset under the definition's file name and relationship.</returns>
    /// <exception cref="ArgumentException">The definition has no PDF form (see <see cref="EInvoiceProfileDefinition.HasPdfForm"/>).</exception>
    public static IAttachmentPreset AttachmentPreset(EInvoiceProfileDefinition profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        // A PDF form needs both a file name and a relationship; if either is null, the definition
        // is refused.
        if (profile.FileName is not { } fileName || profile.Relationship is not { } relationship)
        {
            throw new ArgumentException(
                "The e-invoice profile '" + profile.Id + "' has no PDF form.", nameof(profile));
        }
        return AttachmentPresets.EInvoicePreset(profile.BaseProfile, fileName, relationship);
    }
}
