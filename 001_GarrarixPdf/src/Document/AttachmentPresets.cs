namespace Garrarix.Pdf.Document;

using System.IO;

/// <summary>
/// The places an attachment is put that the specification describes, so that it is done the one way that
/// every reader accepts rather than the several ways that pass a test of their own.
/// </summary>
public static class AttachmentPresets
{
    /// <summary>
    /// The namespace of the extension schema for PDF/A-3 that the Factur-X specification, and so the e-invoice
    /// attachment it produces, registers.
    /// </summary>
    public const string FacturXNamespace = "urn:factur-x:pdfa:CrossIndustryDocument:invoice:1p0#";

    /// <summary>
    /// The rules of <see cref="EInvoice"/> for a given profile.
    /// </summary>
    /// <param name="profile">The profile.</param>
    /// <returns>The rules.</returns>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="profile"/> is not a defined profile.</exception>
    /// <exception cref="ArgumentException">
    /// <paramref name="profile"/> is <see cref="EInvoiceProfile.Peppol"/>, which is not embedded in a PDF.
    /// </exception>
    public static IAttachmentPreset EInvoicePreset(EInvoiceProfile profile)
    {
        // Without this check, a value cast from an integer outside the enum would reach the rules.
        // There it would fall to the XRECHNUNG default of ConformanceLevel while still getting the
        // factur-x.xml name.
        if (!Enum.IsDefined(profile))
            throw new ArgumentOutOfRangeException(nameof(profile), profile, "Unknown e-invoice profile.");
        // Peppol is refused before any rules object exists, so EInvoiceRules never sees it and
        // needs no case for it.
        if (profile == EInvoiceProfile.Peppol)
            throw new ArgumentException(
                "A Peppol BIS Billing 3 invoice is sent as plain UBL XML and is not embedded in a PDF. Use the PDF profiles (ZUGFeRD, Factur-X, XRechnung) for a PDF.",
                nameof(profile));
        // Null leaves the file name and relationship to the profile. For example, XRechnung gives
        // xrechnung.xml with Alternative, and Minimum gives factur-x.xml with Data.
        return new EInvoiceRules(profile, null);
    }

    /// <summary>
    /// The rules of <see cref="EInvoice"/> with the file name and the relationship fixed by the caller rather
    /// than taken from the profile.
    /// </summary>
    /// <param name="baseProfile">The profile.</param>
    /// <param name="fileName">The required file name.</param>
    /// <param name="relationship">The required relationship.</param>
    /// <returns>The rules with both fixed.</returns>
    internal static IAttachmentPreset EInvoicePreset(
        EInvoiceProfile baseProfile, string fileName, AFRelationship relationship)
    {
        // The fixed name must contain visible characters. Null, empty or whitespace throws before
        // the profile is checked.
        System.ArgumentException.ThrowIfNullOrWhiteSpace(fileName);
        // This call is made only for its checks, which throw the same undefined-profile and Peppol
        // exceptions as the public overload. The returned rules are discarded.
        EInvoicePreset(baseProfile);
        return new EInvoiceRules(baseProfile, fileName, relationship);
    }

    /// <summary>
    /// Adds an e-invoice to a document at the name, and with the relationship and the description, that its
    /// profile requires: "xrechnung.xml" for XRechnung and "factur-x.xml" for the others; relationship Data for
    /// the Minimum and Basic WL profiles and Alternative for the others.
    /// </summary>
    /// <param name="xml">The XML of the invoice.</param>
    /// <param name="profile">The profile. <see cref="EInvoiceProfile.Peppol"/> is rejected, since such an
    /// invoice is not embedded in a PDF.</param>
    /// <returns>The attachment.</returns>
    public static Attachment EInvoice(AttachmentContent xml, EInvoiceProfile profile) =>
        Attachment.FromPreset(EInvoicePreset(profile), xml);

    /// <summary>
    /// Attaches a source e-mail as original.eml, with relationship Source and MIME type message/rfc822, so that
    /// an invoice that arrived by e-mail is archived with the message that brought it.
    /// </summary>
    /// <param name="eml">The message.</param>
    /// <param name="name">The name to give it in place of the one it would receive.</param>
    /// <returns>The attachment.</returns>
    public static Attachment OriginalEmail(AttachmentContent eml, string name = null) =>
        Attachment.FromPreset(OriginalEmailPreset, eml, name);

    /// <summary>
    /// Attaches a source e-mail given as a stream rather than as a value.
    /// </summary>
    /// <param name="eml">The message.</param>
    /// <returns>The attachment.</returns>
    public static Attachment OriginalEmail(Stream eml) =>
        Attachment.FromPreset(OriginalEmailPreset, AttachmentContent.FromStream(eml, false));

