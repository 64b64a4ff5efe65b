/*
 * Turns the inline Markdown of one block into a flat list of styled runs. Parse creates a parser
 * at depth zero. Scan walks the text once, collecting plain characters in a buffer and appending
 * text, delimiter and finished atom nodes (code spans, links, images, autolinks, footnote
 * references) to one node list. The emphasis pass then returns spans of node indexes, Resolve
 * turns those spans into a style for each node, and Merge joins neighbouring runs that look alike.
 * Each link description is parsed again by a new parser one level deeper, which keeps its own
 * lazily built caches over its own text.
 */
using System.Net;
using System.Text;

namespace Garrarix.Pdf.Markdown;

// CommonMark §6 inline content: escapes, line breaks, code spans, entities, autolinks, raw
// HTML, footnote references, links and images are scanned into nodes, and `*` / `_` / `~~`
// runs become delimiter nodes that the emphasis pass pairs into styled spans.
internal sealed partial class InlineParser
{
    // nesting limit for link descriptions parsed recursively
    internal const int MaxNesting = 32;

    // a link label is at most 999 characters between its brackets, and an HTML entity
    // reference at most 32 between its ampersand and semicolon
    private const int MaxLabel = 999;
    private const int MaxEntity = 32;

    // parentheses a link destination may nest
    private const int MaxDestinationParens = 32;

    // autolink bounds: 253-character domains, 64-character local parts
    private const int MaxDomain = 253;
    private const int MaxLocalPart = 64;
    /// <summary>
    /// Reference definitions keyed by normalized label; footnotes are looked up under the same
    /// label with a leading `^`.
    /// </summary>
    private readonly IReadOnlyDictionary<string, (string Url, string? Title)> _references;

    // nesting depth of this parse; a link's description is parsed one level deeper
    private readonly int _depth;

    /// <summary>
    /// Nodes in text order; emphasis spans and the delimiter links refer to them by index, so nodes
    /// are only appended, never removed.
    /// </summary>
    private readonly List<Node> _nodes = [];

    // last IndexOf result per character, reused while the scan position has not passed it
    private readonly Dictionary<char, (int From, int At)> _nextIndex = [];
    /// <summary>
    /// Same caching as _nextIndex, keyed by the searched terminator string for raw HTML constructs.
    /// </summary>
    private readonly Dictionary<string, (int From, int At)> _nextText = new(StringComparer.Ordinal);

    /// <summary>
    /// Private because every cache below is tied to one text; a new instance is made per text and
    /// per nesting level.
    /// </summary>
    private InlineParser(string text, IReadOnlyDictionary<string, (string Url, string? Title)> references,
        int depth)
    {
        _text = text;
        _references = references;
        _depth = depth;
    }

    private readonly string _text;

    /// <summary>
    /// Entry point: parses at depth 0, resolves styles, then merges runs of equal style, URL and
    /// title.
    /// </summary>
    public static List<InlineRun> Parse(string text,
        IReadOnlyDictionary<string, (string Url, string? Title)> references) =>
        Merge(ParseRuns(text, references, 0));

    /// <summary>
    /// Called both for the top level and, with depth + 1, for link and image descriptions; Merge
    /// runs only on the outer result.
    /// </summary>
    private static List<InlineRun> ParseRuns(string text,
        IReadOnlyDictionary<string, (string Url, string? Title)> references, int depth)
    {
        InlineParser parser = new(text, references, depth);
        parser.Scan();
        return parser.Resolve(parser.ProcessEmphasis());
    }

