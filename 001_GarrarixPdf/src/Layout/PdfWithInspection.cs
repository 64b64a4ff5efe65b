namespace Garrarix.Pdf.Layout;

/// <summary>A generated PDF together with the layout inspection gathered while generating it.</summary>
public sealed record PdfWithInspection
{
    /// <summary>Creates one from the PDF bytes and their layout inspection.</summary>
    public PdfWithInspection(byte[] pdf, LayoutInspection inspection)
    {
        // Both parts are required, so Pdf and Inspection are never null.
        ArgumentNullException.ThrowIfNull(pdf);
        ArgumentNullException.ThrowIfNull(inspection);
        // The array reference is kept as passed; later writes by the caller show through Pdf.
        Pdf = pdf;
        Inspection = inspection;
    }

    /// <summary>The generated PDF bytes.</summary>
    public byte[] Pdf { get; }

    /// <summary>The layout inspection for this generation.</summary>
    public LayoutInspection Inspection { get; }

    /// <summary>Deconstructs into the PDF bytes and the inspection.</summary>
    public void Deconstruct(out byte[] pdf, out LayoutInspection inspection)
    {
        pdf = Pdf;
        inspection = Inspection;
    }
}
