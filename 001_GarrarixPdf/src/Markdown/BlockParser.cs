/*
 * Splits Markdown text into block objects line by line. Parse normalises line endings and expands
 * tabs, then ParseLines walks the lines, trying each block kind in a fixed order and falling back
 * to a paragraph. The content of block quotes and list items is collected as de-indented lines and
 * parsed again through Nested by a fresh parser one level deeper, up to a fixed depth. Every
 * parser working on one document shares a single reference dictionary. Link reference definitions
 * and footnotes (keyed with a leading '^') are added to it, and the first definition of a label
 * wins.
 */
namespace Garrarix.Pdf.Markdown;

using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// Turns Markdown source into blocks, using CommonMark's line-at-a-time algorithm. This
/// covers the blocks that PDF output can show directly: paragraphs, headings,
/// blockquotes, lists, fenced and indented code, thematic breaks and pipe tables. Raw
/// HTML blocks are read through <see cref="Html"/>. Leaf blocks keep their raw text for
/// inline parsing later.
/// </summary>
internal sealed partial class BlockParser
{
    /// <summary>
    /// Shared with every nested parser created by Nested, so definitions found inside quotes or
    /// list items land in the dictionary that Parse returns. ReferenceDefinition rejects labels
    /// that start with '^', which keeps link keys apart from the "^"-prefixed footnote keys.
    /// </summary>
    private readonly Dictionary<string, (string Target, string? Title)> _references;
    /// <summary>
    /// Nesting level of this parser: 0 for the document, plus one for each container level,
    /// compared against MaxDepth in Nested.
    /// </summary>
    private readonly int _depth;
    private const int MaxDepth = 32;

    internal const int MaxTableColumns = 64;

    private BlockParser(Dictionary<string, (string Target, string? Title)> references, int depth)
    {
        _references = references;
        _depth = depth;
    }

    /// <summary>Parses a document and returns its blocks together with its link references.</summary>
    public static (List<Block> Blocks, Dictionary<string, (string Target, string? Title)> References) Parse(string markdown)
    {
        // OrdinalIgnoreCase on top of the upper-casing in NormalizeLabel makes every lookup
        // case-insensitive.
        var references = new Dictionary<string, (string Target, string? Title)>(StringComparer.OrdinalIgnoreCase);
        // "\r\n" must be replaced before a lone '\r', or each CRLF would become two newlines and
        // add blank lines. Tabs are expanded here so all later indentation checks can count spaces
        // only.
        var lines = markdown.Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n')
            .Split('\n')
            .Select(ExpandTabs)
            .ToList();
        return (new BlockParser(references, 0).ParseLines(lines), references);
    }