    /// <summary>
    /// Attaches data from which something in the document was made, under the given name, with relationship
    /// Source.
    /// </summary>
    /// <param name="name">The name.</param>
    /// <param name="content">The data.</param>
    /// <param name="description">The description.</param>
    /// <param name="mimeType">The MIME type, given by the name when it is <c>null</c>.</param>
    /// <returns>The attachment.</returns>
    public static Attachment SourceData(
        string name, AttachmentContent content, string description, string mimeType = null)
    {
        // The name is required because it names the file and, when mimeType is null, also picks
        // the MIME type.
        ArgumentNullException.ThrowIfNull(name);
        // Stamp replaces whatever MIME type FromPreset gave, so the type follows the caller or the
        // file name rather than the preset.
        return Stamp(Attachment.FromPreset(SourceDataPreset, content, name, description),
            mimeType ?? AttachmentMimeTypes.FromFileName(name));
    }

    /// <summary>
    /// Attaches evidence of a signature under the given name, with relationship Supplement.
    /// </summary>
    /// <param name="name">The name.</param>
    /// <param name="content">The evidence.</param>
    /// <param name="description">The description.</param>
    /// <param name="mimeType">The MIME type, given by the name when it is <c>null</c>.</param>
    /// <returns>The attachment.</returns>
    public static Attachment SignedEvidence(
        string name, AttachmentContent content, string description, string mimeType = null)
    {
        ArgumentNullException.ThrowIfNull(name);
        // As with SourceData, the MIME type comes from the caller or the name, not from the
        // preset.
        return Stamp(Attachment.FromPreset(SignedEvidencePreset, content, name, description),
            mimeType ?? AttachmentMimeTypes.FromFileName(name));
    }

    /// <summary>
    /// A copy of an attachment with the given MIME type.
    /// </summary>
    /// <param name="attachment">The attachment made by the preset.</param>
    /// <param name="mimeType">The MIME type.</param>
    /// <returns>The attachment with it.</returns>
    private static Attachment Stamp(Attachment attachment, string mimeType) => new()
    {
        Name = attachment.Name,
        Content = attachment.Content,
        MimeType = mimeType,
        Relationship = attachment.Relationship,
        Description = attachment.Description,
        Preset = attachment.Preset,
    };

    /// <summary>The checks of the relationship and the description that every preset makes.</summary>
    /// <param name="attachment">The attachment.</param>
    /// <param name="preset">The preset.</param>
    /// <param name="problems">The problems.</param>
    private static void CommonRules(Attachment attachment, IAttachmentPreset preset, List<string> problems)
    {
        // The comparison is against the preset's Relationship. For an EInvoiceRules with a fixed
        // relationship, that fixed value is required rather than the profile's.
        if (attachment.Relationship != preset.Relationship)
            problems.Add($"{preset.Name}: the relationship must be {preset.Relationship}, not {attachment.Relationship}.");
        // Whitespace-only text counts as no description.
        if (string.IsNullOrWhiteSpace(attachment.Description))
            problems.Add(preset.Name + ": a description is required (PDF/UA-1, clause 7.11).");
    }

    /// <summary>The place a message is attached to.</summary>
    public static IAttachmentPreset OriginalEmailPreset { get; } = new FixedPreset(
        "OriginalEmail", "original.eml", "Original e-mail", "message/rfc822", AFRelationship.Source, new[] { ".eml" });

    /// <summary>The place data is attached to.</summary>
    public static IAttachmentPreset SourceDataPreset { get; } = new FixedPreset(
        "SourceData", "source-data.csv", "Source data", "text/csv", AFRelationship.Source, null);

    /// <summary>The place evidence of a signature is attached to.</summary>
    public static IAttachmentPreset SignedEvidencePreset { get; } = new FixedPreset(
        "SignedEvidence", "evidence.xml", "Signed evidence", "application/xml", AFRelationship.Supplement, null);

    /// <summary>One of the fixed places, described by its values alone.</summary>
    private sealed class FixedPreset : IAttachmentPreset
    {
        private readonly string name, fileName, description, mimeType;
        private readonly AFRelationship relationship;
        /// <summary>
        /// Null turns off both the extension check and the MIME check. SourceData and
        /// SignedEvidence pass null, so any name and type is accepted for them.
        /// </summary>
        private readonly string[] extensions;

        public FixedPreset(string name, string fileName, string description, string mimeType,
            AFRelationship relationship, string[] extensions)
        {
            this.name = name;
            this.fileName = fileName;
            this.description = description;
            this.mimeType = mimeType;
            this.relationship = relationship;
            this.extensions = extensions;
        }

        /// <inheritdoc/>
        public string Name => name;

        /// <inheritdoc/>
        public string DefaultFileName => fileName;

        /// <inheritdoc/>
        public string DefaultDescription => description;

