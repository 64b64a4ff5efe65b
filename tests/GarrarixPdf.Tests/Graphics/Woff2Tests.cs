/*
 * Round-trips a system TrueType font through the external woff2_compress tool and reads both files
 * with SfntContainer. Every table except glyf, loca and head must come back byte for byte. The
 * rebuilt glyf and loca must match in length and, glyph by glyph, in header, end points and
 * instructions. All work happens in a temporary directory that is deleted afterwards.
 */
using System.Diagnostics;
using Garrarix.Pdf.Fonts.OpenType;

namespace GarrarixPdf.Tests.Graphics;

/// <summary>WOFF 2.0 fonts unpack to the tables of the font they were made from.</summary>
/// <remarks>Needs Debian's fonts-dejavu-core and woff2 (woff2_compress) packages.</remarks>
public class Woff2Tests
{
    private const string DejaVuSans = "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf";

    [Fact]
    public void ReadGivesBackTheTablesAndGlyphs()
    {
        var dir = Directory.CreateTempSubdirectory();
        try
        {
            var ttfPath = Path.Combine(dir.FullName, "font.ttf");
            File.Copy(DejaVuSans, ttfPath);
            // woff2_compress writes the .woff2 next to its input, which is why the font is copied
            // into the temporary directory first. Standard output is drained before waiting, so
            // the child cannot stall on a full pipe.
            using (var process = Process.Start(new ProcessStartInfo("woff2_compress", ttfPath) { RedirectStandardOutput = true })!)
            {
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }

            var ttf = SfntContainer.Read(File.ReadAllBytes(ttfPath), 0);
            var woff2Bytes = File.ReadAllBytes(Path.ChangeExtension(ttfPath, ".woff2"));
            Assert.Equal(1, SfntContainer.CountFaces(woff2Bytes));
            var woff2 = SfntContainer.Read(woff2Bytes, 0);

            Assert.Equal(ttf.SfntVersion, woff2.SfntVersion);
            Assert.Equal(ttf.Tags.Order(), woff2.Tags.Order());
            var glyf = BigEndian.TagFromString("glyf");
            var loca = BigEndian.TagFromString("loca");
            foreach (var tag in ttf.Tags.Where(t => t != glyf && t != loca && t != BigEndian.TagFromString("head")))
            {
                ttf.TryGetTable(tag, out var expected);
                woff2.TryGetTable(tag, out var actual);
                // hmtx comes back from its transform, the others as stored.
                Assert.True(expected.Span.SequenceEqual(actual.Span), BigEndian.TagToString(tag));
            }

            // glyf and loca are rebuilt from the transform's streams: each glyph keeps its
            // contours, box, end points and instructions.
            ttf.TryGetTable(BigEndian.TagFromString("head"), out var head);
            // Offset 50 of head is indexToLocFormat. A value of 1 means 32-bit loca offsets; 0
            // means 16-bit offsets stored halved.
            var longLoca = BigEndian.I16(head.Span, 50) == 1;
            ttf.TryGetTable(glyf, out var glyfA);
            ttf.TryGetTable(loca, out var locaA);
            woff2.TryGetTable(glyf, out var glyfB);
            woff2.TryGetTable(loca, out var locaB);
            Assert.Equal(locaA.Length, locaB.Length);
            // loca has one more entry than there are glyphs. For example, a 16-bit loca of 2000
            // bytes holds 1000 offsets, so 999 glyphs.
            var glyphs = (locaA.Length / (longLoca ? 4 : 2)) - 1;
            for (int g = 0; g < glyphs; g++)
            {
                var a = Glyph(glyfA.Span, locaA.Span, g, longLoca);
                var b = Glyph(glyfB.Span, locaB.Span, g, longLoca);
                Assert.Equal(a.IsEmpty, b.IsEmpty);
                if (a.IsEmpty)
                    continue;

                var contours = BigEndian.I16(a, 0);
                // A composite glyph (negative contour count) is compared on its 10-byte header
                // only. A simple glyph adds 2 bytes per contour end point, the 2-byte instruction
                // length and the instructions. For example, 3 contours and 5 instruction bytes
                // give 10 + 6 + 2 + 5 = 23.
                var header = contours < 0 ? 10 : 10 + (2 * contours) + 2 + BigEndian.U16(a, 10 + (2 * contours));
                Assert.True(a[..header].SequenceEqual(b[..header]), $"glyph {g}");
            }
        }
        finally
        {
            dir.Delete(true);
        }
    }

    private static ReadOnlySpan<byte> Glyph(ReadOnlySpan<byte> glyf, ReadOnlySpan<byte> loca, int glyph, bool longLoca)
    {
        // Short loca entries hold offsets divided by two, so they are doubled. Long entries are
        // used as stored. An empty glyph has equal start and end.
        var start = longLoca ? BigEndian.Offset32(loca, 4 * glyph) : 2 * BigEndian.U16(loca, 2 * glyph);
        var end = longLoca ? BigEndian.Offset32(loca, 4 * glyph + 4) : 2 * BigEndian.U16(loca, 2 * glyph + 2);
        return glyf[start..end];
    }
}
