using System.Collections.Generic;
using System.Text;
using Garrarix.Pdf.Templates.Syntax;

namespace Garrarix.Pdf.Designer.Editing;

// The leanest meaningful measure: whitespace-separated text, actual
// content = characters a human would call a word — letters and digits.
// No hyphen handling (a measure never undercounts; 'a - b' is honestly
// two words either way), no locale number grouping ('1 000' counts as
// two tokens — over-count, the measure's rule).
//
// Counted over DISPLAYED text: `master` subtrees are dropped whole,
// because a draft's tag vocabulary and visible text are the same sentence
// twice over — counting both would double every draft on sight. `data`
// is skipped for the same reason it renders as attributes: it is not
// text at all.
public static class WordCount
{
    static readonly HashSet<string> Skipped = new(StringComparer.Ordinal)
        { "styles", "style", "master", "masters", "data", "meta", "script", "fonts" };

    public static int Count(AxtDocument document)
    {
        // A null document or a missing root counts as 0.
        var root = document?.Root;
        return root is null ? 0 : Count(root);
    }

    public static int Count(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // A token counts only once it contains a letter or digit. "—" or "--" alone adds nothing,
        // and "a-b" is one word.
        int words = 0, wordChars = 0;
        var inWord = false;
        foreach (var c in text)
        {
            if (char.IsWhiteSpace(c))
            {
                inWord = false;
                continue;
            }
            if (!inWord)
            {
                inWord = true;
                // Resetting at each word start lets the first letter or digit of this token count
                // it, even after leading punctuation.
                wordChars = 0;
            }
            // at most once per word, however many letters it has
            if (wordChars == 0 && char.IsLetterOrDigit(c))
            {
                words++;
                wordChars = 1;
            }
        }
        return words;
    }

    // One element's displayed text words; blocks and skipped subtrees
    // become spaces so the element reads as words, not one long token.
    public static int Count(AxtElement element)
    {
        ArgumentNullException.ThrowIfNull(element);
        var text = new StringBuilder();
        AppendText(element, text);
        return Count(text.ToString());
    }

    static void AppendText(AxtElement element, StringBuilder text)
    {
        // Skipping goes by local name alone, whatever the prefix. The space keeps text on either
        // side from joining.
        if (Skipped.Contains(element.LocalName))
        {
            text.Append(' ');
            return;
        }
        var block = IsBlock(element);
        // Padding blocks makes `<p>one</p><p>two</p>` read "one two", which is 2 words and not 1.
        if (block) text.Append(' ');
        foreach (var child in element.Nodes)
        {
            if (child is AxtText run) text.Append(run.Value);
            else if (child is AxtElement el) AppendText(el, text);
        }
        if (block) text.Append(' ');
    }

    static bool IsBlock(AxtElement element)
    {
        // Anything not listed, including unknown elements, is treated as a block.
        return element.LocalName is not (
            "strong" or "em" or "span" or "link" or "code" or "sup" or "sub" or "field" or "small"
                or "a" or "b" or "i" or "s" or "u");
    }
}
