using System.Xml;
using System.Xml.Linq;
using Garrarix.Pdf.Licensing;

using DocumentProfile = Garrarix.Pdf.Document.EInvoiceProfile;

namespace Garrarix.Pdf.EInvoice;

/// <summary>
/// Writes and reads the standard e-invoice XML syntaxes.
/// </summary>
[LicensedFeature(LicensedFeature.EInvoicing)]
public static class EInvoiceXml
{
    /// <summary>The largest XML document in characters (50,000,000, about 100 MB of UTF-16) that <see cref="Read(System.ReadOnlyMemory{byte})"/> accepts.</summary>
    public const int MaxXmlCharacters = 50_000_000;

    /// <summary>The deepest element nesting <see cref="Read(System.ReadOnlyMemory{byte})"/> accepts.</summary>
    public const int MaxXmlDepth = 64;

    /// <summary>The most elements <see cref="Read(System.ReadOnlyMemory{byte})"/> accepts.</summary>
    public const int MaxXmlNodes = 2_000_000;

    /// <summary>
    /// Rule identifier carried by the fatal violation that CiiD16BCheck raises.
    /// </summary>
    internal const string CiiD16BRule = "GARRARIX-CII-D16B";

    /// <summary>
    /// Writes an invoice as a Cross Industry Invoice (the syntax of Factur-X and ZUGFeRD), as UBL or as ebInterface.
    /// </summary>
    /// <param name="invoice">The invoice.</param>
    /// <param name="profile">The profile to write it for.</param>
    /// <param name="syntax">The syntax.</param>
    /// <param name="validate">
    /// <see langword="true"/> to gate the write on the profile's rules and
    /// on the official schemas, throwing <see cref="EInvoiceValidationException"/> on any problem; <see langword="false"/>
    /// to emit exactly the declared fields.
    /// </param>
    /// <returns>The XML document as UTF-8.</returns>
    public static byte[] Write(Invoice invoice, DocumentProfile profile, EInvoiceSyntax syntax = EInvoiceSyntax.Cii, bool validate = true)
        => WriteCore(invoice, profile, syntax, validate, guidelineId: null, businessProcess: null);

    /// <summary>
    /// Writes an invoice for a profile registered in <see cref="EInvoiceProfileRegistry"/>.
    /// </summary>
    /// <param name="invoice">The invoice.</param>
    /// <param name="profile">The profile.</param>
    /// <param name="syntax">The syntax.</param>
    /// <param name="validate">See the <see cref="DocumentProfile"/> overload.</param>
    /// <returns>The XML document as UTF-8.</returns>
    public static byte[] Write(Invoice invoice, EInvoiceProfileDefinition profile, EInvoiceSyntax syntax = EInvoiceSyntax.Cii, bool validate = true)
        => Write(invoice, profile, syntax, validate, validation: null);

    internal static byte[] Write(Invoice invoice, EInvoiceProfileDefinition profile, EInvoiceSyntax syntax, bool validate, EInvoiceValidationOptions? validation)
    {
        License.Require(LicensedFeature.EInvoicing);
        ArgumentNullException.ThrowIfNull(invoice);
        ArgumentNullException.ThrowIfNull(profile);
        if (!profile.Supports(syntax))
        {
            throw new ArgumentException(
                $"The e-invoice profile '{profile.Id}' is defined for {string.Join(", ", profile.Syntaxes)}, " +
                $"not for {EInvoiceProfileRegistry.SyntaxName(syntax)}.",
                nameof(syntax));
        }

        // Peppol writes the business process itself; a different value in the invoice is a correction to make first.
        if (string.Equals(profile.BusinessProcess, "urn:fdc:peppol.eu:2017:poacc:selfbilling:01:1.0", StringComparison.Ordinal)
            && invoice.BusinessProcess is { } businessProcess
            && !string.Equals(businessProcess.Trim(), "urn:fdc:peppol.eu:2017:poacc:selfbilling:01:1.0", StringComparison.Ordinal))
        {
            throw new ArgumentException(
                $"The e-invoice profile '{profile.Id}' writes the business process (BT-23) urn:fdc:peppol.eu:2017:poacc:selfbilling:01:1.0; " +
                $"the invoice sets '{businessProcess}'. Leave it unset.",
                nameof(invoice));
        }

        // A profile that keeps its base's specification identifier is written as the base; its CII version is passed on
        // only where it differs from the registered base profile's.
        if (string.Equals(profile.GuidelineId, EInvoiceProfiles.GuidelineId(profile.BaseProfile), StringComparison.Ordinal))
        {
            // Suppose the base profile and this profile are both bound to D16B. The version
            // becomes null, so the writer falls back to the base profile's own CII version. Only a
            // differing version, such as D22B over a D16B base, is passed on.
            var version = CiiVersionOf(profile);
            if (EInvoiceProfileRegistry.Default.TryGet(EInvoiceProfileRegistry.IdOf(profile.BaseProfile), out var basePinned)
                && string.Equals(version, CiiVersionOf(basePinned), StringComparison.Ordinal))
            {
                version = null;
            }
            return WriteCore(invoice, profile.BaseProfile, syntax, validate, guidelineId: null, profile.BusinessProcess, version,
                definition: profile, validation);
        }

        // A profile's own specification identifier names EN 16931-1:2017.
        if (invoice.Edition != En16931Edition.V2017)
        {
            throw new ArgumentException(
                $"The e-invoice profile '{profile.Id}' has the specification identifier '{profile.GuidelineId}', which names EN 16931-1:2017; " +
                $"write a 2017 invoice with it.",
                nameof(invoice));
        }
        return WriteCore(invoice, profile.BaseProfile, syntax, validate, profile.GuidelineId, profile.BusinessProcess, CiiVersionOf(profile),
            definition: profile, validation);
    }

