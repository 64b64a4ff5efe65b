namespace Garrarix.Pdf.Search;

/// <summary>
/// Positional record, so headings with identical fields compare equal; Title may be null.
/// </summary>
internal sealed record SearchHeading(
    int PageIndex,
    int Start,
    int End,
    string? Title,
    double Rank);
