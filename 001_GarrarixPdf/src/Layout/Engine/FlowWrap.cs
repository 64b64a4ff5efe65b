namespace Garrarix.Pdf.Layout.Engine;

/// <summary>
/// One wrapping obstruction on a page: how the text flows around it
/// (<see cref="TextWrap"/>), its <see cref="FloatShape"/>, its <see cref="Outline"/>
/// as the width each of its rows takes, and its <see cref="Gap"/>.
/// </summary>
internal sealed record FlowWrap(
    TextWrap Wrap,
    FloatShape Shape,
    IReadOnlyList<(double Width, double Then)> Outline,
    double Gap);
