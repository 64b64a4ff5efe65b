using System.Globalization;
using System.Text;

namespace Garrarix.Pdf.Designer.Editing;

/// <summary>
/// A parsed stylesheet: the top level rules in document order, with their positions in the text, and the edits
/// that return the changed text. At-rules are skipped whole.
/// </summary>
public sealed class CssSheet
{
    /// <summary>
    /// Only Parse builds a sheet. Edits return new text and leave this sheet unchanged, so parse
    /// the result before editing again.
    /// </summary>
    CssSheet(string text, IReadOnlyList<CssRule> rules)
    {
        Text = text;
        Rules = rules;
    }

    public string Text { get; }

    public IReadOnlyList<CssRule> Rules { get; }

    /// <summary>Every top level rule, in document order. At-rule blocks keep their braces and are skipped whole.</summary>
    public static CssSheet Parse(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        var rules = new List<CssRule>();
        var i = 0;
        while (i < text.Length)
        {
            i = SkipSpaceAndComments(text, i);
            if (i >= text.Length) break;

            // A stray '}' at the top level is skipped, so the loop still moves forward.
            if (text[i] == '}') { i++; continue; }

            var start = i;
            var atRule = text[i] == '@';

            var end = FindOutside(text, i, "{;");
            // Past this point no '{' or ';' stands outside strings, comments and parentheses, so
            // the rest holds no rule.
            if (end < 0) break;

            // An at rule without a body (@charset "utf-8";, @import url(...);) is skipped whole.
            if (text[end] == ';') { i = end + 1; continue; }

            var open = end;
            var close = MatchingBrace(text, open);

            if (atRule)
            {
                // An at-rule whose block never closes takes the rest of the text with it.
                i = close < 0 ? text.Length : close + 1;
                continue;
            }

            var selector = start;
            // SelectorEnd stops before the whitespace in front of '{', so SetSelectors keeps that
            // space.
            var prelude = end;
            while (prelude > selector && char.IsWhiteSpace(text[prelude - 1])) prelude--;

            // An unclosed block runs to the end of the text and Close is then Text.Length. This is
            // why the edits clamp Close + 1 with Math.Min.
            var stop = close < 0 ? text.Length : close;
            var selectors = SplitSelectors(StripComments(text[selector..prelude]));

            // A prelude that is empty once its comments are removed gives no rule, but its block
            // is still skipped.
            if (selectors.Count > 0)
                rules.Add(new(selectors, selector, prelude, open, stop, Declarations(text, open + 1, stop)));

            i = close < 0 ? text.Length : close + 1;
        }

        return new(text, rules);
    }