    /// <summary>
    /// Single left-to-right pass; plain characters accumulate in `literal` and are flushed as one
    /// TextNode before any other node is added, so text and nodes stay in source order. Cases are
    /// tried in order, and a case whose `when` fails falls through to later cases for the same
    /// character.
    /// </summary>
    private void Scan()
    {
        StringBuilder literal = new();
        for (int at = 0; at < _text.Length;)
        {
            switch (_text[at])
            {
                // A backslash before ASCII punctuation keeps only the punctuation, so `\*` can
                // never become a delimiter.
                case '\\' when at + 1 < _text.Length && IsAsciiPunctuation(_text[at + 1]):
                    literal.Append(_text[at + 1]);
                    at += 2;
                    break;
                // Backslash at line end is a hard break, emitted as its own "\n" node.
                case '\\' when at + 1 < _text.Length && _text[at + 1] == '\n':
                    Flush(literal);
                    _nodes.Add(new TextNode("\n"));
                    at += 2;
                    break;
                case '\n':
                {
                    // Trailing spaces are only stripped from the pending literal; spaces already
                    // flushed into an earlier node stay.
                    int trailing = 0;
                    while (literal.Length > 0 && literal[^1] == ' ')
                    {
                        literal.Length--;
                        trailing++;
                    }

                    // Two or more trailing spaces make a hard break, otherwise the newline is a
                    // soft break rendered as one space; for example "a  \nb" becomes "a\nb" and "a
                    // \nb" becomes "a b".
                    literal.Append(trailing >= 2 ? '\n' : ' ');
                    at++;
                    // Leading spaces of the next line are dropped.
                    while (at < _text.Length && _text[at] == ' ')
                    {
                        at++;
                    }

                    break;
                }
                case '`':
                    if (CodeSpan(at) is { } span)
                    {
                        Flush(literal);
                        _nodes.Add(new AtomNode(InlineStyle.Code, null,
                            [new InlineRun(span.Text, InlineStyle.None)]));
                        at = span.End;
                    }
                    else
                    {
                        // With no closing run of the same length, the whole backtick run is
                        // literal, so the scan never retries a shorter run from inside it.
                        int ticks = Run(at, '`');
                        literal.Append('`', ticks);
                        at += ticks;
                    }

                    break;
                // A known entity is decoded straight into the literal text; an unknown one falls
                // to the default case and stays as typed.
                case '&' when Entity(at) is { } entity:
                    literal.Append(entity.Text);
                    at = entity.End;
                    break;
                case '<' when Autolink(at) is { } link:
                    Flush(literal);
                    _nodes.Add(new AtomNode(InlineStyle.Link, link.Url, [new InlineRun(link.Label, InlineStyle.None)]));
                    at = link.End;
                    break;
                // Raw HTML is consumed and dropped from the output; its length comes back from
                // RawHtml, and zero means it is not HTML.
                case '<' when RawHtml(at) is > 0 and var length:
                    // Only an opening or self-closing `br` tag survives, as a line break; a
                    // `</br>` is dropped like any other tag.
                    if (Html.TagName(_text, at) == "br" && _text[at + 1] != '/')
                    {
                        Flush(literal);
                        _nodes.Add(new TextNode("\n"));
                    }

                    at += length;
                    break;
                // Footnote references are tried before links; if `[^x]` names no footnote, the
                // next `[` case may still read it as a link.
                case '[' when at + 1 < _text.Length && _text[at + 1] == '^' && Footnote(at) is { } note:
                    Flush(literal);
                    _nodes.Add(new AtomNode(InlineStyle.Footnote, note.Label,
                        [new InlineRun(note.Text, InlineStyle.None)]));
                    at = note.End;
                    break;
                // A `!` not followed by a valid image falls to the default case as plain text.
                case '!' when at + 1 < _text.Length && _text[at + 1] == '[' && Link(at) is { } image:
                    Flush(literal);
                    _nodes.Add(image.Node);
                    at = image.End;
                    break;
                case '[' when Link(at) is { } link:
                    Flush(literal);
                    _nodes.Add(link.Node);
                    at = link.End;
                    break;
                // A single `~` is plain text, while `~~` and longer tilde runs share the flanking
                // logic with `*` and `_`.
                case '~' when at + 1 < _text.Length && _text[at + 1] == '~':
                case '*':
                case '_':
                    Flush(literal);
                    int count = Run(at, _text[at]);
                    // Text edges count as whitespace, so a run at the very start can open and a
                    // run at the very end can close.
                    char before = at == 0 ? ' ' : _text[at - 1];
                    char after = at + count >= _text.Length ? ' ' : _text[at + count];
                    // CommonMark §6.2 left- and right-flanking runs, with Unicode symbols
                    // counted as punctuation
                    bool afterWhitespace = char.IsWhiteSpace(after);
                    bool afterPunctuation = char.IsPunctuation(after) || char.IsSymbol(after);
                    bool beforeWhitespace = char.IsWhiteSpace(before);
                    bool beforePunctuation = char.IsPunctuation(before) || char.IsSymbol(before);
                    bool leftFlanking = !afterWhitespace
                                        && (!afterPunctuation || beforeWhitespace || beforePunctuation);
                    bool rightFlanking = !beforeWhitespace
                                         && (!beforePunctuation || afterWhitespace || afterPunctuation);
                    bool opener, closer;
                    if (_text[at] == '_')
                    {
                        // an underscore run inside a word neither opens nor closes
                        opener = leftFlanking && (!rightFlanking || char.IsPunctuation(before));
                        closer = rightFlanking && (!leftFlanking || char.IsPunctuation(after));
                    }
                    else
                    {
                        opener = leftFlanking;
                        closer = rightFlanking;
                    }

                    // Only exactly two tildes make a strikethrough delimiter; a run of three or
                    // more is kept as literal tildes.
                    if (_text[at] == '~' && count != 2)
                    {
                        literal.Append('~', count);
                    }
                    else
                    {
                        // The delimiter records its run length and whether it may open or close;
                        // pairing is left to the emphasis pass.
                        _nodes.Add(new DelimiterNode(_text[at], count, opener, closer));
                    }

                    at += count;
                    break;
                // Extended and e-mail autolinks are recognized only at depth 0, so a link
                // description never gets a nested link from bare text.
                case 'h' or 'w' or 'H' or 'W' when _depth == 0 && ExtendedAutolink(at) is { } weblink:
                    Flush(literal);
                    _nodes.Add(new AtomNode(InlineStyle.Link, weblink.Url,
                        [new InlineRun(weblink.Label, InlineStyle.None)]));
                    at = weblink.End;
                    break;
                case '@' when _depth == 0 && EmailAutolink(at, literal) is { } email:
                    // The local part was already appended to the literal by earlier iterations; it
                    // is cut back off so it appears only inside the link.
                    literal.Length -= email.Local.Length;
                    Flush(literal);
                    _nodes.Add(new AtomNode(InlineStyle.Link, "mailto:" + email.Address,
                        [new InlineRun(email.Address, InlineStyle.None)]));
                    at = email.End;
                    break;
                default:
                    literal.Append(_text[at]);
                    at++;
                    break;
            }
        }

        Flush(literal);
    }

