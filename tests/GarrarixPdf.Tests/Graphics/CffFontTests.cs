using System.Buffers.Binary;
using System.Text;
using Garrarix.Pdf.Fonts;
using Garrarix.Pdf.Fonts.Cff;

namespace GarrarixPdf.Tests.Graphics;

/// <summary>A real CFF font program: the CFF table of Nimbus Sans from Debian's fonts-urw-base35.</summary>
public class CffFontTests
{
    private const string NimbusSans = "/usr/share/fonts/opentype/urw-base35/NimbusSans-Regular.otf";

    [Fact]
    public void ReadsCharsetEncodingWidthsAndOutlines()
    {
        var cff = new CffFont(CffTable(NimbusSans), false);

        Assert.Equal("NimbusSans-Regular", cff.FontName);
        Assert.Equal(855, cff.GlyphCount);
        Assert.False(cff.IsCidKeyed);
        // The Top DICT leaves FontMatrix at its 1/1000 em default.
        Assert.Null(cff.FontMatrix);

        // The charset names glyph 34 by the standard string "A" (SID 34), and the Standard
        // encoding the font uses maps code 65 to that SID.
        Assert.Equal(34, cff.GlyphForSid(34));
        Assert.Equal(34, cff.GlyphForCode('A'));
        // Glyph 244 is named by the first custom string of the String INDEX.
        Assert.Equal(391, cff.GlyphSid(244));
        Assert.Equal("IJ", Encoding.ASCII.GetString(cff.Strings[0].Span));

        // The width operand is added to the Private DICT's nominalWidthX (615): A is 667 wide.
        var interpreter = new CharStringInterpreter(cff);
        Assert.Equal(667, cff.Privates[0].NominalWidthX + interpreter.ReadWidth(34, out var known)!.Value);
        Assert.True(known);

        // The outer contour of A: a move, then lines, in absolute coordinates.
        var outline = interpreter.Outline(34);
        Assert.Equal([0, 474, 219, 1, 549, 0, 1, 653, 0, 1, 397, 729], outline.Take(12));
        // Two contours: the outer one and the counter.
        var moves = 0;
        for (var i = 0; i < outline.Count; i += outline[i] == 2 ? 7 : 3)
        {
            if (outline[i] == 0)
                moves++;
        }

        Assert.Equal(2, moves);
    }

    [Fact]
    public void OpenTypeFontWithCffOutlines_GivesTheGlyphOutline()
    {
        var font = OpenTypeFont.Load(NimbusSans);

        Assert.Equal(FontOutlineFormat.Cff, font.OutlineFormat);
        Assert.False(font.GetGlyphOutline(34).IsEmpty);
    }

    /// <summary>The CFF table of an OpenType file, found through its table directory.</summary>
    private static byte[] CffTable(string path)
    {
        var file = File.ReadAllBytes(path);
        int count = BinaryPrimitives.ReadUInt16BigEndian(file.AsSpan(4));
        for (var i = 0; i < count; i++)
        {
            var record = file.AsSpan(12 + 16 * i);
            if (Encoding.ASCII.GetString(record[..4]) == "CFF ")
            {
                var offset = (int)BinaryPrimitives.ReadUInt32BigEndian(record[8..]);
                var length = (int)BinaryPrimitives.ReadUInt32BigEndian(record[12..]);
                return file[offset..(offset + length)];
            }
        }

        throw new InvalidDataException("The font has no CFF table.");
    }
}
