using System.Text;
using Garrarix.Pdf.Decoding;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Parsing;

/// <summary>
/// Parses PDF objects from a window of the file. Every reference parsed inherits
/// the resolver, so values can be followed lazily later.
/// </summary>
/// <remarks>
/// <para>
/// <b>Streams</b> are carved as <c>[data start, data start + /Length]</c> when
/// <c>endstream</c> follows the declared end; otherwise the data is measured up to the next
/// <c>endstream</c>, or runs to the end of the data when there is none.
/// </para>
/// <para>
/// <b>Partial windows.</b> A stream whose <c>/Length</c> reaches past the window is deferred
/// to the resolver when it can supply the data; otherwise a <see cref="WindowTooSmallException"/>
/// asks the caller for a larger window.
/// </para>
/// <para>
/// Every repair is reported to the <see cref="ParseContext"/>; in strict mode it throws instead.
/// </para>
/// </remarks>
internal sealed class ObjectParser
{
    /// <summary>
    /// This margin in bytes is kept free past a declared stream end so that whitespace and
    /// endstream fit inside the window. With a window of 1000 bytes and data starting at 100, any
    /// /Length above 836 counts as spanning.
    /// </summary>
    internal const int EndStreamSlack = 64;

    private readonly ReadOnlyMemory<byte> _data;
    private readonly ParseContext _context;
    private readonly IPdfObjectResolver? _resolver;
    private readonly long _reportOffset;
    /// <summary>File offset of <see cref="_data"/> start - the <c>base</c> of a parser over a
    /// window of the file. Zero for one over the whole file.</summary>
    private readonly long _base;
    /// <summary>Parsing a window that is not the whole file: a missing endstream is a signal to
    /// read more, and a spanning stream defers its data.</summary>
    private readonly bool _partial;
    private int[]? _endStreams;
    private bool _reachedEnd;
    /// <summary>Start and end of the blank run <see cref="BlankRunEnd"/> last walked, so a
    /// later call inside that run is answered without walking it again.</summary>
    private int _blankFrom = -1;
    private int _blankEnd = -1;

    /// <summary>Parses <paramref name="data"/>, whose first byte is at file offset
    /// <paramref name="reportOffset"/> (negative for data with no fixed place, which then
    /// reports offsets relative to the start of <paramref name="data"/>).</summary>
    public ObjectParser(ReadOnlyMemory<byte> data, ParseContext context, IPdfObjectResolver? resolver, long reportOffset = -1)
    {
        _data = data;
        _context = context;
        _resolver = resolver;
        _reportOffset = reportOffset;
    }

    /// <summary>
    /// Parses a window of the file that starts at <paramref name="baseOffset"/>. Offsets are
    /// recorded as file offsets, and running off the window is reported rather than treated
    /// as the end of the data: the caller reads more.
    /// </summary>
    public ObjectParser(ReadOnlyMemory<byte> window, ParseContext context, IPdfObjectResolver? resolver, long baseOffset, bool partial)
        : this(window, context, resolver, -1)
    {
        _base = baseOffset;
        _partial = partial;
    }
    /// <summary>The context repairs are reported to.</summary>
    public ParseContext Context => _context;
    /// <summary>The data being parsed, as memory so parsed streams can carry a view of it.</summary>
    public ReadOnlyMemory<byte> Data => _data;

    /// <summary>
    /// Whether a value parse stepped onto the end of the data - the signal a partial parse
    /// needs to read more before trusting the value.
    /// </summary>
    public bool ReachedEnd => _reachedEnd;