    /// <summary>
    /// Block kinds are tried in order: indented code, ATX heading, fence, thematic break, HTML,
    /// footnote, quote, list, table, paragraph. The order matters: a rule is tested before a list,
    /// so "- - -" is a rule. When blankBefore is given, it receives one flag for each returned
    /// block.
    /// </summary>
    private List<Block> ParseLines(List<string> lines, List<bool>? blankBefore = null)
    {
        var blocks = new List<Block>();
        // Cursor into lines. Every branch below must advance it past the lines it consumed.
        int at = 0;
        // Index of the first line of the most recently started block, read by Record.
        int blockStart = 0;
        while (at < lines.Count)
        {
            string line = lines[at];
            if (IsBlank(line)) { at++; continue; }
            // Records the flag for the block made by the previous iteration, using that block's
            // start, before blockStart moves on. Iterations that add no block (dropped HTML,
            // footnotes, paragraphs holding only definitions) leave nothing to record.
            Record(blocks, blankBefore, lines, blockStart);
            blockStart = at;
            int indent = Indent(line);

            // Indented code block: four or more spaces. Blank lines inside it are kept.
            if (indent >= 4)
            {
                var code = new List<string>();
                // Blank lines and lines indented four or more belong to the block. Four spaces are
                // cut from each, so "      x" keeps "  x".
                while (at < lines.Count && (IsBlank(lines[at]) || Indent(lines[at]) >= 4))
                {
                    code.Add(IsBlank(lines[at]) ? string.Empty : lines[at][4..]);
                    at++;
                }
                while (code.Count > 0 && code[^1].Length == 0) code.RemoveAt(code.Count - 1);
                blocks.Add(new CodeBlock(string.Empty, string.Join('\n', code)));
                continue;
            }

            string text = line.TrimStart();

            // ATX heading: 1-6 # characters followed by a space or the end of the line.
            if (Heading(text) is HeadingBlock heading)
            {
                blocks.Add(heading);
                at++;
                continue;
            }

            // Fenced code block.
            if (Fence(text) is (char fence, int fenceLength, string language))
            {
                at++;
                var code = new List<string>();
                // An unclosed fence runs to the end of input. The following at++ then steps past
                // the closing line, or past the end harmlessly, since the loop checks at.
                while (at < lines.Count && !IsClosingFence(lines[at], fence, fenceLength))
                {
                    // Content lines lose up to as many spaces as the opening fence was indented.
                    code.Add(StripIndent(lines[at], indent));
                    at++;
                }
                at++;
                blocks.Add(new CodeBlock(language, string.Join('\n', code)));
                continue;
            }

            if (IsThematicBreak(text)) { blocks.Add(new ThematicBreakBlock()); at++; continue; }

            // Raw HTML block: kept only when it has visible content, otherwise dropped.
            if (HtmlStart(text) is (int kind, string close, string tag))
            {
                var html = new List<string>();
                while (at < lines.Count)
                {
                    // Kinds 6 and 7 end before a blank line. Kinds 1-5 end after the first line
                    // containing their close marker, which may be the opening line, as in "<!--
                    // note -->".
                    if (kind >= 6 && IsBlank(lines[at])) break;
                    html.Add(lines[at]);
                    at++;
                    if (kind < 6 && lines[at - 1].Contains(close, StringComparison.OrdinalIgnoreCase)) break;
                }
                string? visible = Html.Visible(string.Join('\n', html), tag);
                if (visible is { Length: > 0 }) blocks.Add(new HtmlBlock(visible, tag is "pre" or "textarea"));
                continue;
            }

            // Footnote definitions.
            if (FootnoteStart(line) is (string label, string first))
            {
                // The text after "[^label]:" is the first line of the footnote body.
                var footnote = new List<string> { first };
                at++;
                while (at < lines.Count)
                {
                    if (IsBlank(lines[at]))
                    {
                        // A blank run continues the footnote only when the next non-blank line is
                        // indented four or more. The run collapses to one empty line, which keeps
                        // the paragraph break.
                        int next = at + 1;
                        while (next < lines.Count && IsBlank(lines[next])) next++;
                        if (next >= lines.Count || Indent(lines[next]) < 4) break;
                        footnote.Add(string.Empty);
                        at = next;
                        continue;
                    }
                    if (Indent(lines[at]) >= 4) footnote.Add(lines[at][4..]);
                    else
                    {
                        // An unindented lazy line joins only directly after non-blank text, and
                        // only when it starts no other block and no new footnote.
                        if (IsBlank(footnote[^1]) || StartsBlock(lines[at], true)) break;
                        if (FootnoteStart(lines[at]) is not null) break;
                        footnote.Add(lines[at].TrimStart());
                    }
                    at++;
                }
                // Footnotes are stored as references with the body as target and no title. TryAdd
                // keeps the first definition of a label.
                _references.TryAdd("^" + NormalizeLabel(label), (string.Join('\n', footnote).Trim(), null));
                continue;
            }

            // Block quote.
            if (text.StartsWith('>'))
            {
                var quote = new List<string>();
                while (at < lines.Count && !IsBlank(lines[at]))
                {
                    // Lines without '>' continue the quote lazily only after non-blank quote text
                    // and when they would not start another block. StartsBlock runs in
                    // non-interrupting mode here, so any list marker ends the quote.
                    string stripped = lines[at].TrimStart();
                    if (stripped.StartsWith('>'))
                    {
                        stripped = stripped[1..];
                        // The marker and one following space are removed, so "> > a" yields "> a"
                        // and the inner quote is found on the recursive pass.
                        quote.Add(stripped.StartsWith(' ') ? stripped[1..] : stripped);
                    }
                    else if (quote.Count > 0 && !IsBlank(quote[^1]) && !StartsBlock(lines[at], false)) quote.Add(stripped);
                    else break;
                    at++;
                }
                blocks.Add(new QuoteBlock(Nested(quote)));
                continue;
            }

            // List.
            if (ListMarker(line) is var marker && marker.HasValue)
            {
                // ParseList moves at past every item through the ref parameter.
                blocks.Add(ParseList(lines, ref at, marker.Value));
                continue;
            }

            // Pipe table.
            if (at + 1 < lines.Count && text.Contains('|', StringComparison.Ordinal) && TableDelimiter(lines[at + 1]) is char[] alignment)
            {
                // When the header cell count differs from the delimiter row, nothing is consumed
                // and the lines fall through to the paragraph case.
                string[] headers = Cells(text);
                if (headers.Length == alignment.Length)
                {
                    at += 2;
                    var rows = new List<string[]>();
                    // Body rows end at a blank line or at any line that starts another block.
                    while (at < lines.Count && !IsBlank(lines[at]) && !StartsBlock(lines[at]))
                    {
                        string[] cells = Cells(lines[at].Trim());
                        // Longer rows are cut to the header width. Shorter rows are kept short.
                        rows.Add(cells.Length <= alignment.Length ? cells : cells[..alignment.Length]);
                        at++;
                    }
                    blocks.Add(new TableBlock(alignment, headers, rows));
                    continue;
                }
            }

            // Paragraph, possibly turned into a setext heading by an underline.
            var paragraph = new List<string> { text };
            at++;
            int setext = 0;
            while (at < lines.Count && !IsBlank(lines[at]))
            {
                string lazy = lines[at].TrimStart();
                // The underline is tested before StartsBlock, so "---" under text makes a level-2
                // heading rather than a rule. An indent of four or more prevents this.
                if (Indent(lines[at]) < 4 && SetextLevel(lazy) is int level)
                {
                    setext = level;
                    at++;
                    break;
                }
                if (StartsBlock(lines[at], true)) break;
                paragraph.Add(lazy);
                at++;
            }
            // Link reference definitions at the start of the paragraph are removed and stored.
            var remaining = TakeReferences(paragraph);
            // If only definitions were left and the underline was "---", that line stands alone as
            // a rule. A "===" underline with nothing left adds no block.
            if (setext > 0 && remaining.Count > 0) blocks.Add(new HeadingBlock(setext, string.Join('\n', remaining).Trim()));
            else if (remaining.Count > 0) blocks.Add(new ParagraphBlock(string.Join('\n', remaining)));
            else if (setext == 2) blocks.Add(new ThematicBreakBlock());
        }
        // Flags the last block, which has no following iteration to do it.
        Record(blocks, blankBefore, lines, blockStart);
        return blocks;
    }