    /// <summary>
    /// Returns how many characters of raw HTML start at `start` (comment, CDATA, declaration,
    /// processing instruction or tag), or 0 when none does.
    /// </summary>
    private int RawHtml(int start)
    {
        if (start + 1 >= _text.Length)
        {
            return 0;
        }

        switch (_text[start + 1])
        {
            case '!':
                if (string.CompareOrdinal(_text, start, "<!--", 0, 4) == 0)
                {
                    // `<!-->` and `<!--->` are already-closed comments
                    if (string.CompareOrdinal(_text, start, "<!-->", 0, 5) == 0)
                    {
                        return 5;
                    }

                    if (string.CompareOrdinal(_text, start, "<!--->", 0, 6) == 0)
                    {
                        return 6;
                    }

                    // An unterminated comment yields 0, so the `<` then falls to plain text.
                    return Through("-->", start, 4);
                }

                if (string.CompareOrdinal(_text, start, "<![CDATA[", 0, 9) == 0)
                {
                    return Through("]]>", start, 9);
                }

                // declaration: `<!` followed by an ASCII letter, up to the next `>`
                return start + 2 < _text.Length && char.IsAsciiLetter(_text[start + 2])
                    ? Through(">", start, 2)
                    : Html.TagLength(_text, start);
            // processing instruction: everything up to an end `?>`
            case '?':
                return Through("?>", start, 2);
            default:
                return Html.TagLength(_text, start);
        }
    }

    /// <summary>
    /// Returns the length from `start` through the end of the first `end` found at or after start +
    /// skip, or 0 if it never occurs.
    /// </summary>
    private int Through(string end, int start, int skip)
    {
        int from = start + skip;
        int at;
        // The cached search is reused while it began no later than `from` and its hit is not
        // behind `from`; a miss stays valid for any later start. For example, a search from 10
        // that found `-->` at 50 also answers a search from 20, while a search from 60 searches
        // again.
        if (!_nextText.TryGetValue(end, out var cached) || cached.From > from
            || cached.At >= 0 && cached.At < from)
        {
            at = _text.IndexOf(end, from, StringComparison.Ordinal);
            _nextText[end] = (from, at);
        }
        else
        {
            at = cached.At;
        }

        return at < 0 ? 0 : at + end.Length - start;
    }

    // footnote reference `[^label]`: a non-empty label without whitespace that names a
    // defined footnote
    private (string Label, string Text, int End)? Footnote(int open)
    {
        // The label must be 1 to 999 characters; `[^]` and overlong labels are rejected before any
        // lookup.
        int close = MatchingBracket(open);
        if (close < 0 || close - open - 2 is <= 0 or > MaxLabel)
        {
            return null;
        }

        string raw = _text.Substring(open + 2, close - open - 2);
        // The returned label is the lookup key itself, which Scan stores as the footnote node's
        // URL, while the raw text becomes its visible text.
        string label = "^" + BlockParser.NormalizeLabel(raw);
        if (!Enumerable.Any(raw, char.IsWhiteSpace)
            && _references.ContainsKey(label))
        {
            return (label, raw, close + 1);
        }

        return null;
    }

    // GFM extended autolink: `www.`, `http://` or `https://` after whitespace, `*`, `_`,
    // `~`, `(` or the start of the text, with a valid domain, then everything up to
    // whitespace or `<`, trailing punctuation trimmed
    private (string Label, string Url, int End)? ExtendedAutolink(int start)
    {
        // Rejects a start in the middle of a word, so "xwww.a.com" is not linked.
        if (start > 0 && !char.IsWhiteSpace(_text[start - 1])
            && _text[start - 1] is not ('(' or '*' or '_' or '~'))
        {
            return null;
        }

        int at;
        string url;
        if (StartsWith(start, "www."))
        {
            url = "http://";
            at = start;
        }
        else if (StartsWith(start, "https://"))
        {
            url = "";
            at = start + 8;
        }
        else if (StartsWith(start, "http://"))
        {
            url = "";
            at = start + 7;
        }
        else
        {
            return null;
        }

        // Domain characters are letters, digits, `-`, `.` and `_`, bounded by MaxDomain.
        int end = at;
        while (end < _text.Length && end - at <= MaxDomain
               && (char.IsLetterOrDigit(_text[end]) || _text[end] == '-' || _text[end] == '.' ||
                   _text[end] == '_'))
        {
            end++;
        }

        // Trailing dots are ignored for validation only; they stay in the scanned range and are
        // removed later by TrimAutolink.
        if (!ValidDomain(_text.AsSpan(at, end - at).TrimEnd('.')))
        {
            return null;
        }

        // After the domain, path and query run up to whitespace or `<`.
        while (end < _text.Length && (!char.IsWhiteSpace(_text[end]) && _text[end] != '<'))
        {
            end++;
        }

        end = TrimAutolink(start, end);
        string label = _text[start..end];
        return (label, url + label, end);
    }