    /// <summary>The named CII version declared in the profile's syntax binding, or <see langword="null"/> when the profile has no CII binding.</summary>
    internal static string? CiiVersionOf(EInvoiceProfileDefinition profile)
    {
        foreach (var syntax in profile.Syntaxes)
        {
            if (syntax.Syntax == EInvoiceSyntax.Cii)
            {
                // Trimmed and case-insensitive, so " d16b " gives "D16B". Every other declared CII
                // version, whatever its text, is written as "D22B".
                return string.Equals(syntax.Version.Trim(), "D16B", StringComparison.OrdinalIgnoreCase)
                    ? "D16B"
                    : "D22B";
            }
        }
        return null;
    }

    // D16B carries one preceding invoice reference; more than one is a fatal rule rather than a silent loss.
    internal static EInvoiceRuleViolation? CiiD16BCheck(Invoice invoice, DocumentProfile profile, string? guidelineId, string? ciiVersion = null)
    {
        // Zero or one preceding reference returns before the binding is consulted, because D16B
        // can carry one reference.
        if (invoice.PrecedingInvoices.Count <= 1 || !CiiWriter.IsD16B(invoice, profile, guidelineId, ciiVersion))
        {
            return null;
        }
        return new EInvoiceRuleViolation(
            CiiD16BRule,
            EInvoiceSeverity.Fatal,
            $"The invoice has {invoice.PrecedingInvoices.Count} preceding invoice references (BG-3), but this profile is bound to CII D16B, which carries one; only the first " +
            $"would be written. Write it as UBL, or in a profile bound to CII D22B, such as EXTENDED-CTC-FR.");
    }

    // Profile violations, then the syntax rule sets, all in one list.
    internal static EInvoiceValidationResult Check(Invoice invoice, EInvoiceProfileDefinition profile, EInvoiceSyntax syntax, EInvoiceValidationOptions? validation = null)
    {
        if (!string.Equals(profile.GuidelineId, EInvoiceProfiles.GuidelineId(profile.BaseProfile), StringComparison.Ordinal))
        {
            // A profile with its own specification identifier is checked with that identifier and
            // its CII version. A profile sharing its base's identifier is checked as the base,
            // with neither.
            return CheckCore(invoice, profile.BaseProfile, syntax, profile.GuidelineId, CiiVersionOf(profile), businessProcess: null, profile, validation);
        }
        return CheckCore(invoice, profile.BaseProfile, syntax, guidelineId: null, ciiVersion: null, businessProcess: null, profile, validation);
    }

    // The specification identifier an invoice is written with, by its edition: a 2026 invoice writes the profile's default
    // identifier for every profile but EN 16931.
    internal static string WrittenGuidelineId(Invoice invoice, DocumentProfile profile, EInvoiceProfileDefinition? definition)
    {
        if (definition is null)
        {
            return EInvoiceProfiles.GuidelineId(profile, invoice.Edition);
        }
        // A custom profile writes its own identifier regardless of edition: that declaration is the whole point of it.
        if (!string.Equals(definition.GuidelineId, EInvoiceProfiles.GuidelineId(definition.BaseProfile), StringComparison.Ordinal))
        {
            return definition.GuidelineId;
        }
        // A 2026 invoice written for XRechnung or Peppol takes the identifier without an edition.
        // Only EN 16931 takes the edition-specific one.
        return invoice.Edition is En16931Edition.V2026 && profile != DocumentProfile.EN16931
            ? EInvoiceProfiles.GuidelineId(profile)
            : EInvoiceProfiles.GuidelineId(profile, invoice.Edition);
    }

