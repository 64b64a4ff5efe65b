namespace Garrarix.Pdf.Layout.Letters;

/// <summary>An envelope of a letter standard file: a built-in preset, or its own measures in millimetres.</summary>
internal sealed class LetterEnvelopeFile
{
    /// <summary>The name of a built-in envelope; it stands alone.</summary>
    public string? Preset { get; set; }
    /// <summary>The envelope's name.</summary>
    public string? Name { get; set; }
    /// <summary>The width.</summary>
    public double? Width { get; set; }
    /// <summary>The height.</summary>
    public double? Height { get; set; }
    /// <summary>The address window.</summary>
    public LetterWindowFile? Window { get; set; }
    /// <summary>How the letter is folded for it.</summary>
    public string? Fold { get; set; }
    /// <summary>The edge it opens on.</summary>
    public string? Opening { get; set; }
    /// <summary>Where the envelope's measures come from.</summary>
    public string? Source { get; set; }
}
