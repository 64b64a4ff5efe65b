namespace Garrarix.Pdf.Designer.Editing;

/// <summary>
/// The outcome of pasting styles other than by class: the source's tag, its named definitions, or both.
/// </summary>
/// <remarks>
/// <see cref="Added"/> and <see cref="Renamed"/> say what was brought in and what it was given, and are
/// empty when the paste did not get that far.
/// </remarks>
/// <param name="Result">Whether the authored source changed at all.</param>
/// <param name="Added">Each pasted item's name, in paste order. Empty when nothing was pasted.</param>
/// <param name="Renamed">Arriving name to the name it actually landed under, for the items that collided.</param>
public sealed record PasteResult(
    EditResult Result,
    IReadOnlyList<string> Added,
    IReadOnlyDictionary<string, string> Renamed);