    /// <summary>
    /// Parses one indirect object whose header is at <paramref name="offset"/>.
    /// </summary>
    /// <exception cref="PdfParseException">The header is not present.</exception>
    public IndirectObject ParseIndirect(int offset)
    {
        var lexer = new PdfLexer(_data.Span, offset);
        if (!TryReadObjectHeader(ref lexer, out var id))
            throw new PdfParseException("Expected an object header (n g obj).", PdfErrorCode.InvalidObjectHeader, _base + offset);

        // Start skips leading whitespace and comments, so it points at the object number even when
        // offset does not.
        var start = SkipWhitespace(_data.Span, offset);
        // Where the value starts, after the header and any leading whitespace.
        var valueStart = SkipWhitespace(_data.Span, lexer.Position);
        var value = ParseValue(ref lexer);
        var end = lexer.Position;
        // For a stream this reads the stream keyword, leaving the lexer just after it, where
        // ReadStream expects to begin.
        Advance(ref lexer);   // endstream or endobj
        if (value is PdfDictionary dictionary && lexer.IsKeyword("stream"u8))
        {
            value = ReadStream(dictionary, ref lexer);
            end = lexer.Position;
            if (value is PdfStream { IsDeferred: true } deferred)
            {
                // A deferred stream's data lies past the window: the object ends here.
                return new IndirectObject(id, value, start, end, Math.Min(valueStart, end), end);
            }
            Advance(ref lexer);   // endobj
        }

        if (!lexer.IsKeyword("endobj"u8))
        {
            _context.Repair(PdfErrorCode.MissingEndObj, $"Object {id} has no endobj.", Report(end));
            // Rewinding keeps End from covering whatever token was read where endobj was expected.
            lexer.Position = end;
        }
        return new IndirectObject(id, value, start, lexer.Position, Math.Min(valueStart, end), end);
    }

    /// <summary>
    /// Skips whitespace and comments, and returns the offset of the first significant byte.
    /// </summary>
    internal static int SkipWhitespace(ReadOnlySpan<byte> span, int position)
    {
        while (position < span.Length)
        {
            if (PdfLexer.IsWhitespace(span[position]))
                position++;
            else if (span[position] == '%')
            {
                while (position < span.Length && span[position] is not ((byte)'\n' or (byte)'\r'))
                    position++;
            }
            else
                break;
        }
        return position;
    }

    /// <summary>
    /// Reads <c>n g obj</c> with both numbers valid - the only header acceptable as evidence
    /// that a stream belongs to an object. On success the lexer stands after the header; on
    /// failure the lexer position is unspecified.
    /// </summary>
    public static bool TryReadObjectHeader(ref PdfLexer lexer, out PdfObjectId id)
    {
        id = default;
        // The object number must fit an int and the generation must lie in 0..65535, matching
        // ReadIntegerOrReference.
        if (lexer.Next() != PdfTokenKind.Integer || lexer.IntegerValue is < 0 or > int.MaxValue)
            return false;
        var number = (int)lexer.IntegerValue;
        if (lexer.Next() != PdfTokenKind.Integer || lexer.IntegerValue is < 0 or > ushort.MaxValue)
            return false;
        var generation = (int)lexer.IntegerValue;
        if (lexer.Next() != PdfTokenKind.Keyword || !lexer.IsKeyword("obj"u8))
            return false;

        id = new PdfObjectId(number, generation);
        return true;
    }

