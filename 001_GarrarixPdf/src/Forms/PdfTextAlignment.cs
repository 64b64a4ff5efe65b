namespace Garrarix.Pdf.Forms;

/// <summary>
/// How a field aligns its text: the Q value of a variable-text field.
/// </summary>
public enum PdfTextAlignment
{
    /// <summary>Left aligned.</summary>
    Left = 0,

    /// <summary>Centred.</summary>
    Center = 1,

    /// <summary>Right aligned.</summary>
    Right = 2
}
