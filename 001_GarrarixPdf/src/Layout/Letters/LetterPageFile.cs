namespace Garrarix.Pdf.Layout.Letters;

/// <summary>The sheet of a letter standard file: a named size, or a width and height in millimetres.</summary>
internal sealed class LetterPageFile
{
    /// <summary>A named page size, such as A4.</summary>
    public string? Size { get; set; }
    /// <summary>The width in millimetres.</summary>
    public double? Width { get; set; }
    /// <summary>The height in millimetres.</summary>
    public double? Height { get; set; }
}