        /// <inheritdoc/>
        public string MimeType => mimeType;

        /// <inheritdoc/>
        public AFRelationship Relationship => relationship;

        /// <inheritdoc/>
        public IReadOnlyList<AttachmentXmpProperty> XmpProperties => [];

        /// <inheritdoc/>
        public IReadOnlyList<string> Validate(Attachment attachment)
        {
            ArgumentNullException.ThrowIfNull(attachment);
            var problems = new List<string>();
            CommonRules(attachment, this, problems);
            // GetExtension includes the leading dot, which is why the list holds ".eml". The match
            // ignores case, so ORIGINAL.EML passes.
            if (extensions is not null
                && !extensions.Contains(Path.GetExtension(attachment.Name), StringComparer.OrdinalIgnoreCase))
                problems.Add(name + ": the file name must end with " + string.Join(" or ", extensions) + ".");
            // When no MIME type is set, the type derived from the name is compared instead. A
            // message with no type therefore passes only if its name maps to message/rfc822.
            if (extensions is not null
                && !string.Equals(attachment.MimeType ?? AttachmentMimeTypes.FromFileName(attachment.Name), mimeType,
                    StringComparison.OrdinalIgnoreCase))
                problems.Add(name + ": the MIME type must be " + mimeType + ".");
            return problems;
        }
    }

    /// <summary>
    /// The place an e-invoice is attached to, by whichever profile of it is meant.
    /// </summary>
    private sealed class EInvoiceRules : IAttachmentPreset
    {
        private readonly EInvoiceProfile profile;
        private readonly string fileName;
        /// <summary>
        /// Null means the profile decides: Data for Minimum and Basic WL, Alternative for the rest.
        /// The internal overload sets a value here to override that.
        /// </summary>
        private readonly AFRelationship? relationship;

        public EInvoiceRules(EInvoiceProfile profile, string fileName, AFRelationship? relationship = null)
        {
            this.profile = profile;
            // Null means the profile picks the name. A fixed name also becomes the
            // fx:DocumentFileName value in the metadata, which keeps the XMP in step with the
            // attachment.
            this.fileName = fileName;
            this.relationship = relationship;
        }

        /// <inheritdoc/>
        public string Name => "EInvoice";

        /// <inheritdoc/>
        public string DefaultFileName => fileName ?? (profile == EInvoiceProfile.XRechnung ? "xrechnung.xml" : "factur-x.xml");

        /// <inheritdoc/>
        public string DefaultDescription => "Electronic invoice";

        /// <inheritdoc/>
        public string MimeType => "text/xml";

        /// <inheritdoc/>
        public AFRelationship Relationship => relationship ?? (profile is EInvoiceProfile.Minimum or EInvoiceProfile.BasicWL
                ? AFRelationship.Data : AFRelationship.Alternative);

        /// <inheritdoc/>
        public IReadOnlyList<AttachmentXmpProperty> XmpProperties =>
        [
            new(FacturXNamespace, "fx", "DocumentType", "INVOICE"),
            new(FacturXNamespace, "fx", "DocumentFileName", DefaultFileName),
            new(FacturXNamespace, "fx", "Version", profile == EInvoiceProfile.XRechnung ? "3.0" : "1.0"),
            new(FacturXNamespace, "fx", "ConformanceLevel", ConformanceLevel),
        ];

        /// <summary>
        /// The conformance level the specification names for the profile.
        /// </summary>
        private string ConformanceLevel => profile switch
        {
            EInvoiceProfile.Minimum => "MINIMUM",
            EInvoiceProfile.BasicWL => "BASIC WL",
            EInvoiceProfile.Basic => "BASIC",
            EInvoiceProfile.EN16931 => "EN 16931",
            EInvoiceProfile.Extended => "EXTENDED",
            _ => "XRECHNUNG",
        };

        /// <inheritdoc/>
        public IReadOnlyList<string> Validate(Attachment attachment)
        {
            ArgumentNullException.ThrowIfNull(attachment);
            var problems = new List<string>();
            CommonRules(attachment, this, problems);
            // The comparison is ordinal, so case must match as well. For example, Factur-X.xml
            // fails against factur-x.xml, unlike the case-blind MIME check below.
            if (!string.Equals(attachment.Name, DefaultFileName, StringComparison.Ordinal))
                problems.Add($"EInvoice: the {ConformanceLevel} profile requires the file name {DefaultFileName}.");
            // Unlike FixedPreset, a null MIME type is not derived from the name. It is reported as
            // wrong.
            if (!string.Equals(attachment.MimeType, MimeType, StringComparison.OrdinalIgnoreCase))
                problems.Add("EInvoice: the MIME type must be text/xml.");
            return problems;
        }
    }
}