    private static EInvoiceValidationResult CheckCore(Invoice invoice, DocumentProfile profile, EInvoiceSyntax syntax, string? guidelineId, string? ciiVersion, string? businessProcess = null, EInvoiceProfileDefinition? definition = null, EInvoiceValidationOptions? validation = null)
    {
        // The validated copy carries the business process and the identifier the document is written with; the caller's invoice is untouched.
        var written = invoice;
        // A business process already set on the invoice is kept. The profile's value only fills an
        // empty BT-23, so what is validated matches what the writer emits.
        if (written.BusinessProcess is null && businessProcess is not null)
        {
            written = written with { BusinessProcess = businessProcess };
        }
        // Takes its edition from the caller's invoice. The copy differs only in BT-23 and the
        // specification identifier, so the result is the same.
        var targetGuideline = WrittenGuidelineId(invoice, profile, definition);
        if (!string.Equals(written.SpecificationId, targetGuideline, StringComparison.Ordinal))
        {
            written = written with { SpecificationId = targetGuideline };
        }
        var result = definition is null
            ? EInvoiceValidator.Validate(written, profile, EInvoiceValidationMode.Writing, validation)
            : EInvoiceValidator.Validate(written, definition, EInvoiceValidationMode.Writing, validation, syntax);
        if (syntax is EInvoiceSyntax.EbInterface)
        {
            var syntaxRules = EbInterfaceRules.Check(invoice);
            if (syntaxRules is not null && syntaxRules.Count > 0)
            {
                result = new EInvoiceValidationResult(
                    result.Profile, [.. result.Violations, .. syntaxRules], result.RulePacks, result.UncoveredRulePacks, result.RulePackNotice);
            }
        }
        if (syntax is EInvoiceSyntax.Cii)
        {
            // A fatal rule, not a schema error: the CII schema cannot see an unwritable reference.
            if (CiiD16BCheck(invoice, profile, guidelineId, ciiVersion) is { } unwritableReferences)
            {
                // Appended to the validator's violations, so one result lists profile rules and
                // the D16B limit together.
                result = new EInvoiceValidationResult(
                    result.Profile, [.. result.Violations, unwritableReferences], result.RulePacks, result.UncoveredRulePacks, result.RulePackNotice);
            }
        }
        if (syntax is EInvoiceSyntax.Ubl && profile is DocumentProfile.Extended)
        {
            var extendedRules = UblWriter.ExtendedCheck(invoice);
            if (extendedRules is not null && extendedRules.Count > 0)
            {
                result = new EInvoiceValidationResult(
                    result.Profile, [.. result.Violations, .. extendedRules], result.RulePacks, result.UncoveredRulePacks, result.RulePackNotice);
            }
        }
        return result;
    }

