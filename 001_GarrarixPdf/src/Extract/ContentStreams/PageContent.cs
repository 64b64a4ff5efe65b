/*
 * Holds one page's intermediate extraction results: glyph, segment, image and path lists and
 * message lists, all starting empty, plus a flag marking the page incomplete.
 */
namespace Garrarix.Pdf.Extract.ContentStreams;

/// <summary>Contenido intermedio de una página.</summary>
internal sealed class PageContent(int pageNumber, int glyphCapacity = 0)
{
	public int PageNumber { get; } = pageNumber;
	/// <summary>
	/// glyphCapacity only presizes this list; with the default zero it still grows as glyphs are
	/// added.
	/// </summary>
	public List<TextGlyph> Glyphs { get; } = new(glyphCapacity);
	public List<Segment> Segments { get; } = [];
	public List<ExtractedImage> Images { get; } = [];
	public List<ExtractedPath> Paths { get; } = [];
	public List<string> Warnings { get; } = [];
	public List<string> HiddenTextLimits { get; } = [];
	public List<string> HiddenTextFindings { get; } = [];
	public List<string> AnnotationTexts { get; } = [];
	public bool Incomplete { get; set; }
}
