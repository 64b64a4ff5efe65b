namespace Garrarix.Pdf.Layout.Engine;

/// <summary>
/// How a footnote fits a page: <see cref="From"/> the line it starts from,
/// <see cref="Room"/> the room it takes, <see cref="Width"/> its width, and
/// <see cref="Heights"/> its measured heights.
/// </summary>
internal sealed record NotePlan(
    int From,
    double Room,
    double Width,
    List<double> Heights);
