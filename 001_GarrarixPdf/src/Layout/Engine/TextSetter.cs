namespace Garrarix.Pdf.Layout.Engine;

using Garrarix.Pdf.Graphics;

/// <summary>Substitutes the characters the standard font cannot draw, so that one unencodable letter cannot fail a whole paragraph at show time.</summary>
internal static class TextSetter
{
    public static string Showable(string text, PdfStandardFont font)
    {
        var everything = true;
        // Scans first so that text the font can fully draw is returned as it is, with no copy.
        foreach (var ch in text.AsSpan())
            if (ch != '\n' && !font.CanEncode(ch))
            {
                everything = false;
                break;
            }

        if (everything)
            return text;

        return string.Create(text.Length, (text, font), (destination, state) =>
        {
            for (var i = 0; i < state.text.Length; i++)
            {
                var ch = state.text[i];
                // Newlines stay for line breaking. A tab becomes a space and anything else
                // undrawable becomes '?', so the length never changes.
                destination[i] = ch switch
                {
                    '\t' => ' ',
                    '\n' => '\n',
                    _ => state.font.CanEncode(ch) ? ch : '?',
                };
            }
        });
    }
}
