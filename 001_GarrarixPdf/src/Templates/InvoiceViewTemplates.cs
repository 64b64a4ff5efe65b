using Garrarix.Pdf.EInvoice;
using Garrarix.Pdf.Layout;
using Garrarix.Pdf.Licensing;

namespace Garrarix.Pdf.Templates;

/// <summary>
/// Composes a readable view through an authored template instead of the built-in drawing, so a
/// consumer controls the whole page: the header, the footer, which sections appear and where,
/// also in another language. The view is the same either way; only the drawing differs.
/// </summary>
public static class InvoiceViewTemplates
{
    /// <summary>Composes the view from a document's raw bytes.</summary>
    /// <param name="xml">The document's bytes as received, kept byte for byte in the file part.</param>
    /// <param name="axtTemplate">The template; its e-invoice declaration must be absent.</param>
    /// <param name="options">What to show and in what language.</param>
    /// <returns>The composed view, with the source document attached beside it.</returns>
    /// <exception cref="System.Xml.XmlException">The document is not well-formed XML.</exception>
    /// <exception cref="EInvoiceException">The document is no supported e-invoice.</exception>
    /// <exception cref="ArgumentException">
    /// The template declares <c>einvoice="…"</c> on its root, or the attachment bears a reserved
    /// name.
    /// </exception>
    /// <exception cref="TemplateException">A diagnostic made the template unusable.</exception>
    [LicensedFeature(LicensedFeature.EInvoicing)]
    public static ComposedDocument Compose(
        ReadOnlyMemory<byte> xml, Template axtTemplate, InvoiceViewOptions options)
    {
        // The licence is checked first, ahead of even the argument checks.
        License.Require(LicensedFeature.EInvoicing);
        CheckTemplate(axtTemplate);
        ArgumentNullException.ThrowIfNull(options);
        // This overload always attaches the given bytes, so the source name is checked
        // unconditionally. The other overloads check it only when SourceXml is set.
        InvoiceViewPdf.CheckSourceName(options);

        // The record copy carries the raw bytes through to the attachment, while the caller's
        // options object stays unchanged.
        var options2 = options with { SourceXml = xml };
        return Render(
            axtTemplate,
            InvoiceView.Describe(EInvoiceXml.Read(xml), options2),
            options2);
    }

    /// <summary>
    /// Composes the view from an already read document; see the byte-form overload for what the
    /// result carries.
    /// </summary>
    /// <param name="document">The read document.</param>
    /// <param name="axtTemplate">The template; its e-invoice declaration must be absent.</param>
    /// <param name="options">What to show and in what language.</param>
    [LicensedFeature(LicensedFeature.EInvoicing)]
    public static ComposedDocument Compose(
        EInvoiceXmlDocument document, Template axtTemplate, InvoiceViewOptions options)
    {
        // Arguments are checked before the licence here, since RequireLicence reads options.
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(axtTemplate);
        ArgumentNullException.ThrowIfNull(options);

        InvoiceView.RequireLicence(options);
        CheckTemplate(axtTemplate);
        // A source name only matters when there are source bytes to attach.
        CheckSource(options);
        return Render(axtTemplate, InvoiceView.Describe(document, options), options);
    }

    /// <summary>
    /// Composes the view from an invoice already linked through its source identifier; see the
    /// byte-form overload for what the result carries.
    /// </summary>
    /// <param name="invoice">The linked invoice.</param>
    /// <param name="axtTemplate">The template; its e-invoice declaration must be absent.</param>
    /// <param name="options">What to show and in what language.</param>
    [LicensedFeature(LicensedFeature.EInvoicing)]
    public static ComposedDocument Compose(
        Invoice invoice, Template axtTemplate, InvoiceViewOptions options)
    {
        ArgumentNullException.ThrowIfNull(invoice);
        ArgumentNullException.ThrowIfNull(axtTemplate);
        ArgumentNullException.ThrowIfNull(options);

        InvoiceView.RequireLicence(options);
        CheckTemplate(axtTemplate);
        CheckSource(options);
        return Render(axtTemplate, InvoiceView.Describe(invoice, options), options);
    }

    /// <summary>
    /// Repeats the null check because the byte overload reaches this method before checking
    /// anything else itself.
    /// </summary>
    private static void CheckTemplate(Template axtTemplate)
    {
        ArgumentNullException.ThrowIfNull(axtTemplate);

        // Diagnostics come first, so an invalid template reports its own errors before the
        // einvoice declaration is checked.
        if (axtTemplate.HasErrors)
        {
            throw new TemplateException(axtTemplate.Diagnostics);
        }

        // Checked rather than stripped: carrying the root through would let the template's own
        // drawing pages attach a second invoice, and removing the attribute on the consumer's
        // behalf would hide a wiring that was probably wrong; the fix is named instead.
        if (axtTemplate.EInvoiceProfile is not null || axtTemplate.EInvoiceProfileDefinition is not null)
        {
            throw new ArgumentException(
                "The template declares einvoice=\"…\" on its root. The readable view must not carry " +
                "an e-invoice of its own, so it cannot pass as a second invoice: remove the " +
                "attribute.",
                nameof(axtTemplate));
        }
    }

    // Checked ahead of a template that may never be valid, so the configuration error surfaces as
    // itself instead of being hidden behind a template diagnostic that looks unrelated to it.
    private static void CheckSource(InvoiceViewOptions options)
    {
        if (!options.SourceXml.IsEmpty)
        {
            InvoiceViewPdf.CheckSourceName(options);
        }
    }

    internal static ComposedDocument Render(
        Template axtTemplate, InvoiceViewModel model, InvoiceViewOptions options)
    {
        // The culture follows the model's language, so numbers and dates in the template match the
        // view's text.
        var composed = axtTemplate.RenderViewCopy(
            InvoiceViewTemplateData.From(model, options.ShowTermIds),
            InvoiceViewText.Culture(model.Language));

        // Last, because the machine-readable XML is this document's own file and must not pass
        // as the consumer's attachment.
        InvoiceViewPdf.ViewCopy(composed, model, options);

        return composed;
    }
}