    /// <summary>
    /// Parses one value. A container that runs into an <c>endobj</c>, <c>stream</c>,
    /// <c>endstream</c>, <c>obj</c>, <c>xref</c>, <c>trailer</c> or <c>startxref</c> repairs
    /// and closes, leaving the keyword for the caller; a stray closing bracket is skipped.
    /// </summary>
    public PdfObject ParseValue(ref PdfLexer lexer)
    {
        // The stack is created lazily, so a scalar value allocates no frames.
        List<Frame>? stack = null;
        while (true)
        {
            // This is the position before this token, used to rewind so that the caller sees a
            // structural keyword again.
            var afterToken = lexer.Position;
            var kind = Advance(ref lexer);
            PdfObject value;
            switch (kind)
            {
                case PdfTokenKind.Integer:
                    value = ReadIntegerOrReference(ref lexer);
                    break;
                case PdfTokenKind.Real:
                    value = new PdfReal(lexer.RealValue);
                    break;
                case PdfTokenKind.Name:
                    if (lexer.NameHasNulEscape)
                        _context.Repair(PdfErrorCode.InvalidName, "A name contains #00, which clause 7.3.5 does not allow.", Report(lexer.TokenStart));
                    value = lexer.NameValue;
                    break;
                case PdfTokenKind.LiteralString:
                case PdfTokenKind.HexString:
                    if (!lexer.IsTerminated)
                        _context.Repair(PdfErrorCode.UnterminatedString, "A string runs to the end of the data.", Report(lexer.TokenStart));
                    value = PdfString.Wrap(lexer.DecodeString(), kind == PdfTokenKind.HexString);
                    break;
                case PdfTokenKind.ArrayStart:
                case PdfTokenKind.DictionaryStart:
                    stack ??= [];
                    // Nesting past the limit throws even in lenient mode; it is not a repair.
                    if (stack.Count >= _context.Limits.MaxNestingDepth)
                        throw new PdfLimitExceededException(
                            $"Arrays and dictionaries are nested deeper than {_context.Limits.MaxNestingDepth} levels.",
                            nameof(_context.Limits.MaxNestingDepth), _context.Limits.MaxNestingDepth, Report(lexer.TokenStart));
                    stack.Add(kind == PdfTokenKind.ArrayStart ? new Frame(new PdfArray()) : new Frame(new PdfDictionary()));
                    continue;
                case PdfTokenKind.ArrayEnd:
                case PdfTokenKind.DictionaryEnd:
                {
                    var array = kind == PdfTokenKind.ArrayEnd;
                    // A closer of the wrong kind, such as ']' against an open dictionary, is
                    // skipped and the container stays open.
                    if (stack is null || stack.Count == 0 || stack[^1].Array is not null != array)
                    {
                        _context.Repair(PdfErrorCode.UnexpectedToken, "Unbalanced '" + (array ? "]" : ">>") + "'.", Report(lexer.TokenStart));
                        continue;
                    }
                    var closed = stack[^1];
                    stack.RemoveAt(stack.Count - 1);
                    if (closed.PendingKey is { } orphan)
                        _context.Repair(PdfErrorCode.InvalidDictionary, $"Dictionary key /{orphan} has no value.", Report(lexer.TokenStart));
                    value = closed.Container;
                    break;
                }
                case PdfTokenKind.Keyword:
                    if (!TryKeywordValue(ref lexer, out value))
                    {
                        if (stack is null || stack.Count == 0)
                        {
                            _context.Repair(PdfErrorCode.UnexpectedToken, "Expected an object but found '" + Latin1(lexer.TokenBytes) + "'.", Report(lexer.TokenStart));
                            // At top level the keyword is left for the caller, and null stands in
                            // for the missing value.
                            lexer.Position = afterToken;
                            return PdfNull.Instance;
                        }
                        if (IsStructuralKeyword(ref lexer))
                        {
                            _context.Repair(PdfErrorCode.UnexpectedToken, "'" + Latin1(lexer.TokenBytes) + "' inside an unclosed container.", Report(lexer.TokenStart));
                            lexer.Position = afterToken;
                            return CloseAll(stack);
                        }
                        _context.Repair(PdfErrorCode.UnexpectedToken, "Unexpected '" + Latin1(lexer.TokenBytes) + "' skipped.", Report(lexer.TokenStart));
                        continue;
                    }
                    break;
                case PdfTokenKind.EndOfInput:
                    // With nothing open, running out of data throws in every mode.
                    if (stack is null || stack.Count == 0)
                        throw new PdfParseException("The data ends where an object was expected.", PdfErrorCode.UnexpectedEndOfInput, Report(afterToken));
                    _context.Repair(PdfErrorCode.UnexpectedEndOfInput, "The data ends inside an array or dictionary.", Report(afterToken));
                    return CloseAll(stack);
                default:
                    _context.Repair(PdfErrorCode.UnexpectedToken, "Unexpected '" + Latin1(lexer.TokenBytes) + "' skipped.", Report(lexer.TokenStart));
                    continue;
            }

            if (stack is null || stack.Count == 0)
                return value;
            AddToTop(stack[^1], value, lexer.TokenStart);
        }
    }

