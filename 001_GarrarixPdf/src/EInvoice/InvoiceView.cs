using System;

using Garrarix.Pdf;
using Garrarix.Pdf.Layout;
using Garrarix.Pdf.Licensing;

namespace Garrarix.Pdf.EInvoice;

/// <summary>The rendering layer: one invoice, described as words, drawn as HTML or composed as a PDF.</summary>
public abstract class InvoiceView
{
    /// <summary>Describes one invoice, without building a page.</summary>
    /// <param name="invoice">The invoice.</param>
    /// <param name="options">The presentation; <see cref="InvoiceViewOptions.Default" /> when omitted.</param>
    public static InvoiceViewModel Describe(Invoice invoice, InvoiceViewOptions? options = null)
    {
        // This check also guards ToHtml, which reaches Describe before it touches the invoice.
        ArgumentNullException.ThrowIfNull(invoice);
        // The invoice overload gives the builder no source document; only the document overload
        // passes one alongside its invoice.
        return InvoiceViewBuilder.Build(invoice, null, options ?? InvoiceViewOptions.Default);
    }

    /// <summary>Describes one parsed XML invoice document, without building a page.</summary>
    /// <param name="document">The parsed document.</param>
    /// <param name="options">The presentation; <see cref="InvoiceViewOptions.Default" /> when omitted.</param>
    public static InvoiceViewModel Describe(EInvoiceXmlDocument document, InvoiceViewOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(document);
        return InvoiceViewBuilder.Build(document.Invoice, document, options ?? InvoiceViewOptions.Default);
    }

    /// <summary>Renders one invoice to HTML.</summary>
    /// <param name="invoice">The invoice.</param>
    /// <param name="options">The presentation; <see cref="InvoiceViewOptions.Default" /> when omitted.</param>
    public static string ToHtml(Invoice invoice, InvoiceViewOptions? options = null)
    {
        // Describe resolves null options to the same default, so ShowTermIds comes from the
        // options the model was built with. It travels beside the model, not inside it.
        return InvoiceViewHtml.Write(Describe(invoice, options), (options ?? InvoiceViewOptions.Default).ShowTermIds);
    }

    /// <summary>Renders one parsed XML invoice document to HTML.</summary>
    /// <param name="document">The parsed document.</param>
    /// <param name="options">The presentation; <see cref="InvoiceViewOptions.Default" /> when omitted.</param>
    public static string ToHtml(EInvoiceXmlDocument document, InvoiceViewOptions? options = null)
    {
        return InvoiceViewHtml.Write(Describe(document, options), (options ?? InvoiceViewOptions.Default).ShowTermIds);
    }

    /// <summary>Composes one invoice as a vector PDF, with real text a reader can search and copy.</summary>
    /// <param name="invoice">The invoice.</param>
    /// <param name="options">The presentation.</param>
    [LicensedFeature(LicensedFeature.EInvoicing)]
    public static ComposedDocument Compose(Invoice invoice, InvoiceViewOptions options)
    {
        ArgumentNullException.ThrowIfNull(invoice);
        // Options are required here, unlike Describe and ToHtml, because the licence check reads
        // them.
        ArgumentNullException.ThrowIfNull(options);
        // Checked before Describe, so an unlicensed call fails before any model or page is built.
        RequireLicence(options);
        return InvoiceViewPdf.Compose(Describe(invoice, options), options);
    }

    /// <summary>Composes one parsed XML invoice document as a vector PDF.</summary>
    /// <param name="document">The parsed document.</param>
    /// <param name="options">The presentation.</param>
    [LicensedFeature(LicensedFeature.EInvoicing)]
    public static ComposedDocument Compose(EInvoiceXmlDocument document, InvoiceViewOptions options)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(options);
        RequireLicence(options);
        return InvoiceViewPdf.Compose(Describe(document, options), options);
    }

    /// <summary>Requires the e-invoicing licence when the options embed source XML or validation results.</summary>
    internal static void RequireLicence(InvoiceViewOptions options)
    {
        // Only the options are read. With empty SourceXml and null Validation, composing goes
        // ahead without a licence check here, whatever the document holds.
        if (!options.SourceXml.IsEmpty || options.Validation != null)
        {
            License.Require(LicensedFeature.EInvoicing);
        }
    }
}
