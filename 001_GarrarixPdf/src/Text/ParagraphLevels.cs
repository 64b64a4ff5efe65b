using System.Text;

namespace Garrarix.Pdf.Text;

/// <summary>The paragraph level rules P2 and P3 of UAX #9 over UTF-16 text.</summary>
internal static class ParagraphLevels
{
    /// <summary>
    /// The level of the first strong character of the text, skipping what isolates enclose: 1 for
    /// R or AL, 0 for L or when there is none.
    /// </summary>
    /// <param name="text">The paragraph.</param>
    /// <returns>The paragraph level.</returns>
    public static int FirstStrongLevel(ReadOnlySpan<char> text)
    {
        var isolates = 0;
        for (var i = 0; i < text.Length;)
        {
            Rune.DecodeFromUtf16(text[i..], out var rune, out var consumed);
            i += consumed;
            switch (UnicodeProperties.GetBidiClass(rune.Value))
            {
                case BidiClass.LRI or BidiClass.RLI or BidiClass.FSI:
                    isolates++;
                    break;
                case BidiClass.PDI:
                    if (isolates > 0) isolates--;
                    break;
                case BidiClass.B:
                    return 0;
                case BidiClass.L when isolates == 0:
                    return 0;
                case BidiClass.R or BidiClass.AL when isolates == 0:
                    return 1;
            }
        }
        return 0;
    }
}
