namespace Garrarix.Pdf.Designer.Editing;

/// <summary>
/// The page attributes moved between the document level and a section: the paper size, its
/// landscape flag, and the page margins.
/// </summary>
/// <param name="Size">Named paper size (<c>A4</c>); empty when unset.</param>
/// <param name="Landscape">Whether the page is laid out landscape.</param>
/// <param name="Margin">CSS margin shorthand; empty when unset.</param>
public sealed record PageSetup(string Size, bool Landscape, string Margin);
