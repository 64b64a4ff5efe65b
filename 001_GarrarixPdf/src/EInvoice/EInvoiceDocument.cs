using System.Threading.Tasks;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Layout;
using Garrarix.Pdf.Licensing;

namespace Garrarix.Pdf.EInvoice;

/// <summary>
/// A composed document with an attached e-invoice. Build it with <see cref="EInvoiceComposeExtensions.WithEInvoice(ComposedDocument, Invoice, EInvoiceProfile, EInvoicePdfOptions?)"/>,
/// then save or stream the PDF.
/// </summary>
public sealed class EInvoiceDocument
{
    /// <summary>
    /// A null definition selects the built-in profile path in Build.
    /// </summary>
    internal EInvoiceDocument(ComposedDocument visible, Invoice invoice, EInvoiceProfile profile, EInvoicePdfOptions? options, EInvoiceProfileDefinition? definition = null)
    {
        Visible = visible;
        Invoice = invoice;
        Profile = profile;
        ProfileDefinition = definition;
        // Null options fall back to the shared default, so Options is never null.
        Options = options ?? EInvoicePdfOptions.Default;
    }

    /// <summary>The inner composition: the rendered visible PDF.</summary>
    public ComposedDocument Visible { get; }

    /// <summary>The e-invoice embedded into the PDF.</summary>
    public Invoice Invoice { get; }

    /// <summary>The guideline profile the e-invoice conforms to.</summary>
    public EInvoiceProfile Profile { get; }

    /// <summary>The tenant profile the e-invoice conforms to; <see cref="Profile"/> is its base.</summary>
    public EInvoiceProfileDefinition? ProfileDefinition { get; }

    /// <summary>The embedding options.</summary>
    public EInvoicePdfOptions Options { get; }

    /// <summary>
    /// Renders the visible PDF and embeds the e-invoice (XMP metadata and XML attachment), returning
    /// the PDF together with the validation result of the invoice.
    /// </summary>
    /// <exception cref="EInvoiceValidationException">The invoice fails guideline validation and <see cref="EInvoicePdfOptions.Validate"/> is set.</exception>
    public EInvoicePdfResult Build()
    {
        // Each Build renders the visible document again and re-embeds. ToArray and both SaveAsync
        // overloads each call it, so every call repeats the work and the validation.
        var visible = Visible.ToArray();
        // A tenant definition takes precedence over Profile, which then only names its base.
        return ProfileDefinition is { } definition
            ? EInvoicePdf.Create(visible.AsMemory(), Invoice, definition, Options)
            : EInvoicePdf.Create(visible.AsMemory(), Invoice, Profile, Options);
    }

    /// <summary>Renders and embeds the e-invoice, returning the complete PDF as bytes.</summary>
    public byte[] ToArray() => Build().Data.ToArray();

    /// <summary>Renders and embeds the e-invoice, writing the complete PDF to a stream.</summary>
    public async Task<EInvoicePdfResult> SaveAsync(Stream stream, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(stream);
        var result = Build();
        // The whole PDF is written at once. The stream is neither flushed nor closed, and its
        // position ends after the data.
        await stream.WriteAsync(result.Data, cancellationToken).ConfigureAwait(false);
        return result;
    }

    /// <summary>Renders and embeds the e-invoice, writing the complete PDF to a file.</summary>
    public async Task<EInvoicePdfResult> SaveAsync(string path, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(path);
        // File.Create overwrites an existing file. The stream is disposed even when Build throws.
        var stream = File.Create(path);
        await using (stream.ConfigureAwait(false))
        {
            return await SaveAsync(stream, cancellationToken).ConfigureAwait(false);
        }
    }
}

/// <summary>
/// The <c>WithEInvoice</c> end of the fluent composition API. The subsystem is licensed as a
/// whole (<see cref="LicensedFeature.EInvoicing"/>); the requirement stands on every entry point
/// that reaches e-invoice code.
/// </summary>
[LicensedFeature(LicensedFeature.EInvoicing)]
public static class EInvoiceComposeExtensions
{
    /// <summary>
    /// Attaches an e-invoice to a composition: the <see cref="ComposedDocument"/> is the visible
    /// layer and <see cref="EInvoiceDocument.Build"/>/<see cref="EInvoiceDocument.SaveAsync(Stream, CancellationToken)"/>
    /// add the e-invoice. The guideline profile is resolved up front, so an unsupported profile
    /// fails at composition time instead of at save time.
    /// </summary>
    public static EInvoiceDocument WithEInvoice(this ComposedDocument document, Invoice invoice, EInvoiceProfile profile, EInvoicePdfOptions? options = null)
    {
        License.Require(LicensedFeature.EInvoicing);
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(invoice);
        // Only the exception matters here; the id itself is discarded.
        _ = EInvoiceProfiles.GuidelineId(profile);
        return new EInvoiceDocument(document, invoice, profile, options);
    }

    /// <summary>
    /// Attaches an e-invoice of a tenant profile. The profile must have a PDF form that carries CII
    /// XML and must not be based on <see cref="EInvoiceProfile.Peppol"/>; the e-invoice is embedded
    /// under its base profile.
    /// </summary>
    public static EInvoiceDocument WithEInvoice(this ComposedDocument document, Invoice invoice, EInvoiceProfileDefinition profile, EInvoicePdfOptions? options = null)
    {
        License.Require(LicensedFeature.EInvoicing);
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(invoice);
        ArgumentNullException.ThrowIfNull(profile);
        // All three conditions are required for the PDF form: a PDF form, CII support, and a base
        // other than Peppol.
        if (!profile.HasPdfForm || !profile.Supports(EInvoiceSyntax.Cii) || profile.BaseProfile == EInvoiceProfile.Peppol)
        {
            throw new ArgumentException("The e-invoice profile '" + profile.Id + "' has no PDF form with CII XML.", nameof(profile));
        }

        // Profile becomes the base profile, while the definition is kept so Build embeds under the
        // tenant rules.
        return new EInvoiceDocument(document, invoice, profile.BaseProfile, options, profile);
    }
}