    private PdfStream ReadStream(PdfDictionary dictionary, ref PdfLexer lexer)
    {
        var span = _data.Span;
        var dataStart = lexer.Position;
        // Spaces, then one end of line, follow the keyword: CR LF, LF or a lone CR.
        var probe = dataStart;
        // Spaces are skipped only when an end of line follows them. Without one, the data starts
        // right after the keyword and the spaces count as data.
        while (probe < span.Length && span[probe] == (byte)' ')
            probe++;
        if (probe < span.Length && span[probe] is (byte)'\n' or (byte)'\r')
            dataStart = probe + (span[probe] == (byte)'\r' && probe + 1 < span.Length && span[probe + 1] == (byte)'\n' ? 2 : 1);

        var length = DeclaredLength(dictionary);
        if (_partial)
        {
            // A /Length that reaches past the window: the data source reads the stream on
            // demand, or the caller grows the window to hold it.
            if (length is { } need && need > span.Length - dataStart - EndStreamSlack)
            {
                if (_resolver is IPdfStreamDataSource source && source.DeferStreamData(dictionary, _base + dataStart, need) is { } deferred)
                {
                    // A deferred stream leaves the lexer at the data start, and its offset is a
                    // file offset because the data lives outside this window.
                    lexer.Position = dataStart;
                    return new PdfStream(dictionary, deferred, _context.Decoder, _base + dataStart, false);
                }
                // Needed is counted from the window start, not from the file start. For data at
                // 100 with /Length 850, the caller is asked for 100 + 850 + 64 = 1014 bytes.
                throw new WindowTooSmallException(dataStart + need + EndStreamSlack);
            }
            if (length is { } declared && EndStreamFollows(span, dataStart + (int)declared))
            {
                // The declared length ends on endstream inside the window: nothing more to read.
            }
            else if (NextEndStream(span, dataStart) < 0)
                throw new WindowTooSmallException(-1);   // an estimated window: grow and try again
        }
        // The bound check runs before the cast and before EndStreamFollows: a /Length past the
        // data would otherwise slice beyond the span and throw. This is also why the (int) casts
        // here cannot overflow.
        if (length is not { } measured || measured > span.Length - dataStart || !EndStreamFollows(span, dataStart + (int)measured))
        {
            // The declared length is missing or wrong: measure up to the next endstream.
            var end = NextEndStream(span, dataStart);
            if (end >= 0)
            {
                var stop = end;
                // Up to one LF and then one CR are dropped: the end of line before endstream is
                // not data. So "\r\nendstream" removes 2 bytes.
                if (stop > dataStart && span[stop - 1] == (byte)'\n')
                    stop--;
                if (stop > dataStart && span[stop - 1] == (byte)'\r')
                    stop--;
                _context.Repair(PdfErrorCode.StreamLengthMismatch,
                    length is null ? "Stream /Length is missing or unusable; measured up to endstream." : $"Stream /Length {length} is wrong; measured up to endstream.",
                    Report(dataStart));
                length = stop - dataStart;
            }
            else
            {
                _context.Repair(PdfErrorCode.MissingEndStream, "Stream has no endstream; the data runs to the end of the file.", Report(dataStart));
                length = span.Length - dataStart;
            }
        }

        var take = (int)length!.Value;
        lexer.Position = dataStart + take;
        var afterData = lexer.Position;
        // Step over endstream when it follows; otherwise stay at the end of the data.
        lexer.Position = BlankRunEnd(span, afterData);
        if (Advance(ref lexer) != PdfTokenKind.Keyword || !lexer.IsKeyword("endstream"u8))
            lexer.Position = afterData;
        // A parser with a fixed report offset reports it for every stream; otherwise the stream
        // carries its file offset.
        return new PdfStream(dictionary, _data.Slice(dataStart, take), _context.Decoder, _reportOffset >= 0 ? _reportOffset : _base + dataStart, false);
    }