    // trailing punctuation, unbalanced closing parentheses and entity references are not
    // part of an extended autolink
    private int TrimAutolink(int start, int end)
    {
        // Parentheses are counted over the whole candidate before trimming, so a trailing `)` is
        // removed only while closers outnumber openers.
        int opens = 0, closes = 0;
        for (int at = start; at < end; at++)
        {
            opens += _text[at] == '(' ? 1 : 0;
            closes += _text[at] == ')' ? 1 : 0;
        }

        while (end > start)
        {
            char c = _text[end - 1];
            // Trailing punctuation is removed one character at a time, and the loop checks again
            // after each removal.
            if (c is '!' or '"' or '\'' or '*' or ',' or '.' or ':' or '?' or '_' or '~')
            {
                end--;
            }
            else if (c == ')' && closes > opens)
            {
                end--;
                closes--;
            }
            else
            {
                if (c != ';')
                {
                    break;
                }

                // The tail is cut at the `&` only when one precedes the letters and digits and at
                // least one of them lies between. So "?q&amp;" ends at "?q", while "&;" stays.
                int amp = end - 2;
                while (amp > start && char.IsAsciiLetterOrDigit(_text[amp]))
                {
                    amp--;
                }

                // Stops unless an `&` sits after `start` with at least one letter or digit between
                // it and the `;`.
                if (amp <= start || _text[amp] != '&' || amp == end - 2)
                {
                    break;
                }

                end = amp;
            }
        }

        return end;
    }

    // GFM e-mail autolink around an `@`: the local part is the literal text just before it
    private (string Address, string Local, int End)? EmailAutolink(int at, StringBuilder literal)
    {
        // Walks back over at most 64 local-part characters.
        int from = at;
        while (from > 0 && at - from < MaxLocalPart && IsLocalPartChar(_text[from - 1]))
        {
            from--;
        }

        // Fails when there is no local part or when local-part characters continue past the
        // 64-character limit.
        if (from == at || from > 0 && IsLocalPartChar(_text[from - 1]))
        {
            return null;
        }

        string local = _text[from..at];
        // The local part must be the tail of the pending literal; if it was consumed by an earlier
        // node, such as a code span, there is no e-mail link.
        if (literal.Length < local.Length || literal.ToString(literal.Length - local.Length, local.Length) != local)
        {
            return null;
        }

        // Domain characters here are ASCII letters, digits, `-`, `.` and `_`, bounded by
        // MaxDomain.
        int end = at + 1;
        while (end < _text.Length && end - at <= MaxDomain
               && (char.IsAsciiLetterOrDigit(_text[end]) || _text[end] is '-' or '.' or '_'))
        {
            end++;
        }

        // Trailing dots end a sentence and are not part of the domain.
        while (end > at + 1 && _text[end - 1] == '.')
        {
            end--;
        }

        ReadOnlySpan<char> domain = _text.AsSpan(at + 1, end - at - 1);
        // Requires a dot after the first domain character, no `..`, and no `-` or `_` at the end;
        // an empty domain fails on the first test.
        if (domain.IndexOf('.') <= 0 || domain[^1] is '-' or '_'
            || domain.IndexOf("..", StringComparison.Ordinal) >= 0)
        {
            return null;
        }

        return (_text[from..end], local, end);

        static bool IsLocalPartChar(char c) => char.IsAsciiLetterOrDigit(c) || c is '+' or '-' or '.' or '_';
    }

    // at least two labels, no empty label, and no underscore in the last two labels
    private static bool ValidDomain(ReadOnlySpan<char> domain)
    {
        // Rejects empty, overlong, dot-led domains and empty inner labels.
        if (domain.IsEmpty || domain.Length > MaxDomain || domain[0] == '.'
            || domain.IndexOf("..", StringComparison.Ordinal) >= 0)
        {
            return false;
        }

        int last = domain.LastIndexOf('.');
        if (last < 0)
        {
            return false;
        }

        int previous = domain[..last].LastIndexOf('.');
        return domain[(previous + 1)..].IndexOf('_') < 0;
    }

