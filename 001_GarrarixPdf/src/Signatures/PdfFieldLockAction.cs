namespace Garrarix.Pdf.Signatures;

/// <summary>
/// Which fields a signature locks (the Action of a field lock dictionary).
/// </summary>
public enum PdfFieldLockAction
{
    /// <summary>Every field.</summary>
    All = 0,

    /// <summary>The fields named.</summary>
    Include = 1,

    /// <summary>Every field but those named.</summary>
    Exclude = 2
}
