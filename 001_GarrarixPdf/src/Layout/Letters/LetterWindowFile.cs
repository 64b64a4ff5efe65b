namespace Garrarix.Pdf.Layout.Letters;

/// <summary>The address window of an envelope file, in millimetres from the bottom-left corner of the envelope front.</summary>
internal sealed class LetterWindowFile
{
    /// <summary>The left edge.</summary>
    public double? Left { get; set; }
    /// <summary>The bottom edge.</summary>
    public double? Bottom { get; set; }
    /// <summary>The width.</summary>
    public double? Width { get; set; }
    /// <summary>The height.</summary>
    public double? Height { get; set; }
}
