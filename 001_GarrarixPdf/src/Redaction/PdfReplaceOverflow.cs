namespace Garrarix.Pdf.Redaction;

/// <summary>
/// What a replacement does when the new text is wider than the old.
/// </summary>
public enum PdfReplaceOverflow
{
    /// <summary>Condense the new text to fit.</summary>
    Condense = 0,

    /// <summary>Let it run over.</summary>
    Allow = 1,

    /// <summary>Skip the replacement.</summary>
    Fail = 2
}
