/*
 * Checks the hybrid PDF invoice, a one-page PDF converted to PDF/A-3 with the CII XML attached.
 * Because the licensed entries refuse to run, the test repeats their steps by hand. It writes the
 * CII, attaches it with the e-invoice preset's name, MIME type, relationship and description,
 * saves the document, then runs the PDF/A conversion with the preset's XMP properties. The
 * reopened result must keep the attachment's bytes and relationship, and its XMP must declare
 * PDF/A part 3 and the Factur-X conformance level and file name.
 */
using Garrarix.Pdf;
using Garrarix.Pdf.Conformance;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.EInvoice;
using Garrarix.Pdf.Licensing;
using Garrarix.Pdf.Objects;
using GarrarixPdf.Tests.Core;

namespace GarrarixPdf.Tests.EInvoice;

/// <summary>
/// The hybrid invoice (Factur-X / ZUGFeRD): a PDF/A-3 with its CII attached. The public entries are
/// behind the licence, so the work is tested at the writer, the attachment preset and the PDF/A
/// conversion that <see cref="EInvoicePdf"/> hands on to.
/// </summary>
public sealed class EInvoicePdfTests
{
    /// <summary>
    /// One page that strokes a single line from the origin.
    /// </summary>
    private static readonly byte[] Page = SamplePdf.OnePage("0 0 m 100 100 l S");

    [Fact]
    public void HybridPdf_IsRefusedWithoutALicence()
    {
        Assert.Throws<LicenseRequiredException>(() => EInvoicePdf.Create(Page, InvoiceSample.Create(), EInvoiceProfile.EN16931));
        // Composing the visible invoice needs no licence; only attaching the e-invoice to it is
        // refused.
        var visible = InvoiceView.Compose(InvoiceSample.Create(), InvoiceSample.View);
        Assert.Throws<LicenseRequiredException>(() => visible.WithEInvoice(InvoiceSample.Create(), EInvoiceProfile.EN16931));
    }

    [Fact]
    public void HybridPdf_CarriesTheCiiAsAlternativeAndDeclaresPdfA3AndFacturXInItsXmp()
    {
        using var cii = new MemoryStream();
        CiiWriter.Write(InvoiceSample.Create(), EInvoiceProfile.EN16931, cii);
        var preset = AttachmentPresets.EInvoicePreset(EInvoiceProfile.EN16931);
        byte[] attached;
        using (var source = PdfDocument.Open(Page))
        {
            source.Attachments.Add(new Attachment
            {
                Name = preset.DefaultFileName, Content = AttachmentContent.FromBytes(cii.ToArray()),
                MimeType = preset.MimeType, Relationship = preset.Relationship, Description = preset.DefaultDescription, Preset = preset,
            });
            // Saved to bytes before the source is disposed, because the conversion takes bytes
            // rather than the document.
            attached = source.ToArray();
        }
        var options = EInvoicePdfOptions.Default;

        // The with expression copies the default conversion settings and replaces only their XMP
        // properties with the preset's.
        var result = PdfA.ConvertCore(attached, options.Conformance!, options.Conversion with { XmpProperties = preset.XmpProperties });

        using var pdf = PdfDocument.Open(result.Data);
        // Found under factur-x.xml, which shows that this is the preset's default file name for
        // the profile.
        var invoice = pdf.Attachments["factur-x.xml"];
        Assert.Equal(AFRelationship.Alternative, invoice.Relationship);
        Assert.Equal(cii.ToArray(), invoice.ReadAllBytes());
        // The XMP packet is read from the catalog's Metadata stream, then decoded and parsed.
        var metadata = (PdfStream)pdf.File.Catalog.Get(PdfName.Metadata)!.Resolve()!;
        var xmp = XmpEditor.TryParse(metadata.ReadDecoded())!;
        Assert.Equal("3", xmp.Get("http://www.aiim.org/pdfa/ns/id/", "part"));
        Assert.Equal("EN 16931", xmp.Get(AttachmentPresets.FacturXNamespace, "ConformanceLevel"));
        Assert.Equal("factur-x.xml", xmp.Get(AttachmentPresets.FacturXNamespace, "DocumentFileName"));
    }
}
