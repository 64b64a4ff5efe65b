namespace Garrarix.Pdf.Layout.Letters;

/// <summary>A letter standard as its JSON file writes it, lengths in millimetres; <see cref="LetterStandard.FromJson(string)"/> checks it and builds the standard.</summary>
internal sealed class LetterStandardFile
{
    /// <summary>The identifier AXT names the standard by.</summary>
    public string? Id { get; set; }
    /// <summary>The standard's name.</summary>
    public string? Name { get; set; }
    /// <summary>Where the standard's measures come from.</summary>
    public string? Source { get; set; }
    /// <summary>The sheet.</summary>
    public LetterPageFile? Page { get; set; }
    /// <summary>The page margins.</summary>
    public LetterMarginsFile? Margins { get; set; }
    /// <summary>How far from the top of the first page the body starts.</summary>
    public double? FirstPageBodyTop { get; set; }
    /// <summary>The zones by name.</summary>
    public Dictionary<string, LetterZoneFile>? Zones { get; set; }
    /// <summary>The columns of the reference line, from the left margin.</summary>
    public List<double>? ReferenceLineColumns { get; set; }
    /// <summary>The fold marks.</summary>
    public List<LetterMarkFile>? FoldMarks { get; set; }
    /// <summary>The punch mark.</summary>
    public LetterMarkFile? PunchMark { get; set; }
    /// <summary>The envelopes the letter fits.</summary>
    public List<LetterEnvelopeFile>? Envelopes { get; set; }
    /// <summary>The country of the standard, ISO 3166-1 alpha-2.</summary>
    public string? Country { get; set; }
}