    private static byte[] WriteCore(Invoice invoice, DocumentProfile profile, EInvoiceSyntax syntax, bool validate, string? guidelineId, string? businessProcess, string? ciiVersion = null, EInvoiceProfileDefinition? definition = null, EInvoiceValidationOptions? validation = null)
    {
        License.Require(LicensedFeature.EInvoicing);
        ArgumentNullException.ThrowIfNull(invoice);

        EInvoiceProfiles.GuidelineId(profile);

        // UBL is accepted for EN 16931, XRechnung and Peppol, and for Extended only through a
        // registered definition that lists UBL. The DocumentProfile overload passes no definition,
        // so Extended with UBL always throws there.
        if (syntax is EInvoiceSyntax.Ubl && profile is not (DocumentProfile.EN16931 or DocumentProfile.XRechnung or DocumentProfile.Peppol)
            && (profile is not DocumentProfile.Extended || definition is null || !definition.Supports(EInvoiceSyntax.Ubl)))
        {
            throw new ArgumentException("UBL is defined for the EN 16931, XRechnung and Peppol profiles and for EXTENDED-CTC-FR, not for " + EInvoiceProfiles.ConformanceLevel(profile) + ".", nameof(syntax));
        }
        // Peppol is refused in CII here before any validation, so the caller learns about the
        // syntax and not about rule violations.
        if (syntax is EInvoiceSyntax.Cii && profile is DocumentProfile.Peppol)
        {
            throw new ArgumentException("Peppol BIS Billing 3 is defined for UBL only; pass EInvoiceSyntax.Ubl or use Peppol.Write.", nameof(syntax));
        }
        if (syntax is EInvoiceSyntax.EbInterface && profile is not DocumentProfile.EN16931)
        {
            throw new ArgumentException("ebInterface is written for the EN 16931 profile only, not for " + EInvoiceProfiles.ConformanceLevel(profile) + ".", nameof(syntax));
        }
        // Even for EN 16931, an ebInterface write requires a 2017 invoice.
        if (syntax is EInvoiceSyntax.EbInterface && invoice.Edition is not En16931Edition.V2017)
        {
            throw new ArgumentException(
                "ebInterface has no binding for EN 16931-1:2026; write a 2026 invoice as CII or UBL.", nameof(syntax));
        }

        // The rule check runs before any bytes are generated, and the schema check runs after. An
        // invoice that fails the rules never reaches a writer.
        if (validate)
        {
            // Validate the same document that is written: the allocated identifier and the Peppol process default,
            // not the caller's raw invoice. Validation returns without mutating the caller's invoice.
            CheckCore(invoice, profile, syntax, guidelineId, ciiVersion, businessProcess, definition, validation).ThrowIfInvalid();
        }

        // The whole document is built in memory before it is returned. A writer that throws
        // therefore leaves nothing behind for the caller.
        using var buffer = new MemoryStream();
        if (syntax is EInvoiceSyntax.EbInterface)
        {
            EbInterfaceWriter.Write(invoice, buffer);
        }
        else if (syntax is EInvoiceSyntax.Ubl)
        {
            UblWriter.Write(invoice, profile, buffer, guidelineId, businessProcess);
        }
        else
        {
            CiiWriter.Write(invoice, profile, buffer, guidelineId, businessProcess, ciiVersion);
        }

        var xml = buffer.ToArray();
        if (validate)
        {
            IReadOnlyList<EInvoiceRuleViolation> schemaProblems;
            // A pinned CII version needs the parsed document validated against that version's
            // schema. Without a pin, the bytes go to the schema set as they are.
            if (syntax is EInvoiceSyntax.Cii && ciiVersion is not null)
            {
                using var stream = new System.IO.MemoryStream(xml, writable: false);
                schemaProblems = EInvoiceSchemas.Validate(
                    EInvoiceXmlReader.LoadDocument(stream), (EInvoiceProfileRegistry?)null, ciiVersion);
            }
            else
            {
                schemaProblems = EInvoiceSchemas.Validate(xml);
            }
            // The Peppol element and cardinality checks run only on a schema-valid document, and
            // their findings replace the empty schema list. A Peppol document that fails the
            // schema reports the schema problems alone.
            if (profile == DocumentProfile.Peppol && schemaProblems.Count == 0)
            {
                using var stream = new System.IO.MemoryStream(xml, writable: false);
                var root = EInvoiceXmlReader.LoadDocument(stream).Root;
                schemaProblems = [.. PeppolRules.EmptyElements(root), .. PeppolCardinalityRules.Check(root)];
            }
            if (schemaProblems.Count > 0)
            {
                // Reports under the base DocumentProfile, with no rule-pack details, because these
                // problems come from the schema or Peppol structure rather than from a rule pack.
                throw new EInvoiceValidationException(new EInvoiceValidationResult(profile, schemaProblems, null, null, null));
            }
        }
        return xml;
    }

    /// <summary>
    /// Writes an invoice to a stream.
    /// </summary>
    /// <param name="invoice">The invoice.</param>
    /// <param name="profile">The profile.</param>
    /// <param name="output">The output stream.</param>
    /// <param name="syntax">The syntax.</param>
    /// <param name="validate">
    /// <see langword="true"/> to gate the write on the profile's rules and
    /// on the official schemas, throwing <see cref="EInvoiceValidationException"/> on any problem; <see langword="false"/>
    /// to emit exactly the declared fields.
    /// </param>
    public static void Write(Invoice invoice, DocumentProfile profile, System.IO.Stream output, EInvoiceSyntax syntax = EInvoiceSyntax.Cii, bool validate = true)
    {
        License.Require(LicensedFeature.EInvoicing);
        ArgumentNullException.ThrowIfNull(output);
        // The document is fully generated and validated before the first byte reaches the output.
        // A failure writes nothing to the stream.
        output.Write(Write(invoice, profile, syntax, validate));
    }

