namespace Garrarix.Pdf.Redaction;

/// <summary>
/// Whether redaction was checked by extracting the text again, and what that showed.
/// </summary>
public enum PdfRedactionVerification
{
    /// <summary>It was not checked.</summary>
    NotVerified = 0,

    /// <summary>No redacted text can be extracted any more.</summary>
    NoTextRemains = 1,

    /// <summary>Redacted text can still be extracted.</summary>
    TextRemains = 2,

    /// <summary>The check could not read every area.</summary>
    Incomplete = 3
}
