namespace Garrarix.Pdf.Parsing;

/// <summary>How malformed input is met.</summary>
public enum ParseMode
{
    /// <summary>Repairs what it can and reports each repair.</summary>
    Lenient,
    /// <summary>Throws at the first problem.</summary>
    Strict,
}
