namespace Garrarix.Pdf.Conformance;

/// <summary>
/// White paint that is set to overprint, and so disappears on press.
/// </summary>
internal enum OverprintPaint
{
    /// <summary>White text.</summary>
    WhiteText = 0,

    /// <summary>A white fill.</summary>
    WhiteFill = 1,

    /// <summary>A white stroke.</summary>
    WhiteStroke = 2
}
