using Garrarix.Pdf.Forms;

namespace Garrarix.Pdf.Signatures;

/// <summary>Configuring the sign-up requirements of a signature field being created.</summary>
public static class PdfSigningFormExtensions
{
    /// <summary>
    /// Creates a signature field configured, in the same pass, for the requirements a
    /// multi-signer agreement needs — who fills it, the fields to be signed before it, the
    /// fields its signature locks.
    /// </summary>
    /// <param name="form">The form.</param>
    /// <param name="fullName">The field's full, dot-separated name.</param>
    /// <param name="page">The page the widget is placed on.</param>
    /// <param name="rectangle">The widget's rectangle, in page space.</param>
    /// <param name="configure">Configures the field; its changes are written when the form is saved.</param>
    public static PdfSignatureField AddSignatureField(
        this PdfForm form,
        string fullName,
        Document.PdfPage page,
        Graphics.PdfRectangle rectangle,
        Action<PdfSignatureFieldBuilder> configure)
    {
        // A null configure is refused before the field is added, leaving the form unchanged.
        ArgumentNullException.ThrowIfNull(configure);
        // The field is added first, so the builder writes into a dictionary that already belongs
        // to the form. An exception from configure leaves the field in the form.
        PdfSignatureField field = form.AddSignatureField(fullName, page, rectangle);
        configure(new PdfSignatureFieldBuilder(field));
        return field;
    }

}
