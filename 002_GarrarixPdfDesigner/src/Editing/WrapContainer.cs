namespace Garrarix.Pdf.Designer.Editing;

/// <summary>
/// A container the wrap-in chooser can offer — a catalog element the author may place inside one the
/// selected element accepts.
/// </summary>
/// <param name="Name">The element's tag name, e.g. "column".</param>
/// <param name="Title">The friendly name shown in the chooser.</param>
/// <param name="OpenTag">The opening tag written around the selected element; the close tag is its mirror image.</param>
public sealed record WrapContainer(string Name, string Title, string OpenTag);