    /// <summary>
    /// Case-insensitive prefix test; the length check rejects a prefix that would run past the end
    /// of the text.
    /// </summary>
    private bool StartsWith(int start, string prefix) =>
        string.Compare(_text, start, prefix, 0, prefix.Length, StringComparison.OrdinalIgnoreCase) == 0
        && start + prefix.Length <= _text.Length;

    /// <summary>
    /// The four ASCII punctuation ranges, from `!` to `~`, leaving out letters, digits and space.
    /// </summary>
    internal static bool IsAsciiPunctuation(char c) =>
        (c is >= '!' and <= '/') || (c is >= ':' and <= '@') || (c is >= '[' and <= '`') ||
        (c is >= '{' and <= '~');

    /// <summary>
    /// Adds nothing for an empty buffer, so no empty text nodes sit between atoms.
    /// </summary>
    private void Flush(StringBuilder literal)
    {
        if (literal.Length > 0)
        {
            _nodes.Add(new TextNode(literal.ToString()));
            literal.Clear();
        }
    }

    /// <summary>
    /// Length of the run of `c` at `start`; 0 when the character there differs.
    /// </summary>
    private int Run(int start, char c)
    {
        int end = start;
        while (end < _text.Length && _text[end] == c)
        {
            end++;
        }

        return end - start;
    }

    /// <summary>
    /// Maps each backtick run length to the start positions of runs of exactly that length, in
    /// ascending order, because they are added in one left-to-right scan.
    /// </summary>
    private Dictionary<int, List<int>>? _backtickRuns;

    // index of the matching `]` for each `[`, built on first use
    private int[]? _brackets;

    /// <summary>
    /// Returns the code text and the index after the closing run, or null when no later run has the
    /// same length.
    /// </summary>
    private (string Text, int End)? CodeSpan(int start)
    {
        int ticks = Run(start, '`');
        // The index is built over the whole text on first use and shared by Scan and
        // MatchingBracket.
        if (_backtickRuns is null)
        {
            _backtickRuns = [];
            for (int scan = 0; scan < _text.Length;)
            {
                if (_text[scan] == '`')
                {
                    int run = Run(scan, '`');
                    if (!_backtickRuns.TryGetValue(run, out var list))
                    {
                        _backtickRuns[run] = list = [];
                    }

                    list.Add(scan);
                    scan += run;
                }
                else
                {
                    scan++;
                }
            }
        }

        if (!_backtickRuns.TryGetValue(ticks, out var run2))
        {
            return null;
        }

        int at = start + ticks;
        // Finds the first run of the same length starting at or after the opener's end, which
        // skips the opener itself.
        int slot = run2.BinarySearch(at);
        if (slot < 0)
        {
            slot = ~slot;
        }

        if (slot >= run2.Count)
        {
            return null;
        }

        int close = run2[slot];
        // Line endings inside code become spaces.
        string text = _text[at..close].Replace('\n', ' ');
        // One space is stripped from each side only when both are present and the content is not
        // all spaces: "`` a`b ``" yields "a`b".
        if (text.Length > 2 && text[0] == ' ' && text[^1] == ' ' && text.Trim().Length > 0)
        {
            text = text[1..^1];
        }

        return (text, close + ticks);
    }

    /// <summary>
    /// Accepts `&amp;`, then up to 32 ASCII letters, digits or `#`, then `;`; any other character
    /// before the `;` means no entity.
    /// </summary>
    private (string Text, int End)? Entity(int start)
    {
        int semi = -1;
        for (int at = start + 1; at < _text.Length && at - start <= MaxEntity; at++)
        {
            char c = _text[at];
            if (c == ';')
            {
                semi = at;
                break;
            }

            if (!char.IsAsciiLetterOrDigit(c) && c != '#')
            {
                return null;
            }
        }

        if (semi < 0)
        {
            return null;
        }

        string raw = _text[start..(semi + 1)];
        string decoded = WebUtility.HtmlDecode(raw);
        // Text that HtmlDecode leaves unchanged is not a known entity, so "&foo;" stays literal
        // while "&amp;" becomes "&". A decoded NUL becomes U+FFFD.
        return decoded == raw ? null : (decoded == "\0" ? "\uFFFD" : decoded, semi + 1);
    }

    /// <summary>
    /// Scans to the first `&gt;`; a space, `&lt;` or control character before it means this is no
    /// autolink.
    /// </summary>
    private (string Label, string Url, int End)? Autolink(int start)
    {
        int close = -1;
        for (int at = start + 1; at < _text.Length; at++)
        {
            char c = _text[at];
            if (c == '>')
            {
                close = at;
                break;
            }

            if (c is ' ' or '<' || char.IsControl(c))
            {
                return null;
            }
        }

        if (close < 0)
        {
            return null;
        }

        string label = _text[(start + 1)..close];
        int colon = label.IndexOf(':', StringComparison.Ordinal);
        if (colon is >= 2 and <= 32 && char.IsAsciiLetter(label[0])
            && label[..colon].All(ch => char.IsAsciiLetterOrDigit(ch) || ch is '+' or '-' or '.'))
        {
            return (label, label, close + 1);
        }

        // Otherwise any label holding `@` and no backslash becomes a mailto link, so "<a@b>" links
        // to "mailto:a@b".
        return label.Contains('@', StringComparison.Ordinal) && !label.Contains('\\', StringComparison.Ordinal)
            ? (label, "mailto:" + label, close + 1)
            : null;
    }