    /// <summary>Records whether each block of a container is preceded by a blank line.</summary>
    private static void Record(List<Block> blocks, List<bool>? blankBefore, List<string> lines, int start)
    {
        // Fills entries for blocks added since the previous call. The first entry is always false.
        // Example: item lines "a", "", "b" give [false, true].
        while (blankBefore is not null && blankBefore.Count < blocks.Count)
        {
            blankBefore.Add(blankBefore.Count > 0 && start > 0 && IsBlank(lines[start - 1]));
        }
    }

    /// <summary>Parses a nested container, stopping descent after a fixed depth.</summary>
    private List<Block> Nested(List<string> lines, List<bool>? blankBefore = null) =>
        _depth < MaxDepth ? new BlockParser(_references, _depth + 1).ParseLines(lines, blankBefore) : [new ParagraphBlock(string.Join('\n', lines))];

    /// <summary>
    /// Reads consecutive items that share the bullet character and ordered-ness, leaving i on the
    /// first line after the list. The list becomes loose when any item has blank lines between its
    /// blocks or blank lines before the next item.
    /// </summary>
    private ListBlock ParseList(List<string> lines, ref int i, (bool Ordered, int Start, char Bullet, int Indent, int ContentIndent) first)
    {
        var items = new List<List<Block>>();
        var tasks = new List<bool?>();
        bool tight = true;
        var current = first;
        while (true)
        {
            var body = new List<string>
            {
                current.ContentIndent < lines[i].Length ? lines[i][current.ContentIndent..] : string.Empty,
            };
            i++;
            bool lastWasBlank = false;
            while (i < lines.Count)
            {
                string candidate = lines[i];
                if (IsBlank(candidate))
                {
                    body.Add(string.Empty);
                    lastWasBlank = true;
                    i++;
                    continue;
                }
                // Lines indented to the item's content column belong to it, with exactly that many
                // spaces removed, so deeper indentation survives for nested lists or code.
                if (Indent(candidate) >= current.Indent)
                {
                    body.Add(candidate[current.Indent..]);
                    lastWasBlank = false;
                    i++;
                    continue;
                }
                // Lazy continuation: an unindented line continues a paragraph item, but
                // never a blank line, and never a nested block or a new item.
                if (lastWasBlank || StartsBlock(candidate) || IsBlank(body[^1])) break;
                var peek = ListMarker(candidate);
                if (peek is not null) break;
                body.Add(candidate.TrimStart());
                i++;
            }
            int trailing = 0;
            // Trailing blanks are removed and counted. The count matters only if another item
            // follows (see the check further down).
            while (body.Count > 0 && IsBlank(body[^1])) { body.RemoveAt(body.Count - 1); trailing++; }
            // A task-list item is a list item whose paragraph starts with a checkbox; the
            // marker stays ordinary text unless a paragraph follows it.
            bool? task = null;
            if (body.Count > 0 && TaskMarker(body[0]) is bool done)
            {
                var untasked = new List<string>(body);
                // "[x] done" becomes "done". The three checkbox characters are cut and the
                // following whitespace is trimmed.
                untasked[0] = body[0][3..].TrimStart();
                // The checkbox is accepted only if a paragraph follows it. Otherwise the body is
                // unchanged and "[ ]" stays as literal text.
                if (StartsWithParagraph(untasked)) { body = untasked; task = done; }
            }
            var itemTrack = new List<bool>();
            // itemTrack gets one flag for each block of the item. Any true flag means a block
            // inside it came after a blank line.
            var parsed = Nested(body, itemTrack);
            if (itemTrack.Any(b => b)) tight = false;
            items.Add(parsed);
            tasks.Add(task);
            if (i >= lines.Count) break;
            var marker = ListMarker(lines[i]);
            if (marker is null) break;
            var next = marker.Value;
            // A different bullet, or a switch between ordered and unordered, ends the list. The
            // next ParseLines iteration then starts a new list, as with "- a" followed by "+ b".
            if (next.Bullet != first.Bullet || next.Ordered != first.Ordered) break;
            if (trailing > 0) tight = false;
            current = next;
        }
        // The start number comes from the first item only.
        return new ListBlock(first.Ordered, first.Start, first.Bullet, tight, items, tasks);
    }

