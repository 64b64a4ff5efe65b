using System.Text;
using System.Text.RegularExpressions;
using Garrarix.Pdf.Designer.Rendering;
using Garrarix.Pdf.Designer.Services;

namespace Garrarix.Pdf.Designer.Editing;

/// <summary>
/// Where a click on a page belongs in the model: between which letters, as a caret over the
/// template's text with fields kept as they are.
/// </summary>
/// <remarks>
/// <para>
/// The page shows the resolved text, so a click's position in the model comes from the
/// laid-out letters: find the line the click is on, count the letters before it, and walk
/// the same count through the template where whitespace is not a letter.
/// </para>
/// </remarks>
public static partial class ClickCaret
{
    /// <summary>The caret in <paramref name="text" /> for a click at (<paramref name="x" />, <paramref name="y" />).</summary>
    /// <param name="text">The markup's text, fields as they are.</param>
    /// <param name="scene">The laid-out page.</param>
    /// <param name="box">The clicked span's box.</param>
    /// <param name="x">The click, page points.</param>
    /// <param name="y">The click, page points.</param>
    /// <returns>The caret, clamped to the text.</returns>
    public static int At(string text, PageScene scene, PageBox box, double x, double y)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(scene);
        // Whitespace glyphs are dropped. A glyph counts only if its centre lies in the box, edges
        // included.
        var glyphs = scene.Glyphs
            .Where(g => !string.IsNullOrWhiteSpace(g.Text))
            .Select(g => (Text: g.Text, g.Bounds))
            .Where(g => g.Bounds.Center.X >= box.X && g.Bounds.Center.X <= box.X + box.Width
                                                   && g.Bounds.Center.Y >= box.Y
                                                   && g.Bounds.Center.Y <= box.Y + box.Height)
            .ToList();
        // With no letters in the box, the caret goes to the end of the text.
        if (glyphs.Count == 0)
        {
            return text.Length;
        }
        // Lines: glyph rectangles that overlap by half a line or more, top to bottom.
        List<(double Top, double Bottom)> lines = [];
        foreach (var b in glyphs.Select(g => g.Bounds).OrderBy(b => b.Top))
        {
            // A glyph joins the current line if its top lies at or above the line's midpoint. For
            // a line spanning 100–112 (midpoint 106), a top at 105 joins it and a top at 107
            // starts a new line.
            if (lines.Count > 0 && b.Top <= lines[^1].Bottom - (lines[^1].Bottom - lines[^1].Top) * 0.5)
            {
                lines[^1] = (lines[^1].Top, Math.Max(lines[^1].Bottom, b.Bottom));
            }
            else
            {
                lines.Add((b.Top, b.Bottom));
            }
        }
        // A click inside a line has distance 0. A click between lines takes the nearer one, and on
        // a tie the upper one.
        var line = lines.MinBy(l => y < l.Top ? l.Top - y : y > l.Bottom ? y - l.Bottom : 0);
        int before = 0, total = 0;
        StringBuilder shown = new();
        // Glyphs are walked in scene order, which is also the order of the shown text.
        foreach (var g in glyphs)
        {
            int letters = Letters(g.Text.AsSpan());
            total += letters;
            foreach (var c in g.Text)
            {
                if (!char.IsWhiteSpace(c))
                {
                    shown.Append(c);
                }
            }
            int glyphLine = lines.FindIndex(l => g.Bounds.Center.Y >= l.Top && g.Bounds.Center.Y <= l.Bottom);
            int clickedLine = lines.IndexOf(line);
            // && binds tighter than ||: a glyph counts if it is on an earlier line, or on the
            // clicked line with its centre left of the click.
            if (glyphLine < clickedLine || glyphLine == clickedLine && g.Bounds.Center.X < x)
            {
                before += letters;
            }
        }
        // The template matching what is shown is the position; where it does not (a padded
        // text, a field spaced off its substitution) the letters counted walk the template.
        return Index(text, shown.ToString(), before) ?? Index(text, before, total);
    }

    /// <summary>
    /// The caret in <paramref name="text" /> that ends a line reading <paramref name="shown" />
    /// with that many letters before it, or <see langword="null" /> when no placing of the
    /// template fits the line.
    /// </summary>
    /// <param name="text">The markup's text, fields as they are.</param>
    /// <param name="shown">The line's text, whitespace off both.</param>
    /// <param name="before">Letters on the line before the position.</param>
    public static int? Index(string text, string shown, int before)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(shown);
        // With no fields, null is returned and At falls back to counting letters.
        var fields = Field().Matches(text);
        if (fields.Count == 0)
        {
            return null;
        }
        // Pieces are the template text around the fields, whitespace removed, so there is one more
        // piece than fields. Piece i comes before field i.
        List<(int Start, int End, string Literal)> pieces = [];
        int at = 0;
        foreach (Match field in fields)
        {
            pieces.Add((at, field.Index, Strip(text.AsSpan(at, field.Index - at))));
            at = field.Index + field.Length;
        }
        pieces.Add((at, text.Length, Strip(text.AsSpan(at))));
        // Each piece of text met where the shown text lets it, in order.
        var position = new int[pieces.Count];
        int next = 0;
        for (int i = 0; i < pieces.Count; i++)
        {
            string piece = pieces[i].Literal;
            // The first piece must start the shown text and the last must end it without
            // overlapping earlier pieces. Middle pieces take their leftmost match after the
            // previous one. For "Total: {sum} EUR" shown as "Total:42EUR", the pieces sit at 0 and
            // 8.
            int found = i == 0
                ? (shown.StartsWith(piece, StringComparison.Ordinal) ? 0 : -1)
                : i == pieces.Count - 1
                    ? (shown.EndsWith(piece, StringComparison.Ordinal) && shown.Length - piece.Length >= next
                        ? shown.Length - piece.Length
                        : -1)
                    : piece.Length == 0 ? next : shown.IndexOf(piece, next, StringComparison.Ordinal);
            if (found < 0)
            {
                return null;
            }
            position[i] = found;
            next = found + piece.Length;
        }
        // A position within a piece of text is in that text; otherwise it is between the pieces.
        for (int i = 0; i < pieces.Count; i++)
        {
            var (start, end, literal) = pieces[i];
            // An empty piece takes a position only at its exact place, unless it is the last
            // piece.
            if (before >= position[i] && before <= position[i] + literal.Length
                                      && (literal.Length > 0 || i == pieces.Count - 1
                                          || before == position[i]))
            {
                // An empty piece gives 0 at the start of the text, or otherwise the end of the
                // field before it.
                return literal.Length == 0
                    ? i == 0 ? 0 : start
                    : After(text, start, end, before - position[i]);
            }
            if (i < fields.Count)
            {
                int fieldEnd = position[i] + literal.Length;
                int after = position[i + 1];
                // In the example above, before 7 falls inside "42". It is 1 from each end, and a
                // tie goes to the field's start.
                if (before > fieldEnd && before < after)
                {
                    var field = fields[i];
                    // A position inside a field's result goes to the nearer end of the field.
                    return before - fieldEnd <= after - before
                        ? field.Index
                        : field.Index + field.Length;
                }
            }
        }
        return text.Length;
    }

    private static string Strip(ReadOnlySpan<char> text)
    {
        StringBuilder sb = new(text.Length);
        foreach (char c in text)
        {
            if (!char.IsWhiteSpace(c))
            {
                sb.Append(c);
            }
        }
        return sb.ToString();
    }

    /// <inheritdoc cref="Index(string,string,int)" />
    public static int Index(string text, int before, int shown)
    {
        ArgumentNullException.ThrowIfNull(text);
        var fields = Field().Matches(text);
        if (fields.Count == 0)
        {
            return After(text, 0, text.Length, before);
        }
        var first = fields[0];
        var last = fields[^1];
        // firstFrom counts the letters before the first field and lastFrom the letters after the
        // last. Here the parameter shown is the total letter count on the line.
        int firstFrom = Letters(text.AsSpan(0, first.Index));
        int lastFrom = Letters(text.AsSpan(last.Index + last.Length));
        // A position in the text before the first field or after the last one is in that text.
        if (before <= firstFrom && firstFrom > 0)
        {
            return After(text, 0, first.Index, before);
        }
        // pos is the number of letters from the position to the line's end. With "Total: {sum}
        // EUR", before 10 and shown 11, pos is 1 and the caret lands after "EU".
        int pos = shown - before;
        if (pos <= lastFrom && lastFrom > 0)
        {
            return After(text, last.Index + last.Length, text.Length, lastFrom - pos);
        }
        // A position that falls in a field's result (or in no literal text) is at an end
        // of the first field.
        return before > firstFrom ? first.Index + first.Length : first.Index;
    }

    /// <summary>
    /// Returns the index just past the letters-th non-whitespace character from start. A count of 0
    /// or less gives start, and a count that runs past the range gives end.
    /// </summary>
    private static int After(string text, int start, int end, int letters)
    {
        if (letters <= 0)
        {
            return start;
        }
        int count = 0;
        for (int i = start; i < end; i++)
        {
            if (!char.IsWhiteSpace(text[i]) && ++count == letters)
            {
                return i + 1;
            }
        }
        return end;
    }

    private static int Letters(ReadOnlySpan<char> text)
    {
        int count = 0;
        foreach (char c in text)
        {
            if (!char.IsWhiteSpace(c))
            {
                count++;
            }
        }
        return count;
    }

    /// <summary>
    /// A field is a brace or guillemet pair with no nesting; an unmatched one stays literal text.
    /// </summary>
    [GeneratedRegex(@"\{[^{}]*\}|«[^«»]*»")]
    private static partial Regex Field();
}