    /// <summary>
    /// A selector, with its HTML entities unescaped, spaces around '>' and its whitespace collapsed, so that two
    /// spellings of the same selector can be compared.
    /// </summary>
    public static string NormalizeSelector(string selector)
    {
        ArgumentNullException.ThrowIfNull(selector);

        // Unescaping first lets "&gt;" be spaced like ">". For example, "div>p" and "div  &gt;  p"
        // both become "div > p".
        var text = Unescape(selector).Replace(">", " > ", StringComparison.Ordinal);
        return string.Join(' ', text.Split([' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>Whether the selector is a single class selector, and the class name when it is.</summary>
    public static bool IsClassSelector(string selector, out string name)
    {
        ArgumentNullException.ThrowIfNull(selector);

        name = string.Empty;

        // A lone "." fails the length check. Compound selectors such as ".a.b" or ".a:hover" fail
        // IsName.
        if (selector.Length < 2 || selector[0] != '.' || !IsName(selector.AsSpan(1))) return false;

        name = selector[1..];
        return true;
    }

    /// <summary>A name the stylesheet can refer to it by: a letter, then letters, digits, '-' and '_'.</summary>
    public static bool IsName(ReadOnlySpan<char> name)
    {
        // Names are ASCII only, and may not start with a digit, '-' or '_'.
        if (name.Length == 0 || !char.IsAsciiLetter(name[0])) return false;

        foreach (var c in name)
            if (!char.IsAsciiLetterOrDigit(c) && c != '-' && c != '_') return false;

        return true;
    }

    /// <summary>Refuse a value that <see cref="StyleValues.IsSafeCss" /> rejects, because it could change other rules.</summary>
    static void RequireSafe(IEnumerable<string> values)
    {
        foreach (var value in values)
            if (value is not null && !StyleValues.IsSafeCss(value))
                throw new ArgumentException(
                    $"\"{value}\" cannot go into the style sheet: a semicolon, a brace or a comment would change other rules.",
                    nameof(values));
    }

    /// <summary>Apply <paramref name="changes"/> to one rule: set the properties it has, and add the ones it does not.</summary>
    /// <remarks>
    /// A change whose value is <c>null</c> removes the property. The edits are spliced from the end towards the
    /// start, so an earlier one cannot move the position of a later one.
    /// </remarks>
    public string SetDeclarations(CssRule rule, IReadOnlyList<KeyValuePair<string, string?>> changes)
    {
        ArgumentNullException.ThrowIfNull(rule);
        ArgumentNullException.ThrowIfNull(changes);
        // This check runs before any edit is built, so a rejected value changes nothing. A null
        // value means removal and is not checked.
        RequireSafe(changes.Select(c => c.Value));

        var edits = new List<(int Start, int End, string Replacement)>();
        var added = new List<(string Name, string Value)>();

        foreach (var (name, value) in changes)
        {
            var existing = rule.Declarations.Where(d => d.Name == name).ToList();

            if (value is null)
            {
                // Removal takes every declaration of that name, not only the last.
                edits.AddRange(existing.Select(Removal));
            }
            else if (existing.Count > 0)
            {
                // The last one wins, so that is the one that changes.
                var last = existing[^1];
                edits.Add((last.ValueStart, last.ValueEnd, value));

                // A declaration with no semicolon after it must not swallow the one we are about to add.
                if (!Text.AsSpan(last.ValueEnd, last.End - last.ValueEnd).Contains(';'))
                    edits.Add((last.ValueEnd, last.ValueEnd, ";"));
            }
            else
            {
                added.Add((name, value));
            }
        }

        if (added.Count > 0)
            edits.Add(Addition(rule, added, edits));

        return Splice(Text, edits);
    }

    /// <summary>Add a rule, in the layout of the file it goes into.</summary>
    /// <remarks>
    /// The layout is copied from <paramref name="after"/>, or from the last rule. When there is no rule to copy
    /// it from, the indent comes from <paramref name="layout"/> and more than two declarations go one per line.
    /// </remarks>
    public string AddRule(string selector, IReadOnlyList<KeyValuePair<string, string?>> declarations, CssLayout layout,
        CssRule? after = null)
    {
        ArgumentNullException.ThrowIfNull(selector);
        ArgumentNullException.ThrowIfNull(declarations);
        ArgumentNullException.ThrowIfNull(layout);
        RequireSafe(declarations.Select(d => d.Value));

        var anchor = after ?? (Rules.Count > 0 ? Rules[^1] : null);
        var indent = anchor is null ? layout.Indent : RuleIndent(anchor);
        var multiLine = anchor is null ? declarations.Count > 2 : IsMultiLine(anchor);
        // The inner indent is copied from the first declaration only when the anchor is multi-line
        // and has declarations. Otherwise it is two spaces past the rule's indent.
        var inner = anchor is { Declarations.Count: > 0 } && multiLine
            ? LineIndent(Text, anchor.Declarations[0].Start)
            : indent + "  ";

        var rule = new StringBuilder(selector).Append(" {");

        if (declarations.Count == 0)
            rule.Append(" }");
        else if (multiLine)
        {
            foreach (var (name, value) in declarations)
                rule.Append(layout.Newline).Append(inner).Append(name).Append(": ").Append(value).Append(';');

            rule.Append(layout.Newline).Append(indent).Append('}');
        }
        else
        {
            foreach (var (name, value) in declarations) rule.Append(' ').Append(name).Append(": ").Append(value).Append(';');
            rule.Append(" }");
        }

        return InsertRule(rule.ToString(), layout, after);
    }

    /// <summary>Insert a rule that is already written out.</summary>
    /// <remarks>
    /// The rule goes on a new line behind <paramref name="after"/>, or behind the last rule, at that rule's
    /// indent. A comment on the same line as that rule stays with it.
    /// </remarks>
    public string InsertRule(string rule, CssLayout layout, CssRule? after = null)
    {
        ArgumentNullException.ThrowIfNull(rule);
        ArgumentNullException.ThrowIfNull(layout);

        // With no rule to copy from, trailing whitespace is replaced by the new rule on its own
        // line, followed by a newline and ClosingIndent.
        if (Rules.Count == 0)
        {
            var head = Text.TrimEnd();
            return head.Length == 0
                ? layout.Newline + layout.Indent + rule + layout.Newline + layout.ClosingIndent
                : head + layout.Newline + layout.Indent + rule + layout.Newline + layout.ClosingIndent;
        }

        var anchor = after ?? Rules[^1];
        var indent = RuleIndent(anchor);

        // Look past the horizontal whitespace behind the anchor's block for a comment on the same line.
        var insertAt = Math.Min(Text.Length, anchor.Close + 1);
        while (insertAt < Text.Length && Text[insertAt] is '\t' or ' ') insertAt++;

        // A comment that begins and ends on the anchor's line belongs to it, so the new rule goes behind the
        // comment. Otherwise the new rule goes directly behind the closing brace.
        if (insertAt + 1 < Text.Length && Text[insertAt] == '/' && Text[insertAt + 1] == '*'
            && Text.IndexOf("*/", insertAt + 2, StringComparison.Ordinal) is var end and >= 0
            && !Text.AsSpan(insertAt, end - insertAt).Contains('\n'))
            insertAt = end + 2;
        else
            insertAt = Math.Min(Text.Length, anchor.Close + 1);

        // The newline goes in front of the rule, so whatever followed the anchor, such as its line
        // break, still follows the new rule.
        return Text[..insertAt] + layout.Newline + indent + rule + Text[insertAt..];
    }

    public string RemoveRule(CssRule rule)
    {
        ArgumentNullException.ThrowIfNull(rule);

        // A rule with a style comment loses the comment first; the rule is then found again by its index in the
        // text that remains and removed there.
        if (StyleCommentOf(rule) is (_, _, _))
        {
            // The index is taken before the comment goes, because removing the comment moves every
            // later start and the rule can no longer be matched by its position. If the rule
            // cannot be found again, only the comment is removed.
            var index = IndexOf(rule);
            var without = Parse(SetStyleComment(rule, null));

            return index < 0 || index >= without.Rules.Count ? without.Text : without.RemoveRule(without.Rules[index]);
        }

        var start = rule.Start;
        var end = Math.Min(Text.Length, rule.Close + 1);

        // A rule that started a line takes its indent with it.
        while (start > 0 && Text[start - 1] is '\t' or ' ') start--;

        // And the spaces behind it.
        while (end < Text.Length && Text[end] is '\t' or ' ') end++;

        // For example, removing "b {}" from "a {}\r\n  b {}\r\n": start moves back over the two
        // spaces to just after '\n', end stops at '\r', and from moves back over "\r\n", leaving
        // "a {}\r\n".
        if ((start == 0 || Text[start - 1] == '\n') && (end == Text.Length || Text[end] is '\n' or '\r'))
        {
            var from = start;
            if (from > 0 && Text[from - 1] == '\n') from--;
            if (from > 0 && Text[from - 1] == '\r') from--;

            return Text[..from] + Text[end..];
        }

        // The rule shares its line with other text, so its indent stays and only the spaces behind
        // it go.
        return Text[..rule.Start] + Text[end..].TrimStart(' ', '\t');
    }

    /// <summary>Replace a rule's selectors.</summary>
    public string SetSelectors(CssRule rule, IReadOnlyList<string> selectors)
    {
        ArgumentNullException.ThrowIfNull(rule);
        ArgumentNullException.ThrowIfNull(selectors);

        return Text[..rule.Start] + string.Join(", ", selectors) + Text[rule.SelectorEnd..];
    }

    // --- the comment that is a rule's selector ---

    /// <summary>The comment directly in front of a rule, when it holds a <see cref="StyleNote"/>.</summary>
    /// <returns>Where the comment starts, where it ends, and the note in it.</returns>
    internal (int CommentStart, int CommentEnd, StyleNote Note)? StyleCommentOf(CssRule rule)
    {
        ArgumentNullException.ThrowIfNull(rule);

        var p = rule.Start;
        while (p > 0 && char.IsWhiteSpace(Text[p - 1])) p--;

        if (p < 4 || Text[p - 1] != '/' || Text[p - 2] != '*') return null;

        var open = Text.LastIndexOf("/*", p - 2, StringComparison.Ordinal);
        if (open < 0 || open + 2 > p - 2) return null;

        var note = StyleNote.Parse(Unescape(Text[(open + 2)..(p - 2)]));
        return note is null ? null : (open, p, note);
    }

    /// <summary>Set, or remove (when <c>null</c>), the comment that records a rule's selector.</summary>
    /// <remarks>
    /// An existing comment is replaced in place; a new one goes directly in front of the selector. Removing it
    /// takes its line when nothing else stood before it on that line and the rule starts on a later line.
    /// </remarks>
    internal string SetStyleComment(CssRule rule, string? note)
    {
        ArgumentNullException.ThrowIfNull(rule);

        if (StyleCommentOf(rule) is (var open, var end, _))
        {
            // Only the comment itself is replaced, so the whitespace between it and the selector
            // stays.
            if (note is not null) return Text[..open] + "/* " + note + " */" + Text[end..];

            // The comment was the only thing on its line: take the line, not just the comment, so we do not
            // leave a blank one behind.
            var start = open;
            while (start > 0 && Text[start - 1] is '\t' or ' ') start--;

            var gap = Text[end..rule.Start].LastIndexOf('\n');

            return start == 0 || Text[start - 1] == '\n'
                ? gap < 0 ? Text[..open] + Text[rule.Start..] : Text[..start] + Text[(end + gap + 1)..]
                : Text[..open] + Text[rule.Start..];
        }

        if (note is null) return Text;

        // A new comment goes on the selector's line, with one space before the selector.
        return Text[..rule.Start] + "/* " + note + " */ " + Text[rule.Start..];
    }

    /// <summary>The rule's own position in the file, so it can be found again after the text has been edited.</summary>
    int IndexOf(CssRule rule)
    {
        // Rules are matched by start position alone.
        for (var i = 0; i < Rules.Count; i++)
            if (Rules[i].Start == rule.Start) return i;

        return -1;
    }

    /// <summary>Undo the HTML entities a selector or a value may have been written with.</summary>
    static string Unescape(string text) =>
        text.Contains('&', StringComparison.Ordinal)
            ? text.Replace("&gt;", ">", StringComparison.Ordinal)
                  .Replace("&lt;", "<", StringComparison.Ordinal)
                  .Replace("&quot;", "\"", StringComparison.Ordinal)
                  .Replace("&apos;", "'", StringComparison.Ordinal)
                  .Replace("&amp;", "&", StringComparison.Ordinal)
            : text;

    static (int Start, int End, string Replacement) Removal(CssDeclaration declaration) =>
        (declaration.Start, declaration.End, string.Empty);

    /// <summary>
    /// The edit that puts new declarations in: behind the last declaration that is kept, or at the start of the
    /// rule's block when none is.
    /// </summary>
    (int Start, int End, string Replacement) Addition(
        CssRule rule, List<(string Name, string Value)> added,
        List<(int Start, int End, string Replacement)> edits)
    {
        // Removed declarations are found by their start, the position their removal edit begins
        // at.
        var removed = edits.Where(e => e.Replacement.Length == 0).Select(e => e.Start).ToHashSet();

        var kept = rule.Declarations.Where(d => !removed.Contains(d.Start)).ToList();
        // A single "\r\n" anywhere in the text makes every added line use it.
        var newline = Text.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";

        if (IsMultiLine(rule))
        {
            var indent = kept.Count > 0 ? LineIndent(Text, kept[0].Start) : RuleIndent(rule) + "  ";
            // Insertion goes after the last kept semicolon, or directly after '{'.
            var insertAt = kept.Count > 0 ? kept[^1].End : rule.Open + 1;

            var piece = new StringBuilder();

            // The last declaration of the original file may not end with a semicolon.
            if (kept.Count > 0 && !Text.AsSpan(kept[^1].ValueEnd, kept[^1].End - kept[^1].ValueEnd).Contains(';'))
                piece.Append(';');

            foreach (var (name, value) in added)
                piece.Append(newline).Append(indent).Append(name).Append(": ").Append(value).Append(';');

            return (insertAt, insertAt, piece.ToString());
        }
        else
        {
            var piece = new StringBuilder();
            var insertAt = kept.Count > 0 ? kept[^1].End : rule.Open + 1;

            if (kept.Count > 0 && !Text.AsSpan(kept[^1].ValueEnd, kept[^1].End - kept[^1].ValueEnd).Contains(';'))
                piece.Append(';');

            foreach (var (name, value) in added) piece.Append(' ').Append(name).Append(": ").Append(value).Append(';');

            // An empty "{}" gets a space before its closing brace.
            if (kept.Count == 0 && rule.Close - rule.Open <= 1) piece.Append(' ');

            return (insertAt, insertAt, piece.ToString());
        }
    }

    bool IsMultiLine(CssRule rule) => Text.AsSpan(rule.Open, Math.Max(0, rule.Close - rule.Open)).Contains('\n');

    /// <summary>The indent of the line the rule starts on, or of its style comment when it has one.</summary>
    string RuleIndent(CssRule rule)
    {
        var comment = StyleCommentOf(rule);
        return LineIndent(Text, comment?.CommentStart ?? rule.Start);
    }

    /// <summary>The indent of the line a position is on: the tabs and spaces between its start and the position itself.</summary>
    static string LineIndent(string text, int position)
    {
        var start = position;
        while (start > 0 && text[start - 1] is '\t' or ' ') start--;

        // A position with other text in front of it on its line has no indent. For example, in "a
        // { b" the indent of b is empty.
        return start == 0 || text[start - 1] == '\n' ? text[start..position] : string.Empty;
    }

    /// <summary>Apply non-overlapping edits from the end of the text towards the start.</summary>
    static string Splice(string text, List<(int Start, int End, string Replacement)> edits)
    {
        var sb = new StringBuilder(text);

        // Edits are positions in the original text. Working from the highest start down means
        // every position still to be used lies in front of text already changed. When two edits
        // share a start, the longer one is applied first.
        foreach (var (start, end, replacement) in edits.OrderByDescending(e => e.Start).ThenByDescending(e => e.End))
        {
            var from = start;
            var to = end;

            // A removed declaration takes the spaces behind it, and its whole line when it stood alone on one.
            if (replacement.Length == 0 && to > from)
            {
                var first = from;
                while (first > 0 && text[first - 1] is '\t' or ' ') first--;

                var last = to;
                while (last < text.Length && text[last] is '\t' or ' ') last++;

                // For example, removing "b: 1;" from "a: 0;\n  b: 1;\n}" moves from back over the
                // indent and onto the '\n' in front of it, giving "a: 0;\n}". The line break
                // behind the declaration is what stays.
                if (first > 0 && text[first - 1] == '\n' && last < text.Length && text[last] is '\n' or '\r')
                {
                    from = first - 1;
                    if (from > 0 && text[from - 1] == '\r') from--;
                }

                // When the declaration shares its line with other text, only the spaces behind it
                // go, and the ones in front stay.
                to = last;
            }

            sb.Remove(from, to - from).Insert(from, replacement);
        }

        return sb.ToString();
    }

    // --- the scanner ---

    static List<CssDeclaration> Declarations(string text, int start, int end)
    {
        var result = new List<CssDeclaration>();
        var i = start;

        while (i < end)
        {
            i = SkipSpaceAndComments(text, i, end);
            if (i >= end) break;

            var semi = FindOutside(text, i, ";", end);

            // The last declaration may go to the end of the block without a semicolon.
            var last = semi < 0 ? end : semi;
            var colon = FindOutside(text, i, ":", last);

            // A piece with no colon, or nothing before it, adds no declaration, but the scan still
            // moves to the next semicolon.
            if (colon > i)
            {
                // Names are stored in lower case. The ordinal compare in SetDeclarations therefore
                // matches only a lower-case name, and any other name is added as a new
                // declaration.
                var name = StripComments(text[i..colon]).Trim().ToLowerInvariant();

                var valueStart = SkipSpaceAndComments(text, colon + 1, last);
                var valueEnd = last;
                while (valueEnd > valueStart && char.IsWhiteSpace(text[valueEnd - 1])) valueEnd--;

                var value = Unescape(StripComments(text[valueStart..valueEnd]).Trim());

                // Only the stored value loses "!important". ValueStart and ValueEnd still span it.
                if (value.EndsWith("!important", StringComparison.OrdinalIgnoreCase))
                    value = value[..^"!important".Length].TrimEnd();

                // End is just past the semicolon, or the end of the value when there is none.
                if (name.Length > 0) result.Add(new(name, value, i, semi < 0 ? valueEnd : semi + 1, valueStart, valueEnd));
            }

            i = semi < 0 ? end : semi + 1;
        }

        return result;
    }

    /// <summary>A comma inside a pseudo-class argument (<c>:where(a, b)</c>) does not separate selectors.</summary>
    static List<string> SplitSelectors(string prelude)
    {
        var result = new List<string>();
        var depth = 0;
        var from = 0;

        for (var i = 0; i < prelude.Length; i++)
        {
            switch (prelude[i])
            {
                case '(' or '[': depth++; break;
                case ')' or ']': depth--; break;
                case ',' when depth == 0:
                    Add(prelude[from..i]);
                    from = i + 1;
                    break;
            }
        }

        Add(prelude[from..]);
        return result;

        void Add(string part)
        {
            var normalized = NormalizeSelector(part);
            if (normalized.Length > 0) result.Add(normalized);
        }
    }

    /// <summary>A selector or declaration may contain a comment between its words, which belongs to none of them.</summary>
    static string StripComments(string text)
    {
        if (!text.Contains("/*", StringComparison.Ordinal)) return text;

        var sb = new StringBuilder();
        var i = 0;

        while (i < text.Length)
        {
            if (i + 1 < text.Length && text[i] == '/' && text[i + 1] == '*')
            {
                var end = text.IndexOf("*/", i + 2, StringComparison.Ordinal);
                i = end < 0 ? text.Length : end + 2;
                sb.Append(' ');
            }
            else
            {
                sb.Append(text[i]);
                i++;
            }
        }

        return sb.ToString();
    }

    /// <summary>Whitespace, comments, and the <c>&lt;!--</c> / <c>--&gt;</c> markup a document can wrap a stylesheet in.</summary>
    static int SkipSpaceAndComments(string text, int i, int end = -1)
    {
        var limit = end < 0 ? text.Length : end;

        while (i < limit)
        {
            if (char.IsWhiteSpace(text[i])) i++;
            else if (i + 1 < limit && text[i] == '/' && text[i + 1] == '*')
            {
                var comment = text.IndexOf("*/", i + 2, StringComparison.Ordinal);
                i = comment < 0 ? limit : comment + 2;
            }
            else if (text.AsSpan(i).StartsWith("<!--", StringComparison.Ordinal)) i += 4;
            else if (text.AsSpan(i).StartsWith("-->", StringComparison.Ordinal)) i += 3;
            else break;
        }

        return Math.Min(i, limit);
    }

    /// <summary>The next occurrence of any of <paramref name="targets"/> that is not inside a string, a comment, parens or brackets.</summary>
    static int FindOutside(string text, int start, string targets, int end = -1)
    {
        var limit = end < 0 ? text.Length : end;
        var depth = 0;

        for (var i = start; i < limit; i++)
        {
            var c = text[i];

            if (c is '"' or '\'')
            {
                i = EndOfString(text, i, limit);
            }
            else if (c == '/' && i + 1 < limit && text[i + 1] == '*')
            {
                var comment = text.IndexOf("*/", i + 2, StringComparison.Ordinal);
                i = comment < 0 || comment >= limit ? limit : comment + 1;
            }
            else if (depth == 0 && targets.Contains(c, StringComparison.Ordinal))
            {
                return i;
            }
            else if (c is '(' or '[') depth++;
            else if (c is ')' or ']' && depth > 0) depth--;
        }

        return -1;
    }

    static int MatchingBrace(string text, int open)
    {
        var depth = 0;

        for (var i = open; i < text.Length; i++)
        {
            var c = text[i];

            if (c is '"' or '\'') { i = EndOfString(text, i, text.Length); continue; }

            if (c == '/' && i + 1 < text.Length && text[i + 1] == '*')
            {
                var comment = text.IndexOf("*/", i + 2, StringComparison.Ordinal);
                // A comment left open inside the block leaves no matching brace, so the block is
                // treated as running to the end.
                if (comment < 0) return -1;

                i = comment + 1;
            }
            else if (c == '{') depth++;
            else if (c == '}' && --depth == 0) return i;
        }

        return -1;
    }

    static int EndOfString(string text, int start, int limit)
    {
        var quote = text[start];

        for (var i = start + 1; i < limit; i++)
        {
            if (text[i] == '\\') { i++; continue; }
            // A string ends at its quote or at a line break. A backslash makes the character after
            // it part of the string.
            if (text[i] == quote || text[i] == '\n') return i;
        }

        return limit;
    }

    /// <summary>A number as CSS writes it: invariant culture, at most two decimals, none for whole numbers.</summary>
    internal static string Number(double value) =>
        value.ToString("0.##", CultureInfo.InvariantCulture);
}