    // inline link `[text](url "title")`, full reference `[text][label]`, collapsed
    // reference `[text][]` or shortcut reference `[text]`; with a leading `!`, an image
    private (Node Node, int End)? Link(int start)
    {
        // For an image the bracket search starts after the `!`.
        bool image = _text[start] == '!';
        int open = image ? start + 1 : start;
        int close = MatchingBracket(open);
        if (close < 0)
        {
            return null;
        }

        int labelLength = close - open - 1;
        string? url = null;
        string? title = null;
        int end = close + 1;
        // If the parenthesized destination is invalid, the branches below are skipped and the
        // shortcut branch is tried, so "[foo](bad" with a `foo` reference becomes a link ending
        // after `]`.
        if (end < _text.Length && _text[end] == '(' && Destination(end) is { } target)
        {
            url = target.Url;
            title = target.Title;
            end = target.End;
        }
        else if (end < _text.Length && _text[end] == '[')
        {
            // Any result is past `end` because ReferenceClose starts after the `[`.
            int referenceClose = ReferenceClose(end);
            if (referenceClose > end)
            {
                // `[]` right after the text uses the text itself as label (collapsed reference);
                // otherwise the second brackets hold the label. An unknown label gives no link,
                // and no shortcut is tried.
                string? label = referenceClose <= end + 1
                    ? labelLength <= MaxLabel ? _text.Substring(open + 1, labelLength) : null
                    : _text[(end + 1)..referenceClose];
                if (label is not null && _references.TryGetValue(BlockParser.NormalizeLabel(label), out var reference))
                {
                    url = reference.Url;
                    title = reference.Title;
                    end = referenceClose + 1;
                }
            }
        }
        else if (labelLength <= MaxLabel
                 && _references.TryGetValue(BlockParser.NormalizeLabel(_text.Substring(open + 1, labelLength)),
                     out var shortcut))
        {
            // Shortcut reference: the link text is the label and `end` stays just past the `]`.
            url = shortcut.Url;
            title = shortcut.Title;
        }

        if (url is null)
        {
            return null;
        }

        string description = _text.Substring(open + 1, labelLength);
        // Beyond MaxNesting the description is kept as unstyled text instead of being parsed
        // again.
        List<InlineRun> runs = _depth < MaxNesting
            ? ParseRuns(description, _references, _depth + 1)
            : [new InlineRun(description, InlineStyle.None)];
        return (new AtomNode(image ? InlineStyle.Image : InlineStyle.Link, url, runs, title), end);
    }

    // closing `]` of a reference label, or -1 when the label is too long or holds a `[`
    private int ReferenceClose(int open)
    {
        // The bound lets `]` sit at most 1000 characters after `[`, which keeps the label at 999
        // characters or fewer; escaped characters are skipped.
        for (int at = open + 1; at < _text.Length && at - open <= MaxLabel + 1; at++)
        {
            switch (_text[at])
            {
                case '\\':
                    at++;
                    break;
                case '[':
                    return -1;
                case ']':
                    return at;
            }
        }

        return -1;
    }

    /// <summary>
    /// Returns the index of the `]` that pairs with the `[` at `open`, or -1 if unpaired.
    /// </summary>
    private int MatchingBracket(int open)
    {
        // Built once for the whole text with a stack, so nested brackets pair innermost first.
        if (_brackets is null)
        {
            _brackets = new int[_text.Length];
            Array.Fill(_brackets, -1);
            Stack<int> openers = new();
            for (int at = 0; at < _text.Length; at++)
            {
                switch (_text[at])
                {
                    // An escaped character never opens or closes.
                    case '\\':
                        at++;
                        break;
                    // Brackets inside a code span are skipped; `at` is set one before the span's
                    // end because the loop increments it.
                    case '`':
                        at = (CodeSpan(at) is { } code ? code.End : at + Run(at, '`')) - 1;
                        break;
                    case '[':
                        openers.Push(at);
                        break;
                    // A `]` with no pending opener is ignored.
                    case ']' when openers.Count > 0:
                        _brackets[openers.Pop()] = at;
                        break;
                }
            }
        }

        return _brackets[open];
    }

    /// <summary>
    /// Index of the next `c` at or after `start`, reusing the last search for `c` under the same
    /// rule as Through.
    /// </summary>
    private int NextIndex(char c, int start)
    {
        if (_nextIndex.TryGetValue(c, out var cached) && cached.From <= start
            && (cached.At < 0 || cached.At >= start))
        {
            return cached.At;
        }

        int at = _text.IndexOf(c, start);
        _nextIndex[c] = (start, at);
        return at;
    }