    private bool StartsWithParagraph(List<string> rest)
    {
        // Parses only the leading run of lines, up to a blank line, a list marker or a quote
        // marker, and reports whether the first block is a paragraph.
        if (rest[0].Length == 0 || ListMarker(rest[0]) is not null || rest[0].StartsWith('>')) return false;
        var leaf = new List<string> { rest[0] };
        int j = 1;
        while (j < rest.Count && !IsBlank(rest[j]) && ListMarker(rest[j]) is null && !rest[j].TrimStart().StartsWith('>')) leaf.Add(rest[j++]);
        var parsed = Nested(leaf); return parsed is { Count: >= 1 } && parsed[0] is ParagraphBlock;
    }

    /// <summary>
    /// "[x] " and "[X] " give true, "[ ] " gives false, and anything else, such as "[?] " or
    /// "[x]y", gives null.
    /// </summary>
    private static bool? TaskMarker(string line) => line.Length >= 4 && line[0] == '[' && line[2] == ']' &&
        line[3] is '\t' or ' ' && line[1] is ' ' or 'X' or 'x' ? line[1] != ' ' : null;

    private static (string Label, string First)? FootnoteStart(string line)
    {
        // Example: "[^note]: Some text" gives ("note", "Some text").
        int i = Indent(line);
        // Five characters is the shortest possible start, as in "[^a]:".
        if (i >= 4 || line.Length < i + 5 || line[i] != '[' || line[i + 1] != '^') return null;
        int end = line.IndexOf("]:", i + 2, StringComparison.Ordinal);
        // The label between "[^" and "]:" must be non-empty and stay within the length bound. It
        // may not contain whitespace or brackets.
        if (end <= i + 2 || end - i > 1000) return null;
        string label = line[(i + 2)..end];
        return label.Any(c => char.IsWhiteSpace(c) || c is '[' or ']') ? null : (label, line[(end + 2)..].Trim());
    }

