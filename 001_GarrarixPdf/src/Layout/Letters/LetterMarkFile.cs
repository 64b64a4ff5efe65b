namespace Garrarix.Pdf.Layout.Letters;

/// <summary>A fold or punch mark of a letter standard file, in millimetres from the top of the sheet.</summary>
internal sealed class LetterMarkFile
{
    /// <summary>The mark's name.</summary>
    public string? Name { get; set; }
    /// <summary>How far from the top of the sheet the mark stands.</summary>
    public double? Top { get; set; }
    /// <summary>Where the mark's measure comes from.</summary>
    public string? Source { get; set; }
}
