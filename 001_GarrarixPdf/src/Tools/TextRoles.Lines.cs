using Garrarix.Pdf.Extract;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Tools;

internal static partial class TextRoles
{
    /// <summary>
    /// The extracted lines of a page as the inspection counts them: each with its size, the roles its marked
    /// content has in the structure tree (or Artifact, for an artifact), Table when its centre lies in one of
    /// <paramref name="tableBounds"/>, and the language its structure element declares, else the document's.
    /// </summary>
    public static List<TextLineInfo> Lines(int pageIndex, PdfDictionary page, IEnumerable<TextLine> lines,
        StructureMap structure, string? declaredLanguage, IReadOnlyList<PdfRectangle>? tableBounds = null)
    {
        var result = new List<TextLineInfo>();
        foreach (var line in lines)
        {
            if (string.IsNullOrWhiteSpace(line.Text))
                continue;
            var role = TextRole.None;
            string? language = null;
            double size = 0;
            foreach (var glyph in line.Glyphs)
            {
                size = Math.Max(size, glyph.FontSize);
                if (glyph.IsArtifact)
                    role |= TextRole.Artifact;
                else if (glyph.MarkedContentId is { } mcid && structure.TryGet(page, glyph.Marked?.Stream, mcid, out var info))
                {
                    role |= info.Role;
                    language ??= info.Language;
                }
                language ??= glyph.Language;
            }
            if (tableBounds is { Count: > 0 })
            {
                var cx = (line.Bounds.Left + line.Bounds.Right) / 2;
                var cy = (line.Bounds.Bottom + line.Bounds.Top) / 2;
                if (tableBounds.Any(b => cx >= b.Left && cx <= b.Right && cy >= b.Bottom && cy <= b.Top))
                    role |= TextRole.Table;
            }
            result.Add(new TextLineInfo(pageIndex, line.Text, line.Bounds, size, language ?? declaredLanguage, role));
        }
        return result;
    }
}
