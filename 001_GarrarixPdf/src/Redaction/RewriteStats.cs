/*
 * Counters and collected text from one content rewrite. One text buffer per redaction area is
 * created up front, so AreaText can be indexed by the area's position.
 */
using Garrarix.Pdf.Objects;
using System.Text;

namespace Garrarix.Pdf.Redaction;

internal sealed class RewriteStats
{
    public RewriteStats(int areaCount)
    {
        for (int index = 0; index < areaCount; index++)
        {
            AreaText.Add(new StringBuilder());
        }
    }

    public List<StringBuilder> AreaText { get; } = new();
    public int GlyphsRemoved { get; set; }
    public int HiddenGlyphsRemoved { get; set; }
    public int HiddenDrawingsRemoved { get; set; }
    public int ImagesCleared { get; set; }
    public int ImagesRemoved { get; set; }
    public int PathsRemoved { get; set; }
    public int PathsClipped { get; set; }
    /// <summary>
    /// Reference equality means separate dictionary objects with equal contents are tracked as
    /// distinct images.
    /// </summary>
    public HashSet<PdfDictionary> ClearedImages { get; } =
        new(ReferenceEqualityComparer.Instance);
    public List<string> Problems { get; } = new();
    public List<int> HiddenRunGlyphs { get; } = new();
    public List<string> Notices { get; } = new();
}
