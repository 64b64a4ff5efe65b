namespace Garrarix.Pdf.Forms;

/// <summary>
/// When a field script runs: the entry of the field's additional actions it stands under.
/// </summary>
public enum PdfFieldScriptTrigger
{
    /// <summary>As the value is typed (K).</summary>
    Keystroke = 0,

    /// <summary>When the value is shown (F).</summary>
    Format = 1,

    /// <summary>When the value is committed (V).</summary>
    Validate = 2,

    /// <summary>When another field changes (C).</summary>
    Calculate = 3
}
