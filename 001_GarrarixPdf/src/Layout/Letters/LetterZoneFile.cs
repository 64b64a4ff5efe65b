namespace Garrarix.Pdf.Layout.Letters;

/// <summary>A zone of a letter standard file, in millimetres from the top-left corner of the sheet.</summary>
internal sealed class LetterZoneFile
{
    /// <summary>The left edge.</summary>
    public double? Left { get; set; }
    /// <summary>The top edge.</summary>
    public double? Top { get; set; }
    /// <summary>The width.</summary>
    public double? Width { get; set; }
    /// <summary>The height.</summary>
    public double? Height { get; set; }
    /// <summary>Where the zone's measures come from.</summary>
    public string? Source { get; set; }
}