    private List<string> TakeReferences(List<string> paragraph)
    {
        // Runs only when the first line starts with '['. Definitions are read one after another
        // from the joined text, and the remainder is split back into lines, or becomes empty when
        // nothing is left.
        if (paragraph.Count == 0 || !paragraph[0].StartsWith('[')) return paragraph;
        string text = string.Join('\n', paragraph);
        int offset = 0;
        while (ReferenceDefinition(text, offset) is var def && def.HasValue)
        {
            _references.TryAdd(NormalizeLabel(def.Value.Label), (def.Value.Target, def.Value.Title));
            offset = def.Value.End;
        }
        return offset == 0 ? paragraph : offset >= text.Length ? [] : text[offset..].Split('\n').ToList();
    }

    /// <summary>Reads a link reference definition starting at <paramref name="start"/>.</summary>
    internal static (string Label, string Target, string? Title, int End)? ReferenceDefinition(string text, int start)
    {
        // Returns End as the offset just past the definition's last line. Example: "[Foo]: /url
        // \"T\"" gives ("Foo", "/url", "T", text length).
        int i = start;
        if (i >= text.Length || text[i] != '[') return null;
        int labelStart = i = i + 1;
        bool blank = false;
        while (i < text.Length && text[i] != ']')
        {
            // A '[' inside the label, or a label longer than 999 characters, rejects the
            // definition.
            if (text[i] == '[' || i - labelStart >= 999) return null;
            // A newline followed only by spaces or tabs and then another newline is a blank line
            // inside the label, which rejects it.
            if (text[i] == '\n') { if (blank) return null; blank = true; }
            else if (text[i] is not ('\t' or ' ')) blank = false;
            // A backslash skips the next character, so "\]" does not close the label.
            i += text[i] == '\\' && i + 1 < text.Length ? 2 : 1;
        }
        // The label must be non-blank and followed directly by ':'. Labels starting with '^' are
        // left for footnotes.
        if (i + 1 >= text.Length || text[i + 1] != ':' || i - labelStart > 999 || string.IsNullOrWhiteSpace(text[labelStart..i]) || text[labelStart] == '^') return null;
        string label = text[labelStart..i];
        // The destination may start on the next line, because SkipSpace crosses at most one
        // newline.
        i = SkipSpace(text, i + 2, out _);
        string target;
        if (i < text.Length && text[i] == '<')
        {
            // The angle-bracket form may be empty, as in "<>", and may hold spaces, but no newline
            // and no unescaped angle bracket.
            int close = i + 1;
            while (close < text.Length && text[close] is not ('\n' or '<' or '>')) close += text[close] == '\\' && close + 1 < text.Length ? 2 : 1;
            if (close >= text.Length || text[close] != '>') return null;
            target = text[(i + 1)..close];
            i = close + 1;
        }
        else
        {
            // A destination may contain balanced unescaped parentheses, nested at most
            // 32 levels deep.
            int targetStart = i; int parentheses = 0;
            // The bare form ends at whitespace or a control character. An empty bare destination
            // is rejected.
            while (i < text.Length && !char.IsWhiteSpace(text[i]) && !char.IsControl(text[i]))
            {
                if (text[i] == '(' && ++parentheses > 32) return null;
                if (text[i] == ')' && --parentheses < 0) return null;
                i += text[i] == '\\' && i + 1 < text.Length ? 2 : 1;
            }
            i = Math.Min(i, text.Length);
            if (i == targetStart || parentheses != 0) return null;
            target = text[targetStart..i];
        }
        target = Unescape(target);
        // end is where a definition without a title would stop: after the newline, at the end of
        // the text, or -1 when other text follows on the destination's line.
        int end = LineEnd(text, i), next = SkipSpace(text, i, out bool separated);
        // A title needs whitespace before it. A '(' title closes with ')'.
        if (separated && next < text.Length && text[next] is '"' or '\'' or '(')
        {
            char quote = text[next] == '(' ? ')' : text[next];
            int titleEnd = next + 1;
            while (titleEnd < text.Length && text[titleEnd] != quote)
            {
                // A title may span lines but not a blank line. Meeting one sets titleEnd to the
                // text length, which rejects the title.
                if (text[titleEnd] == '\n' && LineEnd(text, titleEnd + 1) is int titleLine && titleLine > titleEnd + 1 && IsBlank(text[(titleEnd + 1)..(titleLine - 1)]))
                { titleEnd = text.Length; break; }
                titleEnd += text[titleEnd] == '\\' && titleEnd + 1 < text.Length ? 2 : 1;
            }
            // A title counts only if nothing but spaces follows on its line. Otherwise "[a]:
            // /u\n'T' x" falls back to a definition without a title, leaving "'T' x" as text,
            // while "[a]: /u 'T' x" yields null.
            if (titleEnd < text.Length && LineEnd(text, titleEnd + 1) is int after && after >= 0)
                return (label, target, Unescape(text[(next + 1)..titleEnd]), after);
        }
        return end >= 0 ? (label, target, null, end) : null;
    }

