namespace Garrarix.Pdf.Redaction;

/// <summary>
/// What a replacement does when condensing is not enough.
/// </summary>
internal enum ReplaceOverflowFallback
{
    /// <summary>Scale the text down to fit.</summary>
    ScaleToFit = 0,

    /// <summary>Clip it to the old text's box.</summary>
    Clip = 1,

    /// <summary>Let it run over.</summary>
    Allow = 2
}
