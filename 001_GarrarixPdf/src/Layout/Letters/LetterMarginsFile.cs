namespace Garrarix.Pdf.Layout.Letters;

/// <summary>The page margins of a letter standard file, in millimetres.</summary>
internal sealed class LetterMarginsFile
{
    /// <summary>The top margin.</summary>
    public double? Top { get; set; }
    /// <summary>The right margin.</summary>
    public double? Right { get; set; }
    /// <summary>The bottom margin.</summary>
    public double? Bottom { get; set; }
    /// <summary>The left margin.</summary>
    public double? Left { get; set; }
}