    private PdfTokenKind Advance(ref PdfLexer lexer)
    {
        var kind = lexer.Next();
        // The flag is sticky: once set it stays set for the life of this parser.
        _reachedEnd |= lexer.Position >= lexer.Data.Length;
        return kind;
    }

    /// <summary>
    /// Offset of the next <c>endstream</c> at or after <paramref name="start"/>, looked up in a
    /// list of all occurrences found once. Grown files carry megabyte streams, and a
    /// byte-by-byte scan per stream is quadratic.
    /// </summary>
    private int NextEndStream(ReadOnlySpan<byte> span, int start)
    {
        // The list is built once per parser and reused, which holds because _data never changes.
        // Callers must pass _data.Span.
        var occurrences = _endStreams ??= FindAll(span, "endstream"u8);
        // The list is ascending because FindAll scans forward. A miss gives the complement of the
        // insertion point: with occurrences [10, 500] and start 200 this yields ~2, so index 1,
        // offset 500.
        var i = Array.BinarySearch(occurrences, start);
        if (i < 0)
            i = ~i;
        return i < occurrences.Length ? occurrences[i] : -1;
    }

    private static int[] FindAll(ReadOnlySpan<byte> span, ReadOnlySpan<byte> value)
    {
        var found = new List<int>();
        for (var p = 0; p < span.Length;)
        {
            var at = span[p..].IndexOf(value);
            if (at < 0)
                break;
            found.Add(p + at);
            // A match cannot overlap itself, so resuming after it misses nothing.
            p += at + value.Length;
        }
        return [.. found];
    }

    /// <summary>
    /// The declared <c>/Length</c> if it is an integer - a reference is resolved; an undeclared
    /// or junk length is not, and the keyword scan decides.
    /// </summary>
    private long? DeclaredLength(PdfDictionary dictionary)
    {
        var length = dictionary[PdfName.Length];
        if (length is PdfReference reference && _resolver is not null)
        {
            try
            {
                length = _resolver.Resolve(reference.Id);
            }
            catch (PdfParseException ex) when (ex is not PdfLimitExceededException && _context.IsLenient)
            {
                // An unusable length is no length: the keyword scan measures the stream.
                length = null;
            }
        }
        // A negative, non-integer or unresolved length counts as none.
        return length is PdfInteger integer && integer.Value >= 0 ? integer.Value : null;
    }

    /// <summary>
    /// Whether <c>endstream</c> follows a declared end, past any whitespace.
    /// </summary>
    private bool EndStreamFollows(ReadOnlySpan<byte> span, int position)
    {
        var after = BlankRunEnd(span, position);
        // The position must not exceed span.Length; BlankRunEnd never returns past it.
        return span[after..].StartsWith("endstream"u8);
    }

    /// <summary>
    /// Returns the position past the whitespace run at <paramref name="position"/>, remembering
    /// the run so a later call inside it is answered without walking it again.
    /// </summary>
    private int BlankRunEnd(ReadOnlySpan<byte> span, int position)
    {
        // Any position inside the last walked run ends where that run ended, since the run is
        // contiguous whitespace.
        if (_blankFrom >= 0 && position >= _blankFrom && position <= _blankEnd)
            return _blankEnd;
        var end = position;
        while (end < span.Length && PdfLexer.IsWhitespace(span[end]))
        {
            // Reaching the start of the last run means the rest is already known, so the walk
            // jumps to its end.
            if (end == _blankFrom)
            {
                // Resume where the previous run ended instead of re-walking it.
                end = _blankEnd;
                break;
            }
            end++;
        }
        _blankFrom = position;
        _blankEnd = end;
        return end;
    }