    // `(destination "title")` starting at the `(`
    private (string Url, int End, string? Title)? Destination(int open)
    {
        // Spaces and line endings may sit between `(` and the destination.
        int at = open + 1;
        while (at < _text.Length && _text[at] is '\n' or ' ')
        {
            at++;
        }

        StringBuilder url = new();
        // An angle-bracket destination may hold spaces and parentheses but not a line ending or
        // `<`.
        if (at < _text.Length && _text[at] == '<')
        {
            int close = -1;
            for (int scan = at + 1; scan < _text.Length; scan++)
            {
                char c = _text[scan];
                if (c == '>')
                {
                    close = scan;
                    break;
                }

                if (c is '\n' or '<')
                {
                    return null;
                }
            }

            if (close < 0)
            {
                return null;
            }

            url.Append(_text, at + 1, close - at - 1);
            at = close + 1;
        }
        else
        {
            // A bare destination ends at whitespace or at the first `)` that closes no `(` of its
            // own.
            int parens = 0;
            while (at < _text.Length && !char.IsWhiteSpace(_text[at]))
            {
                char c = _text[at];
                // Escapes are kept with their backslash here so an escaped parenthesis is not
                // counted; Unescape removes the backslash at the end.
                if (c == '\\' && at + 1 < _text.Length && IsAsciiPunctuation(_text[at + 1]))
                {
                    url.Append(c).Append(_text[at + 1]);
                    at += 2;
                    continue;
                }

                if (c == '(')
                {
                    // More than 32 open parentheses abandons the destination.
                    if (++parens > MaxDestinationParens)
                    {
                        return null;
                    }
                }
                else if (c == ')')
                {
                    if (parens == 0)
                    {
                        break;
                    }

                    parens--;
                }

                url.Append(c);
                at++;
            }
        }

        while (at < _text.Length && _text[at] is '\n' or ' ')
        {
            at++;
        }

        string? title = null;
        // The title closer is the same quote, or `)` for a title opened with `(`.
        if (at < _text.Length && _text[at] is '"' or '\'' or '(')
        {
            char closer = _text[at] == '(' ? ')' : _text[at];
            // The first such character ends the title; a backslash before it does not stop it from
            // closing.
            int end = NextIndex(closer, at + 1);
            if (end < 0)
            {
                return null;
            }

            title = Unescape(_text.AsSpan(at + 1, end - at - 1));
            at = end + 1;
            while (at < _text.Length && _text[at] is '\n' or ' ')
            {
                at++;
            }
        }

        // The destination is only valid when a `)` follows the optional title; an empty `()`
        // yields an empty URL, which still makes a link.
        if (at >= _text.Length || _text[at] != ')')
        {
            return null;
        }

        // The returned end is just past the closing `)`.
        return (Unescape(url.ToString()), at + 1, title);
    }

    /// <summary>
    /// Removes a backslash before any Unicode punctuation or symbol, turns line endings into
    /// spaces, then decodes entities.
    /// </summary>
    private static string Unescape(ReadOnlySpan<char> text)
    {
        StringBuilder result = new(text.Length);
        for (int at = 0; at < text.Length; at++)
        {
            char c = text[at];
            // Backslashes come out before entities are decoded, so `\&amp;` ends as "&".
            if (c == '\\' && at + 1 < text.Length && (char.IsPunctuation(text[at + 1]) || char.IsSymbol(text[at + 1])))
            {
                c = text[++at];
            }

            result.Append(c == '\n' ? ' ' : c);
        }

        return WebUtility.HtmlDecode(result.ToString());
    }

    /// <summary>
    /// Takes a delimiter out of the doubly linked list whose Previous and Next fields are indexes
    /// into _nodes; the removed node keeps its own links.
    /// </summary>
    private void Unlink(int index)
    {
        DelimiterNode node = (DelimiterNode)_nodes[index];
        // -1 marks either end of the list, so there is no neighbour to update.
        if (node.Previous >= 0)
        {
            ((DelimiterNode)_nodes[node.Previous]).Next = node.Next;
        }

        if (node.Next >= 0)
        {
            ((DelimiterNode)_nodes[node.Next]).Previous = node.Previous;
        }
    }