    /// <summary>
    /// Writes an invoice to a stream.
    /// </summary>
    /// <param name="invoice">The invoice.</param>
    /// <param name="profile">The profile.</param>
    /// <param name="output">The output stream.</param>
    /// <param name="syntax">The syntax.</param>
    /// <param name="validate">
    /// <see langword="true"/> to gate the write on the profile's rules and
    /// on the official schemas, throwing <see cref="EInvoiceValidationException"/> on any problem; <see langword="false"/>
    /// to emit exactly the declared fields.
    /// </param>
    /// <param name="cancellationToken">Cancels the write; the result then must not be used.</param>
    public static async System.Threading.Tasks.Task WriteAsync(Invoice invoice, DocumentProfile profile, System.IO.Stream output, EInvoiceSyntax syntax = EInvoiceSyntax.Cii, bool validate = true, System.Threading.CancellationToken cancellationToken = default)
    {
        License.Require(LicensedFeature.EInvoicing);
        ArgumentNullException.ThrowIfNull(output);

        // Validate and generate the whole document first, then write it to the stream in one operation: a
        // validation gate that throws never leaves a partial document on the stream, matching Write.
        var xml = Write(invoice, profile, syntax, validate);
        await output.WriteAsync(xml, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads a Cross Industry Invoice or a UBL invoice. The syntax is detected from the root element.
    /// </summary>
    /// <param name="xml">The document.</param>
    /// <returns>The invoice.</returns>
    /// <remarks>Input is capped at <see cref="MaxXmlCharacters"/> characters, <see cref="MaxXmlDepth"/> levels deep and <see cref="MaxXmlNodes"/> elements.</remarks>
    public static EInvoiceXmlDocument Read(System.ReadOnlyMemory<byte> xml) => Read(xml, options: null);

    /// <summary>
    /// Reads a Cross Industry Invoice or a UBL invoice under explicit <see cref="EInvoiceReadOptions"/>; the defaults when <see langword="null"/>. The syntax is detected from the root element.
    /// </summary>
    /// <param name="xml">The document.</param>
    /// <param name="options">The read options, or <see langword="null"/>.</param>
    /// <returns>The invoice.</returns>
    /// <remarks>Input is capped at <see cref="MaxXmlCharacters"/> characters, <see cref="MaxXmlDepth"/> levels deep and <see cref="MaxXmlNodes"/> elements.</remarks>
    public static EInvoiceXmlDocument Read(System.ReadOnlyMemory<byte> xml, EInvoiceReadOptions? options)
    {
        License.Require(LicensedFeature.EInvoicing);
        // The stream from OpenRead is disposed once Read returns, so the returned document must
        // not depend on it staying open.
        using var stream = EInvoiceXmlReader.OpenRead(xml);
        return EInvoiceXmlReader.Read(stream, options);
    }

    /// <summary>
    /// Reads a Cross Industry Invoice or a UBL invoice. The syntax is detected from the root element.
    /// </summary>
    /// <param name="xml">The document.</param>
    /// <returns>The invoice.</returns>
    /// <remarks>Input is capped at <see cref="MaxXmlCharacters"/> characters, <see cref="MaxXmlDepth"/> levels deep and <see cref="MaxXmlNodes"/> elements.</remarks>
    public static EInvoiceXmlDocument Read(System.IO.Stream xml) => Read(xml, options: null);

    /// <summary>
    /// Reads a Cross Industry Invoice or a UBL invoice under explicit <see cref="EInvoiceReadOptions"/>; the defaults when <see langword="null"/>. The syntax is detected from the root element.
    /// </summary>
    /// <param name="xml">The document.</param>
    /// <param name="options">The read options, or <see langword="null"/>.</param>
    /// <returns>The invoice.</returns>
    /// <remarks>Input is capped at <see cref="MaxXmlCharacters"/> characters, <see cref="MaxXmlDepth"/> levels deep and <see cref="MaxXmlNodes"/> elements.</remarks>
    public static EInvoiceXmlDocument Read(System.IO.Stream xml, EInvoiceReadOptions? options)
    {
        License.Require(LicensedFeature.EInvoicing);
        ArgumentNullException.ThrowIfNull(xml);
        return EInvoiceXmlReader.Read(xml, options);
    }
}