    private static int SkipSpace(string text, int i, out bool skipped)
    { int start = i, ends = 0; while (i < text.Length && (text[i] is '\t' or ' ' || text[i] == '\n' && ends++ == 0)) i++; skipped = i > start; return i; }
    private static int LineEnd(string text, int i)
    { while (i < text.Length && text[i] is '\t' or ' ') i++; if (i < text.Length) return text[i] == '\n' ? i + 1 : -1; return text.Length; }

    private static string Unescape(string text)
    {
        // A backslash is dropped only before ASCII punctuation: "a\*b" becomes "a*b", while "\q"
        // is kept.
        if (!text.Contains('\\', StringComparison.Ordinal)) return text;
        var result = new StringBuilder(text.Length);
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] == '\\' && i + 1 < text.Length && InlineParser.IsAsciiPunctuation(text[i + 1])) i++;
            result.Append(text[i]);
        }
        return result.ToString();
    }

    /// <summary>Recognises the start of a raw HTML block (HTML blocks, kinds 1-7).</summary>
    private static (int Kind, string Close, string Tag)? HtmlStart(string text, bool interruptingParagraph = false)
    {
        if (text.Length < 2 || text[0] != '<') return null;
        // Raw (non-block) tags: a script/pre/style/textarea element, up to its close tag.
        foreach (var raw in (ReadOnlySpan<string>)["script", "pre", "style", "textarea"])
        {
            // The name must be followed by the end of text, a space, a tab or '>': "<pre>"
            // matches, "<prefix>" does not.
            if (text.Length > raw.Length && text.AsSpan(1, raw.Length).Equals(raw.AsSpan(), StringComparison.OrdinalIgnoreCase) &&
                (text.Length == raw.Length + 1 || text[raw.Length + 1] is '\t' or ' ' or '>'))
                return (1, "</" + raw + ">", raw);
        }
        if (text.StartsWith("<!--", StringComparison.Ordinal)) return (2, "-->", "!--");
        if (text.StartsWith("<?", StringComparison.Ordinal)) return (3, "?>", "?");
        if (text.StartsWith("<![CDATA[", StringComparison.Ordinal)) return (5, "]]>", "!");
        // Matches declarations such as "<!DOCTYPE html>". CDATA is tested first, since its third
        // character is '['.
        if (text.Length > 2 && text[1] == '!' && char.IsAsciiLetter(text[2])) return (4, ">", "!");
        // A block-level tag, possibly closed, as the first thing on the line.
        int nameStart = text[1] == '/' ? 2 : 1, end = nameStart;
        while (end < text.Length && (char.IsAsciiLetterOrDigit(text[end]) || text[end] == '-')) end++;
        if (end == nameStart || !char.IsAsciiLetter(text[nameStart])) return null;
        string tag = text[nameStart..end].ToLowerInvariant();
        var rest = text.AsSpan(end);
        // A block tag must be followed by the end of text, whitespace, '>' or "/>".
        if (Html.BlockTags.Contains(tag) && (rest.IsEmpty || rest[0] is '\t' or ' ' or '>' || rest.StartsWith("/>".AsSpan())))
            return (6, string.Empty, tag);
        // Any other complete open or close tag alone on the line is a type-7 block,
        // which cannot interrupt a paragraph.
        if (!interruptingParagraph && Html.TagLength(text, 0) is int tagLength && tagLength > 0
            && string.IsNullOrWhiteSpace(text[tagLength..])) return (7, string.Empty, tag);
        return null;
    }

    /// <summary>
    /// A null separator splits on whitespace, so runs of whitespace collapse and the ends are
    /// trimmed: "  foo\n bar " becomes "FOO BAR".
    /// </summary>
    internal static string NormalizeLabel(string label) => string.Join(' ', label.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries)).ToUpperInvariant();

    private static HeadingBlock? Heading(string text)
    {
        // "## Title ##" gives (2, "Title"). "#5" and seven '#' give null.
        int level = 0;
        while (level < text.Length && text[level] == '#') level++;
        if (level > 6 || level == 0 || (level < text.Length && text[level] != ' ')) return null;
        string content = text[level..].Trim();
        int trimmed = content.Length;
        while (trimmed > 0 && content[trimmed - 1] == '#') trimmed--;
        // A closing '#' run is removed only after a space, or when it is the whole content, so "#
        // foo#" keeps "foo#" and "# ###" is an empty heading.
        if (trimmed < content.Length && (trimmed == 0 || content[trimmed - 1] == ' '))
            content = content[..trimmed].TrimEnd();
        return new HeadingBlock(level, content);
    }

    private static (char Character, int Length, string Language)? Fence(string text)
    {
        // "```csharp x" gives ('`', 3, "csharp"). A backtick fence whose info string holds a
        // backtick, such as "```a```", is not a fence.
        if (text.Length < 3 || text[0] is not ('`' or '~')) return null;
        char c = text[0];
        int length = 0;
        while (length < text.Length && text[length] == c) length++;
        if (length < 3) return null;
        string info = text[length..].Trim();
        return c == '`' && info.Contains('`', StringComparison.Ordinal) ? null : (c, length, info.Split(' ')[0]);
    }

    private static bool IsClosingFence(string line, char c, int length)
    {
        // A closing line holds only the fence character, repeated at least as often as in the
        // opener: "````" closes "```", but "~~~" does not.
        if (Indent(line) >= 4) return false;
        string trimmed = line.Trim();
        return trimmed.Length >= length && trimmed.All(ch => ch == c);
    }

    private static bool IsThematicBreak(string text)
    {
        // Spaces are ignored, so "* * *", "___" and "- - -" count, while "*-*" does not.
        string compact = text.Replace(" ", string.Empty, StringComparison.Ordinal);
        return compact.Length >= 3 && compact[0] is '*' or '-' or '_' && compact.All(c => c == compact[0]);
    }

    private static int? SetextLevel(string text)
    {
        // The caller has trimmed the start already. "===" gives 1, "--" gives 2, and "= =" gives
        // null.
        string line = text.TrimEnd();
        if (line.Length > 0 && line.All(c => c == '=')) return 1;
        return line.Length > 0 && line.All(c => c == '-') ? 2 : null;
    }

    /// <summary>Recognises a list item marker, returning its kind, ordinal, indentation and the content indentation.</summary>
    internal static (bool Ordered, int Start, char Bullet, int Indent, int ContentIndent)? ListMarker(string line)
    {
        // "- foo" gives (false, 1, '-', 2, 2). "12. x" gives (true, 12, '.', 4, 4).
        int indent = Indent(line);
        if (indent >= 4) return null;
        int at = indent;
        bool ordered;
        int start = 1;
        char bullet;
        if (at < line.Length && line[at] is '-' or '+' or '*')
        {
            ordered = false;
            bullet = line[at]; at++;
        }
        else
        {
            int digits = at;
            while (at < line.Length && char.IsAsciiDigit(line[at]) && at - digits < 9) at++;
            if (at == digits || at >= line.Length || line[at] is not (')' or '.')) return null;
            ordered = true;
            start = int.Parse(line.AsSpan(digits, at - digits), CultureInfo.InvariantCulture);
            bullet = line[at]; at++;
        }
        // The marker must be followed by a space or the end of the line, so "-foo" and "1.x" are
        // rejected.
        if (at < line.Length && line[at] != ' ') return null;
        // A thematic break such as "* * *" is a thematic break, not an empty item.
        if (!ordered && IsThematicBreak(line.TrimStart())) return null;
        int spaces = 0;
        while (at + spaces < line.Length && line[at + spaces] == ' ') spaces++;
        // One to four spaces set the content column. With five or more, or with nothing after the
        // marker, the padding is 1, so "-     x" has content indent 2 and its body "    x" becomes
        // indented code.
        int padding = at + spaces >= line.Length || spaces > 4 ? 1 : spaces;
        return (ordered, start, bullet, at + padding, Math.Min(at + padding, line.Length));
    }

    /// <summary>Returns the column alignment of a delimiter row, or null if the line is not one.</summary>
    private static char[]? TableDelimiter(string line)
    {
        // "|:--|--:|:-:|" gives ['l', 'r', 'c']. Any cell failing the pattern, or more than
        // MaxTableColumns cells, means the line is not a delimiter row.
        string[] cells = Cells(line.Trim());
        if (cells.Length == 0 || cells.Length > MaxTableColumns || !line.Contains('-', StringComparison.Ordinal)) return null;
        var alignment = new char[cells.Length];
        for (int i = 0; i < cells.Length; i++)
        {
            string cell = cells[i];
            if (!TableCell().IsMatch(cell)) return null;
            alignment[i] = cell.StartsWith(':') && cell.EndsWith(':') ? 'c' : cell.EndsWith(':') ? 'r' : 'l';
        }
        return alignment;
    }

    /// <summary>Splits a table row into its cells, honouring escaped pipes and code spans.</summary>
    internal static string[] Cells(string row)
    {
        // Only one leading pipe and one unescaped trailing pipe are removed. "| a | b\|c |" gives
        // ["a", "b|c"], and an empty row gives one empty cell.
        if (row.StartsWith('|')) row = row[1..];
        if (row.EndsWith('|') && !row.EndsWith("\\|", StringComparison.Ordinal)) row = row[..^1];
        var cells = new List<string>();
        var current = new StringBuilder();
        for (int i = 0; i < row.Length; i++)
        {
            if (row[i] == '\\' && i + 1 < row.Length && row[i + 1] == '|')
            {
                current.Append('|'); i++;
            }
            else if (row[i] == '|')
            {
                cells.Add(current.ToString().Trim());
                current.Clear();
            }
            else current.Append(row[i]);
        }
        cells.Add(current.ToString().Trim());
        return [.. cells];
    }

    private static bool StartsBlock(string line, bool interruptingParagraph = false)
    {
        // Decides where paragraphs, quotes, lists, footnotes and tables end. When interrupting a
        // paragraph, a list item needs content and, if ordered, a start of 1, so "2. x" or a lone
        // "-" does not break a paragraph. HTML is always checked in interrupting mode, so kind 7
        // never counts here.
        if (Indent(line) >= 4) return false;
        string text = line.TrimStart();
        return Heading(text) is not null || Fence(text) is not null || IsThematicBreak(text) || text.StartsWith('>')
            || HtmlStart(text, true) is not null ||
            ListMarker(line) is (bool ordered, int start, _, _, int contentIndent) marker
            && (!interruptingParagraph || contentIndent < line.Length && !IsBlank(line[contentIndent..]) && (!ordered || start == 1));
    }

    /// <summary>
    /// Removes up to indent leading spaces, or fewer if the line has fewer.
    /// </summary>
    private static string StripIndent(string line, int indent) => line[Math.Min(indent, Indent(line))..];

    /// <summary>
    /// Counts leading spaces only. Tabs were expanded in Parse.
    /// </summary>
    private static int Indent(string line)
    {
        int count = 0;
        while (count < line.Length && line[count] == ' ') count++;
        return count;
    }

    private static bool IsBlank(string line) => string.IsNullOrWhiteSpace(line);

    /// <summary>Expands tabs to the next tab stop of four, by column rather than character count.</summary>
    private static string ExpandTabs(string line)
    {
        // The builder's length is the current column: "ab\tc" becomes "ab  c", padding to column
        // 4.
        if (!line.Contains('\t', StringComparison.Ordinal)) return line;
        var result = new StringBuilder(line.Length + 8);
        foreach (char c in line)
        {
            if (c == '\t') result.Append(' ', 4 - result.Length % 4);
            else result.Append(c);
        }
        return result.ToString();
    }

    /// <summary>
    /// One or more hyphens with an optional colon at either end. Cells arrive already trimmed from
    /// Cells.
    /// </summary>
    [GeneratedRegex("^:?-+:?$")]
    private static partial Regex TableCell();
}