    // each span styles the nodes strictly between its opener and closer; styles are summed
    // from per-style difference arrays
    private List<InlineRun> Resolve(List<(int Start, int End, InlineStyle Style)> spans)
    {
        // Each array is allocated only when a span of that style exists, and has count + 1 slots.
        int count = _nodes.Count;
        int[]? emphasis = null;
        int[]? strong = null;
        int[]? other = null;
        foreach ((int start, int end, InlineStyle style) in spans)
        {
            // Every span that is neither Emphasis nor Strong is counted in `other`, which is
            // applied as Strikethrough.
            int[] deltas = style switch
            {
                InlineStyle.Emphasis => emphasis ??= new int[count + 1],
                InlineStyle.Strong => strong ??= new int[count + 1],
                _ => other ??= new int[count + 1],
            };
            // For a span (2, 5), slot 3 is incremented and slot 5 decremented, so only nodes 3 and
            // 4, between the delimiters, get the style.
            deltas[start + 1]++;
            deltas[end]--;
        }

        List<InlineRun> runs = new(count);
        int emphasisDepth = 0, strongDepth = 0, otherDepth = 0;
        for (int index = 0; index < count; index++)
        {
            // The running sums give how many open spans of each kind cover the current node; any
            // positive depth sets that style bit.
            emphasisDepth += emphasis != null ? emphasis[index] : 0;
            strongDepth += strong != null ? strong[index] : 0;
            otherDepth += other != null ? other[index] : 0;
            InlineStyle style = (emphasisDepth > 0 ? InlineStyle.Emphasis : InlineStyle.None)
                                | (strongDepth > 0 ? InlineStyle.Strong : InlineStyle.None)
                                | (otherDepth > 0 ? InlineStyle.Strikethrough : InlineStyle.None);
            switch (_nodes[index])
            {
                case TextNode text:
                    runs.Add(new InlineRun(text.Text, style));
                    break;
                // A delimiter whose count fell to zero emits nothing; leftover characters are
                // shown as literal text in the surrounding style.
                case DelimiterNode { Count: > 0 } delimiter:
                    runs.Add(new InlineRun(new string(delimiter.Char, delimiter.Count), style));
                    break;
                case AtomNode atom:
                    foreach (InlineRun run in atom.Runs)
                    {
                        // An atom's inner runs keep their own style and gain the surrounding style
                        // and the atom's style; an inner URL or title wins over the atom's.
                        runs.Add(new InlineRun(run.Text, run.Style | style | atom.Style, run.Url ?? atom.Url,
                            run.Title ?? atom.Title));
                    }

                    break;
            }
        }

        return runs;
    }

    // joins neighbouring runs of equal style, URL and title, dropping empty ones
    private static List<InlineRun> Merge(List<InlineRun> runs)
    {
        List<InlineRun> merged = [];
        StringBuilder text = new();
        InlineRun? current = null;
        foreach (InlineRun run in runs)
        {
            // Empty runs are dropped, so they never split two runs that could merge.
            if (run.Text.Length == 0)
            {
                continue;
            }

            // Runs merge only when style, URL and title all match: "a" and "b" unstyled followed
            // by strong "c" give "ab" and "c".
            if (current is { } last && last.Style == run.Style && last.Url == run.Url && last.Title == run.Title)
            {
                text.Append(run.Text);
                continue;
            }

            if (current is { } finished)
            {
                merged.Add(finished with { Text = text.ToString() });
            }

            text.Clear().Append(run.Text);
            current = run;
        }

        if (current is { } tail)
        {
            merged.Add(tail with { Text = text.ToString() });
        }

        return merged;
    }

    /// <summary>
    /// Base of the three node kinds that Scan produces and Resolve turns into runs.
    /// </summary>
    private abstract class Node
    {
    }

    /// <summary>
    /// Plain text already unescaped and decoded.
    /// </summary>
    private sealed class TextNode : Node
    {
        public TextNode(string text)
        {
            Text = text;
        }

        public string Text { get; }
    }

    /// <summary>
    /// A run of `*`, `_` or `~~` waiting to be paired by the emphasis pass.
    /// </summary>
    private sealed class DelimiterNode : Node
    {
        public DelimiterNode(char c, int count, bool canOpen, bool canClose)
        {
            Char = c;
            Count = count;
            CanOpen = canOpen;
            CanClose = canClose;
            // Original keeps the run length at creation, while Count can be changed afterwards.
            Original = count;
            Previous = -1;
            Next = -1;
        }

        public char Char { get; }

        /// <summary>
        /// Characters of the run not yet used; Resolve prints whatever remains.
        /// </summary>
        public int Count { get; set; }

        public bool CanOpen { get; }

        public bool CanClose { get; }

        public int Original { get; }

        /// <summary>
        /// Previous and Next are node indexes of the neighbouring delimiters, -1 at either end.
        /// </summary>
        public int Previous { get; set; }

        public int Next { get; set; }
    }

    /// <summary>
    /// A finished inline element whose runs are not touched by emphasis pairing; Resolve only adds
    /// the surrounding style.
    /// </summary>
    private sealed class AtomNode : Node
    {
        public AtomNode(InlineStyle style, string? url, List<InlineRun> runs, string? title = null)
        {
            Style = style;
            Url = url;
            Title = title;
            Runs = runs;
        }

        public InlineStyle Style { get; }

        public string? Url { get; }

        public string? Title { get; }

        /// <summary>
        /// Already-parsed content: the code text, the link or image description, or the footnote
        /// label text.
        /// </summary>
        public List<InlineRun> Runs { get; }
    }
}