    private PdfObject ReadIntegerOrReference(ref PdfLexer lexer)
    {
        var first = lexer.IntegerValue;
        if (first is >= 0 and <= int.MaxValue)
        {
            // The copy is a lookahead: the real lexer moves only once the full "n g R" matches, so
            // "1 2" followed by anything else stays two integers.
            var probe = lexer;
            if (probe.Next() == PdfTokenKind.Integer &&
                probe.IntegerValue is >= 0 and <= ushort.MaxValue)
            {
                var generation = (int)probe.IntegerValue;
                if (probe.Next() == PdfTokenKind.Keyword && probe.IsKeyword("R"u8))
                {
                    lexer = probe;
                    return new PdfReference(new PdfObjectId((int)first, generation), _resolver);
                }
            }
        }
        // Values outside 0..int.MaxValue, or without a following "g R", stay plain integers.
        return PdfInteger.Of(first);
    }

    private static bool TryKeywordValue(ref PdfLexer lexer, out PdfObject value)
    {
        if (lexer.IsKeyword("true"u8))
            value = PdfBoolean.True;
        else if (lexer.IsKeyword("false"u8))
            value = PdfBoolean.False;
        else if (lexer.IsKeyword("null"u8))
            value = PdfNull.Instance;
        else
        {
            value = PdfNull.Instance;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Whether a keyword belongs to the structure an unclosed container must yield to.
    /// </summary>
    private static bool IsStructuralKeyword(ref PdfLexer lexer) =>
        lexer.IsKeyword("endobj"u8) || lexer.IsKeyword("stream"u8) || lexer.IsKeyword("endstream"u8) ||
        lexer.IsKeyword("obj"u8) || lexer.IsKeyword("xref"u8) || lexer.IsKeyword("trailer"u8) || lexer.IsKeyword("startxref"u8);

    private PdfObject CloseAll(List<Frame> stack)
    {
        // The innermost container is folded into its parent, then outward. Position -1 drops
        // non-name keys without a report.
        PdfObject value = stack[^1].Container;
        for (var i = stack.Count - 2; i >= 0; i--)
        {
            AddToTop(stack[i], value, -1);
            value = stack[i].Container;
        }
        return value;
    }

    /// <summary>
    /// Adds a closed value to a container; in a dictionary a value in a key position that is
    /// not a name is skipped.
    /// </summary>
    private void AddToTop(Frame top, PdfObject value, int position)
    {
        if (top.Array is not null)
            top.Array.Add(value);
        else if (top.PendingKey is null)
        {
            // Clause 7.3.7 requires keys to be names; any other value in a key position is
            // reported and dropped. Values closed by CloseAll carry no position and are
            // dropped silently.
            if (value is PdfName key)
                top.PendingKey = key;
            else if (position >= 0)
                _context.Repair(PdfErrorCode.InvalidDictionary, $"Dictionary key is a {value.Kind}, not a name; skipped.", Report(position));
        }
        else
        {
            top.Dictionary.Add(top.PendingKey, value);
            top.PendingKey = null;
        }
    }

    /// <summary>
    /// With a fixed report offset every report names that offset, whatever the position.
    /// </summary>
    private long Report(int position) => _reportOffset < 0 ? _base + position : _reportOffset;

    /// <summary>
    /// Only the first 32 bytes of a token are quoted, which keeps messages short.
    /// </summary>
    private static string Latin1(ReadOnlySpan<byte> bytes) => Encoding.Latin1.GetString(bytes.Length > 32 ? bytes[..32] : bytes);

    /// <summary>An open container and its pending dictionary key.</summary>
    private sealed class Frame
    {
        public Frame(PdfArray array) => Array = array;
        public Frame(PdfDictionary dictionary) => Dictionary = dictionary;
        public PdfArray? Array { get; }
        public PdfDictionary? Dictionary { get; }
        public PdfName? PendingKey { get; set; }
        /// <summary>
        /// Exactly one of Array and Dictionary is set, by the constructor used.
        /// </summary>
        public PdfObject Container => (PdfObject?)Array ?? Dictionary!;
    }
}

/// <summary>The object runs past the window read so far: grow and try again,
/// unless the window is the whole file.</summary>
internal sealed class WindowTooSmallException : Exception
{
    public WindowTooSmallException(long needed)
        : base("The object runs past the end of the bytes read so far.") => Needed = needed;

    public long Needed { get; }
}
