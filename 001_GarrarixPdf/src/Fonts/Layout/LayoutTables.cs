/*
 * Opens the GDEF, GSUB, GPOS and kern tables of a face when they are present, leaving the matching
 * property null when one is absent. Glyph classification is exposed as a delegate built once in
 * the constructor.
 */
using System;

namespace Garrarix.Pdf.Fonts.Layout;

/// <summary>
/// The glyph substitution and positioning tables a face carries: glyph
/// classes, lookups, and the legacy kern table.
/// </summary>
internal sealed class LayoutTables
{
    public LayoutTables(OpenTypeFont.FontCore core)
    {
        ReadOnlyMemory<byte>? table = core.Table("GDEF");
        if (table != null)
        {
            Gdef = new GdefTable(table.Value);
        }

        table = core.Table("GSUB");
        if (table != null)
        {
            Gsub = new OtlTable(table.Value, false);
        }

        table = core.Table("GPOS");
        if (table != null)
        {
            Gpos = new OtlTable(table.Value, true);
        }

        table = core.Table("kern");
        if (table != null)
        {
            Kern = KernTable.TryRead(table.Value);
        }

        // The delegate is bound to Classify, which reads Gdef on each call rather than capturing
        // it.
        Classifier = Classify;
    }

    public GdefTable Gdef { get; }

    public Func<int, (int GlyphClass, int MarkAttachClass)>
        Classifier { get; }

    public OtlTable Gsub { get; }

    public OtlTable Gpos { get; }

    public KernTable Kern { get; }

    private (int GlyphClass, int MarkAttachClass) Classify(int glyph)
    {
        GdefTable gdef = Gdef;
        // Without a GDEF table or its glyph class definition both classes come back as 0, even if
        // a mark attachment class definition exists.
        return gdef == null || !gdef.HasGlyphClasses
            ? (0, 0)
            : (gdef.GlyphClass(glyph), gdef.MarkAttachClass(glyph));
    }
}
