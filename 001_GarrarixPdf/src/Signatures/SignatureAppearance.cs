/*
 * Builds a PDF form XObject stream that draws the given text as left-aligned lines in Helvetica,
 * starting at the top of a width-by-height box. Create sizes the font to fit the line count and
 * writes the content operators, and Escape turns each line into a PDF literal string.
 */
using System.Globalization;
using System.Text;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Signatures;

internal static class SignatureAppearance
{
    public static PdfStream Create(double width, double height, string text)
    {
        string[] lines = text.Replace("\r", string.Empty, StringComparison.Ordinal).Split('\n');
        // The font size fills the height at 1.25 leading, capped at 10 and floored at 4. For
        // example, height 20 with 2 lines gives 16 / 2.5 = 6.4.
        double fontSize = Math.Clamp(Math.Min((height - 4d) / (lines.Length * 1.25d), 10d), 4d, 10d);
        double leading = fontSize * 1.25d;
        var stream = new StringBuilder();
        // The first baseline sits 2 units plus one font size below the top, and each T* moves down
        // by the TL leading.
        stream.Append(string.Create(CultureInfo.InvariantCulture, $"q 0 0 0 rg BT /F1 {fontSize:0.##} Tf {leading:0.##} TL 2 {height - 2d - fontSize:0.##} Td"));
        foreach (string line in lines)
        {
            stream.Append(" (").Append(Escape(line)).Append(") Tj T*");
        }
        stream.Append(" ET Q");
        var font = new PdfDictionary
        {
            [PdfName.Type] = PdfName.Of("Font"),
            [PdfName.Subtype] = PdfName.Of("Type1"),
            [PdfName.Of("BaseFont")] = PdfName.Of("Helvetica"),
            [PdfName.Of("Encoding")] = PdfName.Of("WinAnsiEncoding")
        };
        var resources = new PdfDictionary { [PdfName.Of("Font")] = new PdfDictionary { [PdfName.Of("F1")] = font } };
        var form = new PdfDictionary
        {
            [PdfName.Type] = PdfName.Of("XObject"),
            [PdfName.Subtype] = PdfName.Of("Form"),
            [PdfName.Of("BBox")] = new PdfArray([PdfInteger.Of(0), PdfInteger.Of(0), new PdfReal(width), new PdfReal(height)]),
            [PdfName.Of("Resources")] = resources
        };
        return new PdfStream(form, Encoding.Latin1.GetBytes(stream.ToString()));
    }

    private static string Escape(string line)
    {
        var builder = new StringBuilder(line.Length);
        foreach (char ch in line)
        {
            // Characters above 0xFF have no single Latin-1 byte in the stream, so they become '?'.
            if (ch > 0xff)
            {
                builder.Append('?');
                continue;
            }
            if (ch is '(' or ')' or '\\')
            {
                builder.Append('\\');
            }
            builder.Append(ch);
        }
        return builder.ToString();
    }
}
