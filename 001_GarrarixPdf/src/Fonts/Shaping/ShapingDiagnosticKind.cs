namespace Garrarix.Pdf.Fonts.Shaping;

/// <summary>What a <see cref="ShapingDiagnostic"/> reports.</summary>
public enum ShapingDiagnosticKind
{
    /// <summary>A run was shaped glyph by glyph because its script needs a shaper plugin.</summary>
    UnsupportedScript,
}
